// Stand-in of Unity's IPointerClickHandler (EventSystems): receives OnPointerClick from the event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
