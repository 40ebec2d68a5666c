// Stand-in of Unity's IDragHandler (EventSystems): receives OnDrag from the event system.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
