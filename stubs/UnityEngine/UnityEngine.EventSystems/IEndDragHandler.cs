// Stand-in of Unity's IEndDragHandler (EventSystems): receives OnEndDrag from the event system.
namespace UnityEngine.EventSystems
{
    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
