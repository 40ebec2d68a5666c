// Stand-in of Unity's PlayerLoop.Update phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
    }
}
