// Stand-in of Unity's PlayerLoop.PreLateUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct PreLateUpdate
    {
        public struct ScriptRunBehaviourLateUpdate { }
    }
}
