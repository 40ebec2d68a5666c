// Stand-in of Unity's Tooltip attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class Tooltip : Attribute
    {
        public readonly string tooltip;
        public Tooltip(string tooltip) { this.tooltip = tooltip; }
    }
}
