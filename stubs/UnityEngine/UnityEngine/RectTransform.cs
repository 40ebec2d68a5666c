// Stand-in of Unity's RectTransform: anchors, pivot, anchoredPosition and sizeDelta as plain values; rect from the parent's size.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }

        public Vector3 anchoredPosition3D
        {
            get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalPosition.z);
            set { m_AnchoredPosition = new Vector2(value.x, value.y); m_LocalPosition.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Changed();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Changed();
            }
        }

        Rect ParentRect => m_Parent is RectTransform p ? p.rect : Rect.zero;

        Vector2 Size
        {
            get
            {
                Rect pr = ParentRect;
                return m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, pr.size);
            }
        }

        /// <summary>The rectangle in local space: size from sizeDelta and the anchors' share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Local position = the anchor reference point in the parent's rect + anchoredPosition.
        Vector2 AnchorReference
        {
            get
            {
                if (!(m_Parent is RectTransform)) return Vector2.zero;
                Rect pr = ParentRect;
                Vector2 a = new Vector2(m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x,
                                        m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
                return pr.min + Vector2.Scale(a, pr.size);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorReference; return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z); }
            set { Vector2 r = AnchorReference; m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y); m_LocalPosition.z = value.z; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1f : 0f;
            Vector2 min = m_AnchorMin, max = m_AnchorMax, sd = m_SizeDelta, ap = m_AnchoredPosition;
            min[axis] = anchor; max[axis] = anchor;
            sd[axis] = size;
            ap[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
            m_AnchorMin = min; m_AnchorMax = max; m_AnchoredPosition = ap;
            sizeDelta = sd;
        }

        /// <summary>
        /// Private in this stub, while Unity's RectTransform makes GetLocalCorners public.
        /// </summary>
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        /// <summary>
        /// An empty body, so changing anchors, pivot, sizeDelta or offsets notifies nothing in this
        /// stub, unlike Unity, which calls OnRectTransformDimensionsChange on the object's
        /// components when the rectangle changes.
        /// </summary>
        void Changed() { }
    }
}
