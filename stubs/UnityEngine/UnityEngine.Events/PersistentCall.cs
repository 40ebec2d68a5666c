// Stand-in of Unity's PersistentCall: a listener set in a prefab's data (a target object and a method of no arguments).
using System;
using System.Reflection;

namespace UnityEngine.Events
{
    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;

        public void Invoke()
        {
            if (m_Target == null) return;
            m_Target.GetType().GetMethod(m_MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(m_Target, null);
        }
    }
}
