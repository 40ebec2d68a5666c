// Stand-in of DOTween's DOTween class: creating generic tweens and sequences, and controlling tweens by target.
using System;
using System.Linq;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Sequence Sequence()
        {
            return new Sequence();
        }

        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
        {
            return new ValueTweener<float>(getter, setter, (s, t) => s + (endValue - s) * t, duration, null);
        }

        public static Tweener To(Func<int> getter, Action<int> setter, int endValue, float duration)
        {
            return new ValueTweener<int>(getter, setter, (s, t) => (int)MathF.Round(s + (endValue - s) * t), duration, null);
        }

        /// <summary>
        /// Matches tweens by target only, using Equals. DOTween's Kill also matches a tween's id,
        /// so here an id that is not also the target kills nothing and returns 0.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null) return 0;
            var matches = TweenManager.Active.Where(t => t.active && Equals(t.target, targetOrId)).ToArray();
            foreach (var tween in matches) tween.Kill(complete);
            return matches.Length;
        }

        public static int KillAll(bool complete = false)
        {
            var all = TweenManager.Active.ToArray();
            foreach (var tween in all) tween.Kill(complete);
            return all.Length;
        }

        /// <summary>
        /// Also matches by target only: in this stub, an id alone reports false, unlike in DOTween.
        /// </summary>
        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            return targetOrId != null && TweenManager.Active.Any(t =>
                t.active && Equals(t.target, targetOrId) && (!alsoCheckIfIsPlaying || t.isPlaying));
        }

        public static int TotalPlayingTweens()
        {
            return TweenManager.Active.Count(t => t.active && t.isPlaying);
        }

        internal static int Complete(object target, bool withCallbacks)
        {
            var matches = TweenManager.Active.Where(t => t.active && Equals(t.target, target)).ToArray();
            foreach (var tween in matches) tween.Complete(withCallbacks);
            return matches.Length;
        }

        internal static int Play(object target)
        {
            var matches = TweenManager.Active.Where(t => t.active && Equals(t.target, target)).ToArray();
            foreach (var tween in matches) tween.Play();
            return matches.Length;
        }

        internal static int Pause(object target)
        {
            var matches = TweenManager.Active.Where(t => t.active && Equals(t.target, target)).ToArray();
            foreach (var tween in matches) tween.Pause();
            return matches.Length;
        }
    }
}
