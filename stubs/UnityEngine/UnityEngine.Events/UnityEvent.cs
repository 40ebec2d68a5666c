// Stand-in of Unity's UnityEvent: persistent listeners, then runtime ones, are called in order.
using System;

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);
        public void Invoke()
        {
            InvokePersistent();
            foreach (Delegate d in Snapshot())
                ((UnityAction)d)();
        }
    }
}
