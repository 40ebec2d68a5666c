// Stand-in of Unity's PlayerLoop.TimeUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
        public struct WaitForLastPresentationAndUpdateTime { }
    }
}
