// Stand-in of Unity's LayoutGroup (UI): padding and alignment as plain values; its preferred sizes are computed from the
// children on request. Children are not moved.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base for layout groups whose subclasses work out their min and preferred sizes from the
    /// children on each read, where Unity stores them during a layout pass.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        protected LayoutGroup() { }

        public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }

        protected RectTransform rectTransform => (RectTransform)transform;

        // The active children that take part in the layout.
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i) as RectTransform;
                    if (child == null || !child.gameObject.activeInHierarchy) continue;
                    // Only a LayoutElement can exclude a child here; Unity honours any enabled
                    // ILayoutIgnorer.
                    var element = child.GetComponent<LayoutElement>();
                    if (element != null && element.enabled && element.ignoreLayout) continue;
                    list.Add(child);
                }
                return list;
            }
        }

        // Sizes along an axis (0: horizontal, 1: vertical).
        protected abstract float GetTotalMinSize(int axis);
        protected abstract float GetTotalPreferredSize(int axis);
        protected virtual float GetTotalFlexibleSize(int axis) => 0f;

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        protected float PaddingOf(int axis) => m_Padding == null ? 0f : axis == 0 ? m_Padding.horizontal : m_Padding.vertical;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange() => SetDirty();

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if (Equals(currentValue, newValue)) return;
            currentValue = newValue;
            SetDirty();
        }
    }
}
