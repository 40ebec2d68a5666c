// Stand-in of Unity's MonoBehaviour: script messages (found by reflection by the engine), coroutines and Invoke.
using System;
using System.Collections;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_EnabledCalled;
        [NonSerialized] internal bool m_AwakeDeferred;
        [NonSerialized] CancellationTokenSource m_DestroyCts;

        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (m_DestroyCts == null)
                {
                    m_DestroyCts = new CancellationTokenSource();
                    if (m_Destroyed) m_DestroyCts.Cancel();
                }
                return m_DestroyCts.Token;
            }
        }

        internal void CancelDestroyToken() { m_DestroyCts?.Cancel(); }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (ReferenceEquals(m_GameObject, null) || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        /// <summary>
        /// Unlike Unity, which refuses with an error when the game object is inactive, this
        /// overload runs the method and starts its coroutine without checking whether the object is
        /// active.
        /// </summary>
        public Coroutine StartCoroutine(string methodName, object value)
        {
            object r = MessageCache.Invoke(this, methodName, value);
            return r is IEnumerator e ? Coroutines.Start(this, e, methodName) : null;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) Coroutines.Stop(routine); }
        public void StopCoroutine(IEnumerator routine) { if (routine != null) Coroutines.Stop(this, routine); }
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        // ---- invoke ----

        public void Invoke(string methodName, float time) => Invokes.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Invokes.Add(this, methodName, time, repeatRate);
        public void CancelInvoke() => Invokes.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invokes.Cancel(this, methodName);
        public bool IsInvoking() => Invokes.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Invokes.IsInvoking(this, methodName);
    }
}
