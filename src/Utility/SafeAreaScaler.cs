/*
 * Centers scaledContentWrapper and sizes it to a frame. The frame is the design size in an
 * abnormal window, and otherwise comes from ScreenMetrics.GetSafeFrame, which also supplies the
 * position. When an enabled SafeAreaScaler exists on any ancestor at enable time, this instance
 * stretches the wrapper to its parent and never subscribes to ScreenMetrics.OnChanged. After each
 * layout it asks a CanvasVibration on the wrapper, if present, to refresh its original position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class SafeAreaScaler : MonoBehaviour
    {
        public bool isWidth = true;
        public bool isHight = true;

        /// <summary>
        /// Apply and the stretch both do nothing while this is unassigned.
        /// </summary>
        public RectTransform scaledContentWrapper;

        public bool isDefault = false;

        // 設計用的理想 frame 尺寸（canvas 座標）；<=0 時沿用 ScreenMetrics.Design
        public Vector2 designSizeOverride = Vector2.zero;

        private CanvasScaler _canvasScaler;

        // 祖先鏈上已有啟用中的 SafeAreaScaler 時，自己不再計算，wrapper 直接撐滿父層。
        private bool _suppressed;
        private CanvasVibration _vibration;
        private bool _vibrationCached;

        private void OnEnable()
        {
            if (scaledContentWrapper != null)
            {
                // Scale is reset to 1 on every enable, which matches GetScale always returning 1.
                scaledContentWrapper.localScale = Vector3.one;
            }

            // Nesting is checked only here, so an ancestor enabled or disabled later is not
            // noticed until this component is re-enabled.
            _suppressed = HasAncestorFrame();
            if (_suppressed)
            {
                StretchWrapperToParent();
                return;
            }

            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        private void OnDisable()
        {
            // A suppressed instance never subscribed, so there is nothing to remove.
            if (_suppressed)
                return;

            ScreenMetrics.OnChanged -= Apply;
        }

        // wrapper 不再縮放，固定回傳 1。
        public float GetScale()
        {
            return 1f;
        }

        // 立即重算 wrapper；巢狀抑制中則不處理。
        public void Reapply()
        {
            if (_suppressed)
                return;
            Apply();
        }

        private void Apply()
        {
            if (scaledContentWrapper == null)
                return;

            Vector2 frame;
            Vector2 position;

            if (ScreenMetrics.IsAbnormalWindow)
            {
                // 異常比例視窗：frame 直接用設計尺寸，置中。
                frame = new Vector2(
                    designSizeOverride.x > 0f ? designSizeOverride.x : ScreenMetrics.Design.x,
                    designSizeOverride.y > 0f ? designSizeOverride.y : ScreenMetrics.Design.y);
                // A zero position centers the frame, because the anchors and pivot are set to the
                // center below.
                position = Vector2.zero;
            }
            else
            {
                if (_canvasScaler == null)
                    _canvasScaler = GetComponentInParent<CanvasScaler>();

                // frame 與位置由 ScreenMetrics 依 safe area 推算
                ScreenMetrics.GetSafeFrame(_canvasScaler, designSizeOverride, out frame, out position);
            }

            // With centered anchors, sizeDelta is the actual size and anchoredPosition is an
            // offset from the parent's center.
            scaledContentWrapper.anchorMin = new Vector2(0.5f, 0.5f);
            scaledContentWrapper.anchorMax = new Vector2(0.5f, 0.5f);
            scaledContentWrapper.pivot = new Vector2(0.5f, 0.5f);
            scaledContentWrapper.sizeDelta = frame;
            scaledContentWrapper.anchoredPosition = position;

            // This runs after the position is written, so CanvasVibration takes the new position
            // as its baseline.
            NotifyVibration();
        }

        private void StretchWrapperToParent()
        {
            if (scaledContentWrapper == null)
                return;

            scaledContentWrapper.anchorMin = Vector2.zero;
            scaledContentWrapper.anchorMax = Vector2.one;
            scaledContentWrapper.offsetMin = Vector2.zero;
            scaledContentWrapper.offsetMax = Vector2.zero;
        }

        private bool HasAncestorFrame()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                SafeAreaScaler s = t.GetComponent<SafeAreaScaler>();
                // Disabled ancestors are ignored, so a disabled outer scaler does not suppress
                // this one.
                if (s != null && s.enabled)
                    return true;
            }
            return false;
        }

        private void NotifyVibration()
        {
            // The lookup is cached even when it finds nothing, so a CanvasVibration added later is
            // never picked up.
            if (!_vibrationCached)
            {
                _vibration = scaledContentWrapper.GetComponent<CanvasVibration>();
                _vibrationCached = true;
            }

            if (_vibration != null)
            {
                _vibration.RefreshOriginalPosition();
            }
        }
    }
}
