/*
 * Shrinks a RectTransform's height by part of the gap between the design height and the safe-frame
 * height. It then shifts the anchored position so the top or bottom edge stays put. The base
 * height and position are cached once, on first enable, and every Apply works from them. Apply
 * runs again on ScreenMetrics.OnChanged, on Reapply and on SetExtraHeight.
 */
using Utility.Singleton;

using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class SafeAreaAbsorbHeight : MonoBehaviour
    {
        [Tooltip("吸收比例：只吸收單邊填 0.5，整份收縮量填 1")]
        public float absorbFactor = 0.5f;

        [Tooltip("勾選＝保持上緣不動（往上縮），取消＝保持下緣不動")]
        public bool keepTopEdge = true;

        RectTransform _rect;
        CanvasScaler _canvasScaler;

        /// <summary>
        /// Once cached, the base values are never refreshed, so later edits to the rect's size or
        /// position become part of the next Apply's result rather than its base.
        /// </summary>
        bool _baseCached;
        float _baseHeight;
        float _basePositionY;
        float _extraHeight;

        void OnEnable()
        {
            CacheBase();
            ScreenMetrics.OnChanged += Apply;
            Apply();
        }

        void OnDisable()
        {
            ScreenMetrics.OnChanged -= Apply;
        }

        public void Reapply()
        {
            CacheBase();
            Apply();
        }

        /// <summary>
        /// Extra height is added back on top of the absorbed amount, growing the rect away from the
        /// kept edge.
        /// </summary>
        public void SetExtraHeight(float extra)
        {
            CacheBase();
            _extraHeight = extra;
            Apply();
        }

        void CacheBase()
        {
            if (_baseCached) return;
            if (_rect == null) _rect = GetComponent<RectTransform>();
            if (_rect == null) return;

            _baseHeight = _rect.sizeDelta.y;
            _basePositionY = _rect.anchoredPosition.y;
            _baseCached = true;
        }

        void Apply()
        {
            if (_rect == null || !_baseCached) return;

            float absorb = 0f;
            // In an abnormal window nothing is absorbed, but the extra height is still applied.
            if (!ScreenMetrics.IsAbnormalWindow)
            {
                if (_canvasScaler == null) _canvasScaler = GetComponentInParent<CanvasScaler>();
                ScreenMetrics.GetSafeFrame(_canvasScaler, Vector2.zero, out Vector2 macSafeSize, out _);
                // Example: with a design height of 2400, a safe height of 2280 and a factor of
                // 0.5, absorb is 60; a safe height larger than the design clamps to 0.
                absorb = Mathf.Max(0f, (ScreenMetrics.Design.y - macSafeSize.y) * absorbFactor);
            }

            Vector2 size = _rect.sizeDelta;
            size.y = _baseHeight + _extraHeight - absorb;
            _rect.sizeDelta = size;

            // With pivot y 0.5 and the top kept, the factor is 0.5: height drops by 60 and y rises
            // by 30, leaving the top edge fixed. Keeping the bottom uses -0.5 and moves y down by
            // 30.
            float anchorX = keepTopEdge ? (1f - _rect.pivot.y) : (-_rect.pivot.y);
            var pos = _rect.anchoredPosition;
            pos.y = _basePositionY + (absorb - _extraHeight) * anchorX;
            _rect.anchoredPosition = pos;
        }
    }
}
