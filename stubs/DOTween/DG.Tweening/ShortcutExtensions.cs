// Stand-in of DOTween's shortcut extensions: DOxxx tweens of components' values, and control by target.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        #region Transform

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new ValueTweener<Vector3>(() => target.localScale, v => target.localScale = v,
                (s, t) => s + (endValue - s) * t, duration, target);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<Vector3>(() => target.localPosition, v => target.localPosition = v,
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<float>(() => target.localPosition.x,
                v => target.localPosition = new Vector3(v, target.localPosition.y, target.localPosition.z),
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<float>(() => target.localPosition.y,
                v => target.localPosition = new Vector3(target.localPosition.x, v, target.localPosition.z),
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return new ValueTweener<Vector3>(() => target.eulerAngles, v => target.eulerAngles = v,
                (s, t) => RotateAt(s, endValue, t, mode), duration, target);
        }

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return new ValueTweener<Vector3>(() => target.localEulerAngles, v => target.localEulerAngles = v,
                (s, t) => RotateAt(s, endValue, t, mode), duration, target);
        }

        public static Tweener DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
        {
            return new ValueTweener<Quaternion>(() => target.localRotation, v => target.localRotation = v,
                (s, t) => Quaternion.SlerpUnclamped(s, endValue, t), duration, target);
        }

        // Swings the scale around its start and back, each swing smaller than the last.
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            var tween = new ValueTweener<Vector3>(() => target.localScale, v => target.localScale = v,
                (s, t) => s + punch * Swing(t, vibrato, elasticity), duration, target);
            tween.ease = Ease.Linear;
            return tween;
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            // The randomness argument is unused here: each of the vibrato offsets is drawn
            // independently within ±strength on X and Y, and the shake jumps between them with no
            // blending. DOTween instead uses randomness to vary each shake's direction and tweens
            // smoothly from one shake point to the next.
            var offsets = RandomOffsets(vibrato, new Vector3(strength, strength, 0f));
            var tween = new ValueTweener<Vector3>(() => target.position, v => target.position = v,
                (s, t) => Snap(s + Shake(offsets, t, fadeOut), snapping), duration, target);
            tween.ease = Ease.Linear;
            return tween;
        }

        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10,
            float randomness = 90f, bool fadeOut = true)
        {
            // randomness is unused here too, so the angles step between independent random offsets
            // within ±strength on each axis rather than following DOTween's shake path.
            var offsets = RandomOffsets(vibrato, strength);
            var tween = new ValueTweener<Vector3>(() => target.localEulerAngles, v => target.localEulerAngles = v,
                (s, t) => s + Shake(offsets, t, fadeOut), duration, target);
            tween.ease = Ease.Linear;
            return tween;
        }

        // Moves to endValue while hopping numJumps times up to jumpPower.
        public static Sequence DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration,
            bool snapping = false)
        {
            int jumps = Math.Max(1, numJumps);
            // Each hop here is a sine arch added to one linear move. DOTween builds the hops from
            // a relative Y tween eased OutQuad going up and InQuad coming down, looped as a yoyo,
            // so the arc shape differs.
            var move = new ValueTweener<Vector3>(() => target.localPosition, v => target.localPosition = v,
                (s, t) => Snap(s + (endValue - s) * t + new Vector3(0f, jumpPower * MathF.Abs(MathF.Sin(t * MathF.PI * jumps)), 0f), snapping),
                duration, target);
            move.ease = Ease.Linear;
            var sequence = DOTween.Sequence().Append(move);
            sequence.target = target;
            return sequence;
        }

        #endregion

        #region RectTransform

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<Vector2>(() => target.anchoredPosition, v => target.anchoredPosition = v,
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<float>(() => target.anchoredPosition.x,
                v => target.anchoredPosition = new Vector2(v, target.anchoredPosition.y),
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<float>(() => target.anchoredPosition.y,
                v => target.anchoredPosition = new Vector2(target.anchoredPosition.x, v),
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return new ValueTweener<Vector2>(() => target.sizeDelta, v => target.sizeDelta = v,
                (s, t) => Snap(s + (endValue - s) * t, snapping), duration, target);
        }

        #endregion

        #region UI

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return new ValueTweener<float>(() => target.alpha, v => target.alpha = v,
                (s, t) => s + (endValue - s) * t, duration, target);
        }

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
        {
            return new ValueTweener<float>(() => target.color.a, v =>
            {
                var color = target.color;
                color.a = v;
                target.color = color;
            }, (s, t) => s + (endValue - s) * t, duration, target);
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            return new ValueTweener<Color>(() => target.color, v => target.color = v,
                (s, t) => new Color(s.r + (endValue.r - s.r) * t, s.g + (endValue.g - s.g) * t,
                    s.b + (endValue.b - s.b) * t, s.a + (endValue.a - s.a) * t), duration, target);
        }

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
        {
            return new ValueTweener<float>(() => target.fillAmount, v => target.fillAmount = v,
                (s, t) => s + (endValue - s) * t, duration, target);
        }

        #endregion

        #region Control by target

        public static int DOKill(this Component target, bool complete = false)
        {
            return DOTween.Kill(target, complete);
        }

        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            return DOTween.Complete(target, withCallbacks);
        }

        public static int DOPlay(this Component target)
        {
            return DOTween.Play(target);
        }

        public static int DOPause(this Component target)
        {
            return DOTween.Pause(target);
        }

        #endregion

        private static float Snap(float v, bool snapping)
        {
            return snapping ? MathF.Round(v) : v;
        }

        private static Vector2 Snap(Vector2 v, bool snapping)
        {
            return snapping ? new Vector2(MathF.Round(v.x), MathF.Round(v.y)) : v;
        }

        private static Vector3 Snap(Vector3 v, bool snapping)
        {
            return snapping ? new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z)) : v;
        }

        private static Vector3 RotateAt(Vector3 s, Vector3 e, float t, RotateMode mode)
        {
            if (mode == RotateMode.FastBeyond360) return s + (e - s) * t;
            return new Vector3(s.x + ShortestDelta(s.x, e.x) * t, s.y + ShortestDelta(s.y, e.y) * t, s.z + ShortestDelta(s.z, e.z) * t);
        }

        private static float ShortestDelta(float from, float to)
        {
            return ((to - from) % 360f + 540f) % 360f - 180f;
        }

        // A damped wave that starts and ends at 0; the back swings are scaled by elasticity.
        private static float Swing(float t, int vibrato, float elasticity)
        {
            if (t >= 1f) return 0f;
            float wave = MathF.Sin(t * MathF.PI * Math.Max(1, vibrato));
            if (wave < 0f) wave *= elasticity;
            return wave * (1f - t);
        }

        private static Vector3[] RandomOffsets(int vibrato, Vector3 strength)
        {
            var random = new System.Random();
            var offsets = new Vector3[Math.Max(1, vibrato)];
            for (int i = 0; i < offsets.Length; i++)
            {
                offsets[i] = new Vector3(strength.x * (float)(random.NextDouble() * 2 - 1),
                    strength.y * (float)(random.NextDouble() * 2 - 1), strength.z * (float)(random.NextDouble() * 2 - 1));
            }
            return offsets;
        }

        private static Vector3 Shake(Vector3[] offsets, float t, bool fadeOut)
        {
            if (t >= 1f) return Vector3.zero;
            var offset = offsets[Math.Min(offsets.Length - 1, (int)(t * offsets.Length))];
            return fadeOut ? offset * (1f - t) : offset;
        }
    }
}
