// Stand-in of Unity's PlayerLoop.EarlyUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate
    {
        public struct UpdatePreloading { }
        public struct ExecuteMainThreadJobs { }
    }
}
