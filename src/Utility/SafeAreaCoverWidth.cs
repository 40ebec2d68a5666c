/*
 * Applies a uniform localScale so the opaque middle of the art, widened by the padding on each
 * side, covers the canvas width. Apply runs on enable, on Start, on ScreenMetrics.OnChanged,
 * through Reapply, and from LateUpdate when the canvas width or its own rect width changes by more
 * than the tolerance. In an abnormal window the scale is reset to 1.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 把掛載物件等比放大到「不透明區寬度」覆蓋畫布寬。
    ///
    /// 用於左右帶透明區的插畫類底圖：以素材寬 ×（1 − 2 × transparentRatioX）當不透明區寬，
    /// 放大到它加上每邊 <see cref="extraPadding"/> 蓋滿畫布，只放大不縮小。
    /// 異常比例視窗時還原成 scale 1。
    /// </summary>
    public class SafeAreaCoverWidth : MonoBehaviour
    {
        [Tooltip("素材左右各自透明的比例（透明 px ÷ 素材寬），以不透明區蓋滿畫布")]
        public float transparentRatioX;

        [Tooltip("每邊額外外擴量（畫布單位），避免邊緣取樣到透明像素")]
        public float extraPadding = 1f;

        // 畫布寬／自己 rect 寬任一變動超過此值才重算 scale。
        private const float ChangeTolerance = 0.01f;

        private RectTransform _rect;
        private CanvasScaler  _canvasScaler;
        private RectTransform _canvasRect;
        /// <summary>
        /// Starting at -1 makes the first LateUpdate comparison differ from any real width.
        /// </summary>
        private float         _lastCanvasWidth = -1f;
        private float         _lastSelfWidth    = -1f;

        private void OnEnable()
        {
            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        private void Start()
        {
            Apply();
        }

        // 畫布或自己的寬度變動時重算 scale。
        private void LateUpdate()
        {
            // _rect is only fetched inside Apply, so LateUpdate waits until Apply has run once.
            if (_rect == null || ScreenMetrics.IsAbnormalWindow)
                return;
            if (Mathf.Abs(GetCanvasWidth() - _lastCanvasWidth) > ChangeTolerance
                || Mathf.Abs(_rect.rect.width - _lastSelfWidth) > ChangeTolerance)
            {
                Apply();
            }
        }

        private void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        /// <summary>重新計算並套用 scale。</summary>
        public void Reapply()
        {
            Apply();
        }

        private void Apply()
        {
            if (_rect == null)
                _rect = GetComponent<RectTransform>();
            if (_rect == null)
                return;

            if (ScreenMetrics.IsAbnormalWindow)
            {
                _rect.localScale = Vector3.one;
                return;
            }

            if (_canvasScaler == null)
                _canvasScaler = GetComponentInParent<CanvasScaler>();

            // 父層相對畫布的縮放倍數，乘進不透明區寬度的計算。
            float generation = 1f;
            if (_canvasRect == null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                if (canvas != null)
                    _canvasRect = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).GetComponent<RectTransform>();
            }
            if (_canvasRect != null && transform.parent != null && Mathf.Abs(_canvasRect.lossyScale.x) > 0.000001f)
                generation = transform.parent.lossyScale.x / _canvasRect.lossyScale.x;

            float canvasWidth = GetCanvasWidth();
            // Widths are recorded before the visible-width check, so a zero or negative result
            // does not trigger Apply again every frame.
            _lastCanvasWidth = canvasWidth;
            _lastSelfWidth = _rect.rect.width;

            // rect.width is unaffected by localScale, so reapplying does not compound the scale. A
            // ratio of 0.5 or more gives zero or less, and the previous scale is left as is.
            float visibleWidth = _rect.rect.width * (1f - 2f * transparentRatioX) * generation;
            if (visibleWidth <= 0f)
                return;

            // For example, width 1000 with ratio 0.1 gives 800 visible; on a 1200-wide canvas with
            // padding 1, (1200 + 2) / 800 = 1.5025. On a narrower canvas, Max keeps the scale at
            // 1.
            float ratio = Mathf.Max(1f, (canvasWidth + extraPadding * 2f) / visibleWidth);
            _rect.localScale = new Vector3(ratio, ratio, 1f);
        }

        private float GetCanvasWidth()
        {
            // Falls back to ScreenMetrics when the canvas rect is unresolved or reports zero
            // width.
            if (_canvasRect != null && _canvasRect.rect.width > 0f)
                return _canvasRect.rect.width;

            return ScreenMetrics.GetCanvasSize(_canvasScaler).x;
        }
    }
}
