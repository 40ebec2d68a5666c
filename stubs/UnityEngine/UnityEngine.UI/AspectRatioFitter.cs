// Stand-in of Unity's AspectRatioFitter (UI): on a layout rebuild, sizes its rect to keep the aspect ratio.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        [SerializeField] private AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] private float m_AspectRatio = 1f;

        protected AspectRatioFitter() { }

        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; SetDirty(); } }
        /// <summary>
        /// Values below 0.001 are raised to 0.001 here, whereas Unity stores the value as given.
        /// </summary>
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = Mathf.Max(0.001f, value); SetDirty(); } }

        private RectTransform rectTransform => (RectTransform)transform;

        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }

        internal void UpdateRect()
        {
            if (!IsActive()) return;
            var rt = rectTransform;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                {
                    var parent = rt.parent as RectTransform;
                    if (parent == null) break;
                    var p = parent.rect.size;
                    bool widthLimits = (p.y * m_AspectRatio < p.x) == (m_AspectMode == AspectMode.EnvelopeParent);
                    var size = widthLimits ? new Vector2(p.x, p.x / m_AspectRatio) : new Vector2(p.y * m_AspectRatio, p.y);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - p;
                    break;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnRectTransformDimensionsChange() => SetDirty();

        /// <summary>
        /// This only queues a layout rebuild, whereas Unity's AspectRatioFitter resizes the rect at
        /// once in SetDirty.
        /// </summary>
        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }
    }
}
