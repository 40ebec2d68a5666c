// Stand-in of Unity's IBeginDragHandler (EventSystems): receives OnBeginDrag from the event system.
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }
}
