// Stand-in of Unity's DisallowMultipleComponent attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }
}
