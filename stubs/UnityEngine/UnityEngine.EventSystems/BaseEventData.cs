// Stand-in of Unity's BaseEventData (EventSystems): data passed with an event, tied to its event system.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        public bool used { get; private set; }

        public virtual void Use() => used = true;
        public virtual void Reset() => used = false;
    }
}
