// Stand-in of Unity's ContentSizeFitter (UI): on a layout rebuild, sizes its rect to its layout min or preferred size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        protected ContentSizeFitter() { }

        public FitMode horizontalFit { get => m_HorizontalFit; set { m_HorizontalFit = value; SetDirty(); } }
        public FitMode verticalFit { get => m_VerticalFit; set { m_VerticalFit = value; SetDirty(); } }

        private RectTransform rectTransform => (RectTransform)transform;

        private void HandleSelfFittingAlongAxis(int axis)
        {
            var fit = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            if (fit == FitMode.Unconstrained) return;
            float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rectTransform, axis) : LayoutUtility.GetPreferredSize(rectTransform, axis);
            // The fitted size is not driven through a DrivenRectTransformTracker here, as it is in
            // Unity.
            rectTransform.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, size);
        }

        public virtual void SetLayoutHorizontal() => HandleSelfFittingAlongAxis(0);
        public virtual void SetLayoutVertical() => HandleSelfFittingAlongAxis(1);

        /// <summary>
        /// With no OnDisable override, disabling does not mark the layout for rebuild, as Unity's
        /// ContentSizeFitter does.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnRectTransformDimensionsChange() => SetDirty();

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }
}
