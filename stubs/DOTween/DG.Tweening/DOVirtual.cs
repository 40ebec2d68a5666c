// Stand-in of DOTween's DOVirtual: tweens of a plain value handed to a callback, delayed calls, eased values.
using System;

namespace DG.Tweening
{
    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            return new ValueTweener<float>(() => from, v => onVirtualUpdate(v), (s, t) => s + (to - s) * t, duration, null);
        }

        public static Tweener Int(int from, int to, float duration, TweenCallback<int> onVirtualUpdate)
        {
            return new ValueTweener<int>(() => from, v => onVirtualUpdate(v), (s, t) => (int)MathF.Round(s + (to - s) * t), duration, null);
        }

        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var sequence = DOTween.Sequence();
            sequence.Extend(delay);
            // Set as onComplete here, so with loops it fires once; DOTween sets OnStepComplete,
            // firing it every loop.
            sequence.onComplete = callback;
            sequence.isIndependentUpdate = ignoreTimeScale;
            return sequence;
        }

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType)
        {
            return from + (to - from) * EaseCurves.Evaluate(easeType, lifetimePercentage, 1f, EaseCurves.DefaultOvershoot);
        }
    }
}
