// Stand-in of Unity's PlayerLoop.PreUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct PreUpdate
    {
        public struct CheckTexFieldInput { }
    }
}
