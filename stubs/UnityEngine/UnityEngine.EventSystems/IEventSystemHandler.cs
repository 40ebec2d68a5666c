// Stand-in of Unity's IEventSystemHandler (EventSystems): base of every event handler interface.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }
}
