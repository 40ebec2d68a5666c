// Stand-in of Unity's IDeselectHandler (EventSystems): receives OnDeselect from the event system.
namespace UnityEngine.EventSystems
{
    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }
}
