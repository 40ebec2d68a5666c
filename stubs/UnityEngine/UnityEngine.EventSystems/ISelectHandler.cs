// Stand-in of Unity's ISelectHandler (EventSystems): receives OnSelect from the event system.
namespace UnityEngine.EventSystems
{
    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }
}
