// Stand-in of Unity's PlayerLoop.FixedUpdate phase marker and its step markers.
namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
    }
}
