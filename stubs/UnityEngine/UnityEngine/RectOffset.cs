// Stand-in of Unity's RectOffset: left/right/top/bottom insets used by layout paddings.
using System;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

    }
}
