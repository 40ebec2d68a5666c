// Stand-in of Unity's IPointerDownHandler (EventSystems): receives OnPointerDown from the event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
