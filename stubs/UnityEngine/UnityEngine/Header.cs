// Stand-in of Unity's Header attribute (editor/serialization marker).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class Header : Attribute
    {
        public readonly string header;
        public Header(string header) { this.header = header; }
    }
}
