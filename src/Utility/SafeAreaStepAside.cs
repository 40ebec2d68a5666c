/*
 * Adds a horizontal step of stepX canvas units (positive moves right) to a UI element while
 * SafeAreaStickTop's DesignTop lift exceeds LiftTolerance, and takes it back when that lift goes
 * away. It remembers the step it last added and the x it last wrote. If another component such as
 * SafeAreaSideAlign rewrites the position, the current x becomes the new base and the step is
 * reapplied on top of it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class SafeAreaStepAside : MonoBehaviour
    {
        private const float LiftTolerance = 0.5f;
        private const float ChangeTolerance = 0.01f;

        [Tooltip("DesignTop 看板有抬升時，往右（正）/左（負）讓位的量（canvas 單位）")]
        public float stepX = 270f;

        private RectTransform _rect;
        private CanvasScaler _canvasScaler;
        private SafeAreaSideAlign _sideAlign;

        private float _appliedStep;
        private float _lastWrittenX;
        private bool _hasWritten;
        /// <summary>
        /// Set in Start; until then OnEnable only subscribes, so the first write happens in Start.
        /// </summary>
        private bool _started;

        private void OnEnable()
        {
            ScreenMetrics.OnChanged += Apply;
            if (_started)
            {
                Apply();
            }
        }

        private void Start()
        {
            _started = true;
            Apply();
        }

        private void LateUpdate()
        {
            if (!_hasWritten || _rect == null)
            {
                return;
            }
            // Any outside change to x triggers a reapply so the step is restored over the new
            // position.
            if (Mathf.Abs(_rect.anchoredPosition.x - _lastWrittenX) > ChangeTolerance)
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
            if (_canvasScaler == null)
            {
                _canvasScaler = GetComponentInParent<CanvasScaler>();
            }
            if (_sideAlign == null)
            {
                _sideAlign = GetComponent<SafeAreaSideAlign>();
            }

            Vector2 pos = _rect.anchoredPosition;
            // Example: a base of 100 with a step of 270 writes 370, and if the step later becomes
            // 0, 370 - 270 + 0 returns it to 100. If another script moved x to -360, the old step
            // is forgotten and the result is -360 plus the current step.
            if (_hasWritten && Mathf.Abs(pos.x - _lastWrittenX) > ChangeTolerance)
            {
                _appliedStep = 0f;
            }
            float step = GetStep();
            pos.x = pos.x - _appliedStep + step;
            _rect.anchoredPosition = pos;
            _appliedStep = step;
            _lastWrittenX = pos.x;
            _hasWritten = true;
        }

        private float GetStep()
        {
            if (ScreenMetrics.IsAbnormalWindow)
            {
                return 0f;
            }
            // 置中錨框已夠寬（達貼邊尺寸）時，看板不擋、未抬升 → 不讓位，避免錨歸零 + step 放大 = 跳兩倍
            if (_sideAlign != null && _sideAlign.enabled
                && ScreenMetrics.GetCanvasSize(_canvasScaler).x > SafeAreaSideAlign.MinCanvasWidth)
            {
                return 0f;
            }
            if (SafeAreaStickTop.GetDesignTopLift(_canvasScaler) <= LiftTolerance)
            {
                return 0f;
            }
            return stepX;
        }
    }
}
