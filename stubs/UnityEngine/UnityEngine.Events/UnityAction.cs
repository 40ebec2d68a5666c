// Stand-in of Unity's UnityAction delegate.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
