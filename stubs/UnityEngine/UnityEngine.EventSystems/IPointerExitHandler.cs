// Stand-in of Unity's IPointerExitHandler (EventSystems): receives OnPointerExit from the event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
