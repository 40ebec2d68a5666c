/*
 * Scales a background rect uniformly so it covers the canvas, starting from its Awake scale and
 * never going below it. The area it already covers is the larger of the design size and its own
 * size. That size is measured from a named Spine slot, from the whole skeleton, or from the rect.
 * Apply runs on enable, again at the next LateUpdate, on ScreenMetrics.OnChanged and from Reapply.
 * Growth is capped at 1.25, or at the canvas-to-design ratio when a cover slot name is set.
 */
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class BackgroundResizeTool : MonoBehaviour
    {
        private const float MaxScale = 1.25f;
        private const float FallbackPixelsPerUnit = 100f;
        [SerializeField] private float _minCanvasWidth;
        [SerializeField] private string _coverSlotName = string.Empty;
        private RectTransform _rectTransform;
        private Canvas _canvas;
        private CanvasScaler _canvasScaler;
        private SkeletonGraphic _skeletonGraphic;
        private Vector3 _baseScale = Vector3.one;
        /// <summary>
        /// Set in OnEnable so the first LateUpdate measures once more; after that, only OnChanged
        /// or Reapply trigger Apply.
        /// </summary>
        private bool _needsRemeasure;
        /// <summary>
        /// Scratch array shared by the slot measurement, which reads its first eight floats as four
        /// x,y corners, and by Skeleton.GetBounds, which receives it by ref.
        /// </summary>
        private float[] _boundsBuffer = new float[8];
        private bool IsFullCoverOptIn => !string.IsNullOrEmpty(_coverSlotName);

        private void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            if (_rectTransform != null)
                _baseScale = _rectTransform.localScale;
            _skeletonGraphic = GetComponent<SkeletonGraphic>();
            _canvas = GetComponentInParent<Canvas>();
            _canvasScaler = GetComponentInParent<CanvasScaler>();
        }

        private void OnEnable()
        {
            ScreenMetrics.OnChanged += Apply;
            _needsRemeasure = true;
            Apply();
        }

        private void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        private void LateUpdate()
        {
            if (!_needsRemeasure)
                return;

            _needsRemeasure = false;
            Apply();
        }

        /// <summary>
        /// Can be called before Awake has run: it caches components first and builds the skeleton
        /// if needed, so the measurement has bounds to read.
        /// </summary>
        public void Reapply()
        {
            if (_rectTransform == null)
                Awake();
            if (_skeletonGraphic != null && _skeletonGraphic.Skeleton == null)
                _skeletonGraphic.Initialize(false);

            Apply();
        }

        private void Apply()
        {
            if (_rectTransform == null)
                return;

            // A factor of 1 restores the Awake scale; that is the result for an abnormal window, a
            // canvas no wider than _minCanvasWidth, or a coverage with a zero side.
            float factor = 1f;
            if (!ScreenMetrics.IsAbnormalWindow)
            {
                Vector2 size = ScreenMetrics.GetCanvasSize(_canvasScaler);
                Vector2 nativeCoverage = GetNativeCoverage();
                if (size.x > _minCanvasWidth && nativeCoverage.x > 0f && nativeCoverage.y > 0f)
                {
                    // Example: canvas 1500x2400 with coverage 1000x2000 needs max(1, 1.5, 1.2) =
                    // 1.5; without a cover slot the clamp gives 1.25.
                    float requiredScale = Mathf.Max(1f, size.x / nativeCoverage.x,
                        size.y / nativeCoverage.y);
                    float maxScale = IsFullCoverOptIn
                        ? Mathf.Max(1f, size.x / ScreenMetrics.Design.x,
                            size.y / ScreenMetrics.Design.y)
                        : MaxScale;
                    factor = Mathf.Clamp(requiredScale, 1f, maxScale);
                }
            }

            // Always multiplies the cached base scale, so repeated calls do not compound; z is
            // left unscaled.
            _rectTransform.localScale = new Vector3(
                _baseScale.x * factor, _baseScale.y * factor, _baseScale.z);
        }

        private Vector2 GetNativeCoverage()
        {
            Vector2 nativeCoverage = ScreenMetrics.Design;
            if (_skeletonGraphic != null && _skeletonGraphic.Skeleton != null)
            {
                if (!TryGetSlotSize(_skeletonGraphic.Skeleton, out float bgWidth, out float bgHeight))
                    _skeletonGraphic.Skeleton.GetBounds(
                        out float _, out float _, out bgWidth, out bgHeight, ref _boundsBuffer);
                // Skeleton sizes are multiplied by the canvas reference pixels per unit, or 100
                // without a canvas, to compare them with the design size.
                float pixelsPerUnit = _canvas != null
                    ? _canvas.referencePixelsPerUnit
                    : FallbackPixelsPerUnit;
                return Vector2.Max(nativeCoverage, new Vector2(
                    bgWidth * pixelsPerUnit,
                    bgHeight * pixelsPerUnit));
            }

            return Vector2.Max(nativeCoverage, _rectTransform.rect.size);
        }

        /// <summary>
        /// Returns false when the slot name is empty, the slot is missing, its attachment is not a
        /// region, or the size is zero, so the caller falls back to whole-skeleton bounds.
        /// </summary>
        private bool TryGetSlotSize(Spine.Skeleton skeleton, out float width,
            out float height)
        {
            width = 0f;
            height = 0f;
            if (string.IsNullOrEmpty(_coverSlotName))
                return false;

            Spine.Slot slot = skeleton.FindSlot(_coverSlotName);
            if (!(slot?.Attachment is Spine.RegionAttachment attachment))
                return false;

            attachment.ComputeWorldVertices(slot.Bone, _boundsBuffer, 0, 2);
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            for (int i = 0; i < 8; i += 2)
            {
                minX = Mathf.Min(minX, _boundsBuffer[i]);
                maxX = Mathf.Max(maxX, _boundsBuffer[i]);
                minY = Mathf.Min(minY, _boundsBuffer[i + 1]);
                maxY = Mathf.Max(maxY, _boundsBuffer[i + 1]);
            }

            width = maxX - minX;
            height = maxY - minY;
            return width > 0f && height > 0f;
        }
    }
}
