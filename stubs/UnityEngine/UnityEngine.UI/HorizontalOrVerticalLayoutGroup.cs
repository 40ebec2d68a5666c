// Stand-in of Unity's HorizontalOrVerticalLayoutGroup (UI): spacing and child flags; preferred sizes summed along the axis.
namespace UnityEngine.UI
{
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        /// <summary>
        /// Neither force-expand flag enters the sizes computed in this stub; in Unity a set flag
        /// gives each child a flexible size of at least 1 along that axis.
        /// </summary>
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth;
        [SerializeField] protected bool m_ChildScaleHeight;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => SetProperty(ref m_ChildForceExpandWidth, value); }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
        public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
        public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }

        protected abstract bool isVertical { get; }

        private float ChildSize(RectTransform child, int axis, bool preferred)
        {
            bool controls = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float size;
            if (controls) size = preferred ? LayoutUtility.GetPreferredSize(child, axis) : LayoutUtility.GetMinSize(child, axis);
            else size = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
            bool scale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            if (scale) size *= axis == 0 ? child.localScale.x : child.localScale.y;
            return size;
        }

        private float Total(int axis, bool preferred)
        {
            var children = rectChildren;
            bool along = (axis == 1) == isVertical;
            float total = 0f;
            foreach (var child in children)
            {
                float s = ChildSize(child, axis, preferred);
                total = along ? total + s : Mathf.Max(total, s);
            }
            if (along && children.Count > 1) total += m_Spacing * (children.Count - 1);
            return total + PaddingOf(axis);
        }

        protected override float GetTotalMinSize(int axis) => Total(axis, false);
        protected override float GetTotalPreferredSize(int axis) => Mathf.Max(Total(axis, false), Total(axis, true));
    }
}
