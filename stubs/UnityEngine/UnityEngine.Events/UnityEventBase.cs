// Stand-in of Unity's UnityEventBase: the persistent listeners of the prefab's data, then a list of runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> m_Listeners = new List<Delegate>();
        List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        internal void AddPersistentCall(Object target, string methodName) =>
            m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName });

        /// <summary>Calls the persistent listeners (those of no arguments), as Unity does before the runtime ones.</summary>
        protected void InvokePersistent()
        {
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
                call.Invoke();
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
