// Stand-in of Unity's PlayerLoopSystem: a node of the player loop tree (a marker type, its subsystems and an update delegate).
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public override string ToString() => type?.Name;
    }
}
