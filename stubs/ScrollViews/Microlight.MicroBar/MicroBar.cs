// Stand-in of Microlight's MicroBar: a value bar with a maximum; updates raise OnBarUpdate, and OnAnimationComplete once
// the (optional) fill image has eased to the new value.
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Microlight.MicroBar
{
    public class MicroBar : MonoBehaviour
    {
        [SerializeField] private Image _primaryBar;
        [SerializeField] private float _animationDuration = 0.3f;

        private Coroutine _animation;

        public float CurrentValue { get; private set; }

        public float MaxValue { get; private set; }

        public event Action<bool, UpdateAnim> OnBarUpdate;

        public event Action<UpdateAnim> OnAnimationComplete;

        public void Initialize(float maxValue)
        {
            MaxValue = maxValue;
            CurrentValue = maxValue;
            StopAnimation();
            SetFill(Fill);
        }

        public void SetNewMaxHP(float newMaxValue, bool skipAnimation = false)
        {
            MaxValue = newMaxValue;
            UpdateBar(CurrentValue, skipAnimation, UpdateAnim.MaxHP);
        }

        public void UpdateBar(float value, bool skipAnimation = false, UpdateAnim animationType = UpdateAnim.Damage)
        {
            CurrentValue = Mathf.Clamp(value, 0f, Mathf.Max(0f, MaxValue));
            OnBarUpdate?.Invoke(skipAnimation, animationType);
            StopAnimation();
            if (skipAnimation || _animationDuration <= 0f || !isActiveAndEnabled)
            {
                SetFill(Fill);
                OnAnimationComplete?.Invoke(animationType);
                return;
            }

            _animation = StartCoroutine(Animate(animationType));
        }

        private float Fill => MaxValue > 0f ? CurrentValue / MaxValue : 0f;

        private IEnumerator Animate(UpdateAnim animationType)
        {
            float from = _primaryBar != null ? _primaryBar.fillAmount : Fill;
            float elapsed = 0f;
            while (elapsed < _animationDuration)
            {
                elapsed += Time.deltaTime;
                SetFill(Mathf.Lerp(from, Fill, elapsed / _animationDuration));
                yield return null;
            }

            SetFill(Fill);
            _animation = null;
            OnAnimationComplete?.Invoke(animationType);
        }

        private void StopAnimation()
        {
            if (_animation == null) return;
            StopCoroutine(_animation);
            _animation = null;
        }

        private void SetFill(float amount)
        {
            if (_primaryBar != null) _primaryBar.fillAmount = amount;
        }
    }
}
