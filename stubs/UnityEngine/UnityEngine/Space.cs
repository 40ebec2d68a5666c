// Stand-in of Unity's Space attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class Space : Attribute
    {
        public readonly float height;
        public Space() { height = 8f; }
        public Space(float height) { this.height = height; }
    }
}
