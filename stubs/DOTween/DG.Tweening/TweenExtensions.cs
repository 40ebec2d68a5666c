// Stand-in of DOTween's TweenExtensions: controlling a tween (safe to call on a null or killed tween).
using System.Threading.Tasks;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.parent != null) return;
            t.Kill(complete);
        }

        public static void Complete(this Tween t)
        {
            Complete(t, false);
        }

        public static void Complete(this Tween t, bool withCallbacks)
        {
            if (t == null || t.parent != null) return;
            t.Complete(withCallbacks);
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.parent == null) t.Play();
            return t;
        }

        public static T Pause<T>(this T t) where T : Tween
        {
            if (t != null && t.parent == null) t.Pause();
            return t;
        }

        /// <summary>
        /// includeDelay is ignored here: the elapsed time always goes back to 0, so the delay
        /// always plays again, while DOTween skips the delay when includeDelay is false.
        /// </summary>
        public static void Restart(this Tween t, bool includeDelay = true)
        {
            if (t == null || t.parent != null) return;
            t.Restart();
        }

        public static void Goto(this Tween t, float to, bool andPlay = false)
        {
            if (t == null || t.parent != null) return;
            t.Goto(to, andPlay);
        }

        public static float Duration(this Tween t, bool includeLoops = true)
        {
            if (t == null) return 0f;
            if (!includeLoops) return t.duration;
            return t.loops < 0 ? float.PositiveInfinity : t.duration * t.loops;
        }

        public static bool IsActive(this Tween t)
        {
            return t != null && t.active;
        }

        public static bool IsPlaying(this Tween t)
        {
            return t != null && t.active && (t.parent != null ? t.parent.isPlaying : t.isPlaying);
        }

        public static Task AsyncWaitForCompletion(this Tween t)
        {
            if (t == null || !t.active || t.isComplete) return Task.CompletedTask;
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            t.Finished += () => source.TrySetResult(true);
            return source.Task;
        }
    }
}
