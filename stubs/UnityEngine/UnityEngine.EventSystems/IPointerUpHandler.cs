// Stand-in of Unity's IPointerUpHandler (EventSystems): receives OnPointerUp from the event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
