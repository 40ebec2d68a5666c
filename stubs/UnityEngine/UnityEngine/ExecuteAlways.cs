// Stand-in of Unity's ExecuteAlways attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute
    {
    }
}
