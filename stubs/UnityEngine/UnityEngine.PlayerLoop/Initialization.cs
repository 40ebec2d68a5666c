// Stand-in of Unity's PlayerLoop.Initialization phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct Initialization
    {
        public struct PlayerUpdateTime { }
        public struct SynchronizeInputs { }
    }
}
