// Stand-in of Unity's Range attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class Range : Attribute
    {
        public readonly float min;
        public readonly float max;
        public Range(float min, float max) { this.min = min; this.max = max; }
    }
}
