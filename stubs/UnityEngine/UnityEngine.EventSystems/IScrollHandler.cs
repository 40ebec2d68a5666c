// Stand-in of Unity's IScrollHandler (EventSystems): receives OnScroll from the event system.
namespace UnityEngine.EventSystems
{
    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}
