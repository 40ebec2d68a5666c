// Stand-in of Unity's BaseRaycaster (EventSystems): a component that the event system asks for hits; plain here.
namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : UIBehaviour
    {
        public virtual Camera eventCamera => null;
    }
}
