// Stand-in of Unity's ISubmitHandler (EventSystems): receives OnSubmit from the event system.
namespace UnityEngine.EventSystems
{
    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }
}
