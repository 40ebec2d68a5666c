using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Screen shake of one UI node: a shake moves the node around its original anchored position
    /// for a while, a pop scales it up and back. The node returns to its original place and size
    /// when the effect ends.
    /// </summary>
    public class CanvasVibration : MonoBehaviour
    {
        private const float ShortTime = 0.1f;
        private const float ShortSize = 5f;
        private const float HitTime = 0.2f;
        private const float HitSize = 10f;
        private const float CritHitSize = 20f;
        private const float UltHitSize = 30f;

        private readonly System.Random _random = new System.Random();
        private RectTransform _rect;
        private Vector2 _originalPosition;
        private Vector3 _originalScale = Vector3.one;

        private float _shakeTimeLeft;
        private float _shakeSize;
        private float _popTime;
        private float _popTimeLeft;
        private float _popSize;

        public void InitializeUI()
        {
            _rect = GetComponent<RectTransform>();
            RefreshOriginalPosition();
        }

        /// <summary>Takes the node's current position and scale as the rest state.</summary>
        public void RefreshOriginalPosition()
        {
            if (_rect == null) _rect = GetComponent<RectTransform>();
            if (_rect == null) return;
            _originalPosition = _rect.anchoredPosition;
            _originalScale = _rect.localScale;
        }

        /// <summary>Shakes for <paramref name="time"/> seconds by up to <paramref name="size"/> units.</summary>
        public void DoVibration(float time, float size)
        {
            StartShake(time, size);
        }

        /// <summary>Shake whose size follows the screen scale.</summary>
        public void DoVibrationScale(float time, float size, float scale)
        {
            StartShake(time, size * scale);
        }

        /// <summary>Scales the node up by <paramref name="size"/> percent and back within <paramref name="time"/> seconds.</summary>
        public void PopVibration(float time, float size)
        {
            if (_rect == null) InitializeUI();
            _popTime = Mathf.Max(time, 0.01f);
            _popTimeLeft = _popTime;
            _popSize = size / 100f;
        }

        public void ShortVibration()
        {
            StartShake(ShortTime, ShortSize);
        }

        /// <summary>Hit shake: stronger for a critical hit, strongest for the fourth ultimate.</summary>
        public void DoHitVibration(bool isUlt4th, bool isCritHit)
        {
            StartShake(HitTime, isUlt4th ? UltHitSize : isCritHit ? CritHitSize : HitSize);
        }

        private void StartShake(float time, float size)
        {
            if (_rect == null) InitializeUI();
            _shakeTimeLeft = Mathf.Max(_shakeTimeLeft, time);
            _shakeSize = Mathf.Max(size, _shakeTimeLeft > time ? _shakeSize : 0f);
        }

        private void Update()
        {
            if (_rect == null) return;
            float dt = Time.unscaledDeltaTime;

            if (_shakeTimeLeft > 0f)
            {
                _shakeTimeLeft -= dt;
                if (_shakeTimeLeft > 0f)
                {
                    float x = (float)(_random.NextDouble() * 2 - 1) * _shakeSize;
                    float y = (float)(_random.NextDouble() * 2 - 1) * _shakeSize;
                    _rect.anchoredPosition = _originalPosition + new Vector2(x, y);
                }
                else
                {
                    _rect.anchoredPosition = _originalPosition;
                }
            }

            if (_popTimeLeft > 0f)
            {
                _popTimeLeft -= dt;
                if (_popTimeLeft > 0f)
                {
                    // Up in the first half, back down in the second.
                    float t = 1f - _popTimeLeft / _popTime;
                    float k = 1f + _popSize * (t < 0.5f ? t * 2f : (1f - t) * 2f);
                    _rect.localScale = _originalScale * k;
                }
                else
                {
                    _rect.localScale = _originalScale;
                }
            }
        }
    }
}
