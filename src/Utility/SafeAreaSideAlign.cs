/*
 * Shifts a UI element horizontally toward its chosen safe-area edge when the canvas is wider than
 * MinCanvasWidth. The shift is the gap between the safe area and a design-width frame centered in
 * it. Apply records the element's anchored x once and rewrites x from that base each time, so
 * shifts never accumulate. It runs on enable, on Start, on ScreenMetrics.OnChanged, and from
 * LateUpdate when cached canvas or parent measurements drift. A shifted element is then clamped so
 * it crosses the safe insets by no more than it overhung its parent at capture, and abnormally
 * wide windows get the base x back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class SafeAreaSideAlign : MonoBehaviour
    {
        /// <summary>
        /// Canvas widths at or below this get no offset; SafeAreaStepAside reads it to tell when
        /// this component does the shifting.
        /// </summary>
        public const float MinCanvasWidth = 1400f;

        private const float ChangeTolerance = 0.01f;

        public enum Side
        {
            Left = 0,
            Right = 1,
        }

        [Tooltip("往哪一邊貼齊")]
        public Side side = Side.Left;

        private RectTransform _rect;
        private RectTransform _parentRect;
        private CanvasScaler _canvasScaler;
        private RectTransform _canvasRect;
        /// <summary>
        /// Scratch buffer shared by all instances; its contents are only meaningful within one
        /// ClampInsideCanvas call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private bool _hasBaseX;
        /// <summary>
        /// Captured on the first Apply outside an abnormal window and never reset, so any later
        /// edit to x by other code is overwritten from it on the next Apply.
        /// </summary>
        private float _baseX;
        private bool _aligned = true;
        /// <summary>
        /// Parent-local distances the element's edges stuck out past the parent's rect at capture;
        /// the clamp tolerates that much beyond the safe edge.
        /// </summary>
        private float _baseOverhangLeft;
        private float _baseOverhangRight;

        /// <summary>
        /// Snapshot written by each Apply so LateUpdate can notice resized or rescaled canvases and
        /// parents between OnChanged events.
        /// </summary>
        private float _lastCanvasWidth = -1f;
        private float _lastParentRatio = -1f;
        private float _lastCanvasRectWidth = -1f;
        private float _lastParentRectWidth = -1f;

        private void OnEnable()
        {
            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        private void Start()
        {
            Apply();
        }

        private void LateUpdate()
        {
            if (!_hasBaseX || _rect == null)
            {
                return;
            }
            if (HasMetricsChanged())
            {
                Apply();
            }
        }

        private void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        public void Reapply()
        {
            Apply();
        }

        public void SetAligned(bool aligned)
        {
            _aligned = aligned;
            Apply();
        }

        private void Apply()
        {
            if (_rect == null)
            {
                _rect = GetComponent<RectTransform>();
            }
            if (_rect == null)
            {
                return;
            }

            // HasMetricsChanged also reports no change here, so nothing is reapplied from
            // LateUpdate while the window stays wide.
            if (ScreenMetrics.IsAbnormalWindow)
            {
                RestoreBase();
                return;
            }

            ResolveReferences();
            // Capture follows ResolveReferences because CacheBaseOverhang needs the parent rect.
            if (!_hasBaseX)
            {
                _baseX = _rect.anchoredPosition.x;
                CacheBaseOverhang();
                _hasBaseX = true;
            }

            float canvasWidth = GetCanvasWidth();
            float parentRatio = GetParentRatio();
            RememberMetrics(canvasWidth, parentRatio);

            float offset = _aligned ? GetOffset(canvasWidth) : 0f;
            // Dividing by the parent ratio turns canvas units into parent units. Example: a 360
            // offset under a parent at half the canvas's lossy scale (ratio 0.5) moves the element
            // 720 local units.
            float localOffset = parentRatio > Mathf.Epsilon ? offset / parentRatio : 0f;
            Vector2 pos = _rect.anchoredPosition;
            pos.x = _baseX + (side == Side.Left ? -localOffset : localOffset);
            _rect.anchoredPosition = pos;

            // An unshifted element is left exactly at its base, with no clamping.
            if (localOffset > 0f)
            {
                ClampInsideCanvas(canvasWidth, parentRatio);
            }
        }

        private void ResolveReferences()
        {
            if (_parentRect == null)
            {
                _parentRect = transform.parent as RectTransform;
            }
            if (_canvasScaler == null)
            {
                _canvasScaler = GetComponentInParent<CanvasScaler>();
            }
            if (_canvasRect == null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    // Widths are measured on the outermost canvas, even for nested canvases.
                    _canvasRect = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).GetComponent<RectTransform>();
                }
            }
        }

        private void RestoreBase()
        {
            if (!_hasBaseX)
            {
                return;
            }
            Vector2 pos = _rect.anchoredPosition;
            pos.x = _baseX;
            _rect.anchoredPosition = pos;
        }

        private float GetCanvasWidth()
        {
            if (_canvasRect != null && _canvasRect.rect.width > 0f)
            {
                return _canvasRect.rect.width;
            }
            return ScreenMetrics.GetCanvasSize(_canvasScaler).x;
        }

        private float GetParentRatio()
        {
            if (_canvasRect == null || transform.parent == null)
            {
                return 1f;
            }
            if (Mathf.Abs(_canvasRect.lossyScale.x) <= Mathf.Epsilon)
            {
                return 1f;
            }
            // A missing canvas or parent, or a zero canvas scale, yields 1 so offsets pass through
            // unchanged.
            return transform.parent.lossyScale.x / _canvasRect.lossyScale.x;
        }

        private float GetOffset(float canvasWidth)
        {
            if (canvasWidth <= MinCanvasWidth)
            {
                return 0f;
            }

            Vector4 insets = ScreenMetrics.GetSafeInsets(ScreenMetrics.GetScaleFactor(_canvasScaler));
            float safeWidth = canvasWidth - insets.x - insets.z;
            Vector2 safeSize;
            Vector2 safeCenter;
            ScreenMetrics.GetSafeFrame(_canvasScaler, Vector2.zero, out safeSize, out safeCenter);
            float frameWidth = Mathf.Min(safeSize.x, safeWidth);
            // Example with no insets: canvas width 1800 gives safeWidth 1800, a safe frame capped
            // at the 1080 design width, and (1800 - 1080) / 2 = 360, the gap between that frame's
            // edge and the safe edge.
            return Mathf.Max(0f, (safeWidth - frameWidth) * 0.5f);
        }

        private void CacheBaseOverhang()
        {
            _baseOverhangLeft = 0f;
            _baseOverhangRight = 0f;
            if (_parentRect == null)
            {
                return;
            }

            Rect r = _rect.rect;
            float s = _rect.localScale.x;
            // Edge positions in parent space, since localPosition and the parent's rect share the
            // parent's pivot; Min and Max keep them ordered under a negative scale.
            float a = _rect.localPosition.x + Mathf.Min(r.xMin * s, r.xMax * s);
            float b = _rect.localPosition.x + Mathf.Max(r.xMin * s, r.xMax * s);
            if (!IsFinite(a) || !IsFinite(b))
            {
                return;
            }

            Rect parent = _parentRect.rect;
            _baseOverhangLeft = Mathf.Max(0f, parent.xMin - a);
            _baseOverhangRight = Mathf.Max(0f, b - parent.xMax);
        }

        private void ClampInsideCanvas(float canvasWidth, float parentRatio)
        {
            if (_canvasRect == null || parentRatio <= Mathf.Epsilon)
            {
                return;
            }
            if (Mathf.Abs(_canvasRect.lossyScale.x) <= Mathf.Epsilon)
            {
                return;
            }

            _rect.GetWorldCorners(Corners);
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            for (int i = 0; i < Corners.Length; i++)
            {
                // Corners are taken into root-canvas space, giving the element's horizontal extent
                // in canvas units.
                float x = _canvasRect.InverseTransformPoint(Corners[i]).x;
                // A non-finite corner abandons the clamp, keeping the shifted position.
                if (!IsFinite(x))
                {
                    return;
                }
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
            }

            Vector4 insets = ScreenMetrics.GetSafeInsets(ScreenMetrics.GetScaleFactor(_canvasScaler));
            float centerX = _canvasRect.rect.center.x;
            float half = canvasWidth * 0.5f;
            // Limits are the safe edges widened by the base overhangs scaled into canvas units;
            // when both limits are crossed, the left one wins.
            float limitLeft = centerX - half + insets.x - _baseOverhangLeft * parentRatio;
            float limitRight = centerX + half - insets.z + _baseOverhangRight * parentRatio;
            float correctionCanvas = 0f;
            if (minX < limitLeft)
            {
                correctionCanvas = limitLeft - minX;
            }
            else if (maxX > limitRight)
            {
                correctionCanvas = limitRight - maxX;
            }
            if (Mathf.Abs(correctionCanvas) < ChangeTolerance)
            {
                return;
            }

            Vector2 pos = _rect.anchoredPosition;
            // The correction is converted back to parent-local units before it is added.
            pos.x += correctionCanvas / parentRatio;
            _rect.anchoredPosition = pos;
        }

        private void RememberMetrics(float canvasWidth, float parentRatio)
        {
            _lastCanvasWidth = canvasWidth;
            _lastParentRatio = parentRatio;
            _lastCanvasRectWidth = _canvasRect != null ? _canvasRect.rect.width : 0f;
            _lastParentRectWidth = _parentRect != null ? _parentRect.rect.width : 0f;
        }

        private bool HasMetricsChanged()
        {
            if (ScreenMetrics.IsAbnormalWindow)
            {
                return false;
            }
            if (Mathf.Abs(GetCanvasWidth() - _lastCanvasWidth) > ChangeTolerance)
            {
                return true;
            }
            // The unitless ratio is checked with a finer threshold than the widths.
            if (Mathf.Abs(GetParentRatio() - _lastParentRatio) > 0.0001f)
            {
                return true;
            }
            if (Mathf.Abs((_canvasRect != null ? _canvasRect.rect.width : 0f) - _lastCanvasRectWidth) > ChangeTolerance)
            {
                return true;
            }
            return Mathf.Abs((_parentRect != null ? _parentRect.rect.width : 0f) - _lastParentRectWidth) > ChangeTolerance;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
