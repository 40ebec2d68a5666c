// Stand-in of Unity's PlayerLoop.PostLateUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct PostLateUpdate
    {
        public struct PlayerSendFrameComplete { }
    }
}
