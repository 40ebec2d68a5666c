// Stand-in of Unity's UnityEventBase: a list of runtime listeners, and the persistent ones a prefab sets (no argument).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> m_Listeners = new List<Delegate>();
        // Persistent listeners: the public method named m_Methods[i] (no parameter) of m_Targets[i].
        [SerializeField] Object[] m_Targets;
        [SerializeField] string[] m_Methods;

        protected void InvokePersistent()
        {
            for (int i = 0; m_Targets != null && i < m_Targets.Length; i++)
                if (m_Targets[i] != null)
                    ((Action)Delegate.CreateDelegate(typeof(Action), m_Targets[i], m_Methods[i]))();
        }

        protected void AddDelegate(Delegate d) { if (d != null) m_Listeners.Add(d); }
        protected void RemoveDelegate(Delegate d)
        {
            int i = m_Listeners.FindLastIndex(x => x.Equals(d));
            if (i >= 0) m_Listeners.RemoveAt(i);
        }

        /// <summary>A copy of the listeners, so a listener may add or remove listeners while the event runs.</summary>
        protected Delegate[] Snapshot() => m_Listeners.ToArray();

        public void RemoveAllListeners() => m_Listeners.Clear();
        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }
}
