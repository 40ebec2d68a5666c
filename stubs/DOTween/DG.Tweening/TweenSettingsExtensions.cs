// Stand-in of DOTween's TweenSettingsExtensions: chained settings, callbacks and sequence building.
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null)
            {
                t.ease = ease;
                t.customEase = null;
            }
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween
        {
            if (t != null)
            {
                t.SetEase(ease);
                t.overshoot = overshoot;
            }
            return t;
        }

        public static T SetEase<T>(this T t, EaseFunction customEase) where T : Tween
        {
            if (t != null) t.customEase = customEase;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            // DOTween ignores this for a tween already placed in a sequence. Here a nested tween
            // that has not started still takes the new loops, and its sequence recomputes its
            // duration.
            if (t != null && !t.started)
            {
                t.loops = loops == 0 ? 1 : loops;
                t.loopType = loopType;
                t.parent?.Refresh();
            }
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t != null && !t.started)
            {
                t.delay = delay;
                t.parent?.Refresh();
            }
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        /// <summary>
        /// updateType is ignored here, while DOTween uses it to run the tween in Update,
        /// LateUpdate, FixedUpdate or manual updates.
        /// </summary>
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween
        {
            if (t != null) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween
        {
            if (t != null) t.autoKill = autoKillOnCompletion;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null) t.target = target;
            return t;
        }

        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        {
            if (t != null && gameObject != null)
            {
                t.linkTarget = gameObject;
                t.linkBehaviour = behaviour;
                t.linkWasActive = gameObject.activeInHierarchy;
            }
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onKill = action;
            return t;
        }

        public static T OnPlay<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onPlay = action;
            return t;
        }

        public static T OnPause<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onPause = action;
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onStart = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onUpdate = action;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            s?.AddTween(s.duration, t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            // Here only added tweens move the join point, while in DOTween an appended interval or
            // callback moves it too.
            s?.AddTween(s.LastInsertTime, t);
            return s;
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            s?.AddTween(atPosition, t);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            s?.Extend(s.duration + interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            s?.AddCallback(s.duration, callback);
            return s;
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            s?.AddCallback(atPosition, callback);
            return s;
        }
    }
}
