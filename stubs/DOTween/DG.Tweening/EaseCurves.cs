// Stand-in of DOTween's easing: the eased progress (0..1, may overshoot) of each Ease at a time.
using System;

namespace DG.Tweening
{
    internal static class EaseCurves
    {
        internal const float DefaultOvershoot = 1.70158f;

        internal static float Evaluate(Ease ease, float time, float duration, float overshoot)
        {
            // Input out of range is pinned here: no duration, or progress at or past either end,
            // gives exactly 0 or 1. DOTween's own easing does not clamp; for Linear, for example,
            // it returns time/duration as it is.
            if (duration <= 0f) return 1f;
            float t = time / duration;
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - MathF.Cos(t * MathF.PI / 2f);
                case Ease.OutSine: return MathF.Sin(t * MathF.PI / 2f);
                case Ease.InOutSine: return (1f - MathF.Cos(t * MathF.PI)) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Pow(1f - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - 4f * Pow(1f - t, 3);
                case Ease.OutQuint: return 1f - Pow(1f - t, 5);
                case Ease.OutExpo: return 1f - MathF.Pow(2f, -10f * t);
                case Ease.OutElastic:
                {
                    const float p = 0.3f;
                    return MathF.Pow(2f, -10f * t) * MathF.Sin((t - p / 4f) * 2f * MathF.PI / p) + 1f;
                }
                case Ease.InBack: return t * t * ((overshoot + 1f) * t - overshoot);
                case Ease.OutBack:
                {
                    float u = t - 1f;
                    return 1f + u * u * ((overshoot + 1f) * u + overshoot);
                }
                case Ease.InOutBack:
                {
                    float s = overshoot * 1.525f;
                    if (t < 0.5f) return 2f * t * t * ((s + 1f) * 2f * t - s);
                    float u = 2f * t - 2f;
                    return (u * u * ((s + 1f) * u + s) + 2f) / 2f;
                }
                default: return 1f - (1f - t) * (1f - t); // OutQuad, also what Unset falls back to
            }
        }

        private static float Pow(float x, int n)
        {
            float r = 1f;
            for (int i = 0; i < n; i++) r *= x;
            return r;
        }
    }
}
