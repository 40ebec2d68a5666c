// Stand-in of Unity's LayoutElement (UI): layout size overrides as plain values.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds size overrides read through ILayoutElement, with -1 meaning unset; each setter calls
    /// SetDirty even when the value is unchanged, unlike Unity, which marks a rebuild only on a
    /// change.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        [SerializeField] private int m_LayoutPriority = 1;

        protected LayoutElement() { }

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }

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

        protected void SetDirty()
        {
            if (!IsActive()) return;
            var parent = transform.parent as RectTransform;
            LayoutRebuilder.MarkLayoutForRebuild(parent != null ? parent : (RectTransform)transform);
        }
    }
}
