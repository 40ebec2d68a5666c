/*
 * Moves a UI element vertically by how far the safe-area frame sits below the canvas top. The mode
 * chooses whether the element rises, sinks, only its top edge rises, or it recenters on the safe
 * area. The first enable captures anchored y and offsetMax.y once, and every Apply writes from
 * them, so repeated OnChanged events do not accumulate.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class SafeAreaStickTop : MonoBehaviour
    {
        public enum StickMode
        {
            Lift,

            Counter,

            TopEdgeOnly,

            Recenter,

            DesignTop,
            // Members its callers also use.
            TopFixed
        }

        [Tooltip("Lift＝整塊上移；Counter＝反向抵銷父層抬升；TopEdgeOnly＝只抬上緣、下緣不動（需上下撐開錨點）；Recenter＝置中彈窗抬回畫布中心；DesignTop＝只抬回框被缺口壓縮的一半，與置中節點維持設計距離")]
        public StickMode mode = StickMode.Lift;

        /// <summary>
        /// Zero or negative means no cap; Recenter ignores the lift and therefore this cap.
        /// </summary>
        [Tooltip("抬升量上限（canvas 單位），0＝不設限。設計稿已內含部分頂部留白時用：抬回 min(下移量, 上限)")]
        public float maxLift;

        private RectTransform _rect;
        private CanvasScaler _canvasScaler;
        private bool _baseCached;
        private float _basePositionY;
        private float _baseOffsetMaxY;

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

        public void Reapply()
        {
            CacheBase();
            Apply();
        }

        public static float GetDesignTopLift(CanvasScaler scaler)
        {
            if (ScreenMetrics.IsAbnormalWindow)
            {
                return 0f;
            }
            Vector2 size, center;
            ScreenMetrics.GetSafeFrame(scaler, Vector2.zero, out size, out center);
            // The DesignTop amount for the default frame, without maxLift; SafeAreaStepAside reads
            // it.
            return Mathf.Min(GetTopLift(ScreenMetrics.GetCanvasSize(scaler), size, center), GetDesignShrink(size));
        }

        private static float GetTopLift(Vector2 canvasSize, Vector2 frameSize, Vector2 frameCenter)
        {
            // Example: a 2400-high canvas with a 100-unit top inset gives a 2300-high frame
            // centered 50 below canvas center, so its top is at 1100 and the lift is 1200 - 1100 =
            // 100.
            return Mathf.Max(0f, canvasSize.y * 0.5f - (frameCenter.y + frameSize.y * 0.5f));
        }

        private static float GetDesignShrink(Vector2 frameSize)
        {
            // Half the height the frame lost against the design height; in the example above (2400
            // - 2300) / 2 = 50, so DesignTop lifts 50, not 100.
            return Mathf.Max(0f, (ScreenMetrics.Design.y - frameSize.y) * 0.5f);
        }

        private void CacheBase()
        {
            // Captured once, so Reapply keeps the first enable's position as the base.
            if (_baseCached)
            {
                return;
            }
            if (_rect == null)
            {
                _rect = GetComponent<RectTransform>();
            }
            if (_rect == null)
            {
                return;
            }
            _basePositionY = _rect.anchoredPosition.y;
            _baseOffsetMaxY = _rect.offsetMax.y;
            _baseCached = true;
        }

        private void Apply()
        {
            if (_rect == null || !_baseCached)
            {
                return;
            }
            if (ScreenMetrics.IsAbnormalWindow)
            {
                return;
            }
            if (_canvasScaler == null)
            {
                _canvasScaler = GetComponentInParent<CanvasScaler>();
            }

            Vector2 size, center;
            ScreenMetrics.GetSafeFrame(_canvasScaler, Vector2.zero, out size, out center);
            float lift = GetTopLift(ScreenMetrics.GetCanvasSize(_canvasScaler), size, center);
            if (mode == StickMode.DesignTop)
            {
                lift = Mathf.Min(lift, GetDesignShrink(size));
            }
            if (maxLift > 0f)
            {
                lift = Mathf.Min(lift, maxLift);
            }

            if (mode == StickMode.TopEdgeOnly)
            {
                Vector2 om = _rect.offsetMax;
                om.y = _baseOffsetMaxY + lift;
                _rect.offsetMax = om;
                return;
            }

            Vector2 pos = _rect.anchoredPosition;
            if (mode == StickMode.Recenter)
            {
                // center.y is the safe frame's offset from canvas center; a frame centered 50
                // below moves the element up 50.
                pos.y = _basePositionY - center.y;
                _rect.anchoredPosition = pos;
                return;
            }

            // Counter moves down by the lift; Lift, DesignTop and TopFixed all move up.
            pos.y = _basePositionY + (mode == StickMode.Counter ? -lift : lift);
            _rect.anchoredPosition = pos;
        }
    }
}
