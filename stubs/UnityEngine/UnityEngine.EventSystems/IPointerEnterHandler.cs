// Stand-in of Unity's IPointerEnterHandler (EventSystems): receives OnPointerEnter from the event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
