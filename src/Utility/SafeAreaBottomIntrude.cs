/*
 * Lowers a bottom-anchored element by a fraction of the bottom safe-area inset in canvas units.
 * The base anchoredPosition.y is captured once, and every Apply writes base minus Shift, so
 * repeated calls from OnEnable, ScreenMetrics.OnChanged or Reapply do not accumulate. The size of
 * the rect is never changed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 依 safe area 底部 inset（已換算成畫布單位）把自己的 anchoredPosition.y 往下移，
    /// 讓底部錨定的 UI 部分壓進 home indicator 缺口帶。
    ///
    /// 只往下移、按底部 inset 高度的 intrudeRatio 比例；不動 rect 大小。沒有底部 inset 時不移動；
    /// 異常比例視窗時不處理。
    /// </summary>
    public class SafeAreaBottomIntrude : MonoBehaviour
    {
        [Range(0f, 1f)]
        [Tooltip("往下侵入 home indicator 缺口帶的比例；0.5 = 下移半條缺口帶")]
        public float intrudeRatio = 0.25f;

        /// <summary>目前實際往下移了多少</summary>
        public float Shift { get; private set; }

        private RectTransform _rect;
        private CanvasScaler _canvasScaler;
        private bool _baseCached;
        private float _basePositionY;

        private void OnEnable()
        {
            CacheBase();
            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        private void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        /// <summary>
        /// 重新套用侵入位移（位姿只在尚未 cache 時記錄）。
        /// </summary>
        public void Reapply()
        {
            CacheBase();
            Apply();
        }

        private void CacheBase()
        {
            if (_baseCached)
                return;
            if (_rect == null)
                _rect = GetComponent<RectTransform>();
            if (_rect == null)
                return;
            // Later moves of anchoredPosition.y by other code are overwritten on the next Apply,
            // because it always starts from this base.
            _basePositionY = _rect.anchoredPosition.y;
            _baseCached = true;
        }

        // 異常比例視窗由 ScreenMetrics 的共用狀態判定，此時不處理。
        private void Apply()
        {
            if (_rect == null || !_baseCached)
                return;
            // An abnormal window returns without resetting, so the last Shift and position remain
            // in place.
            if (ScreenMetrics.IsAbnormalWindow)
                return;
            if (_canvasScaler == null)
                _canvasScaler = GetComponentInParent<CanvasScaler>();

            // For example, inset.y = 68 and ratio 0.25 give Shift 17, so y becomes base - 17.
            Vector4 inset = ScreenMetrics.GetSafeInsets(ScreenMetrics.GetScaleFactor(_canvasScaler));
            // Clamp01 also bounds values assigned from code, which the Range attribute does not
            // restrict.
            Shift = inset.y * Mathf.Clamp01(intrudeRatio);

            Vector2 pos = _rect.anchoredPosition;
            pos.y = _basePositionY - Shift;
            _rect.anchoredPosition = pos;
        }
    }
}
