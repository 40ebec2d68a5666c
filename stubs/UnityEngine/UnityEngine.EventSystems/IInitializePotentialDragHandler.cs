// Stand-in of Unity's IInitializePotentialDragHandler (EventSystems): receives OnInitializePotentialDrag from the event system.
namespace UnityEngine.EventSystems
{
    public interface IInitializePotentialDragHandler : IEventSystemHandler
    {
        void OnInitializePotentialDrag(PointerEventData eventData);
    }
}
