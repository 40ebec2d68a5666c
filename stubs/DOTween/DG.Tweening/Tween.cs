// Stand-in of DOTween's Tween: settings, play state, loops and callbacks shared by tweeners and sequences.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public float timeScale = 1f;

        // Time within the current loop, delay excluded.
        public float position { get; internal set; }
        public TweenCallback onComplete;
        public TweenCallback onKill;
        public TweenCallback onPlay;
        public TweenCallback onPause;
        public TweenCallback onRewind;
        public TweenCallback onStart;
        public TweenCallback onStepComplete;
        public TweenCallback onUpdate;

        internal object target;
        internal float duration;
        internal float delay;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal EaseFunction customEase;
        internal float overshoot = EaseCurves.DefaultOvershoot;
        internal bool isIndependentUpdate;
        internal bool autoKill = true;
        internal GameObject linkTarget;
        internal LinkBehaviour linkBehaviour;
        internal bool linkWasActive = true;
        internal Sequence parent;

        internal bool active = true;
        internal bool isPlaying = true;
        internal bool isComplete;
        private bool completing;
        internal bool started;
        internal float elapsed;
        internal int completedLoops;
        internal bool suppressCallbacks;

        // Raised once when the tween completes or is killed (AsyncWaitForCompletion).
        internal event Action Finished;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : delay + duration * loops;

        internal float EasedProgress(float pos)
        {
            if (duration <= 0f) return 1f;
            if (customEase != null) return customEase(pos, duration, overshoot, 0f);
            return EaseCurves.Evaluate(ease, pos, duration, overshoot);
        }

        // Captures start values when the tween first starts.
        internal virtual void Startup()
        {
        }

        // Sets the target to the given position within one loop.
        internal abstract void Render(float pos, int loop);

        // Puts the target back to the tween's start and forgets the progress.
        internal virtual void RewindState()
        {
            if (started) Render(0f, 0);
            position = 0f;
            elapsed = 0f;
            completedLoops = 0;
            isComplete = false;
        }

        // Moves the tween to the given time since its start (delay included) and raises its callbacks.
        internal void Seek(float e)
        {
            float previous = elapsed;
            elapsed = e;
            if (e < delay)
            {
                // A nested tween that the sequence has moved back before its start returns to its start.
                if (started && previous >= delay) Render(0f, 0);
                completedLoops = 0;
                isComplete = false;
                return;
            }
            if (!started)
            {
                started = true;
                Startup();
                Fire(onStart);
                Fire(onPlay);
                if (!active) return;
            }
            float local = e - delay;
            bool done = loops >= 0 && local >= duration * loops;
            int loop;
            float pos;
            if (done)
            {
                // The end of the last loop.
                loop = loops - 1;
                pos = EndOfLoop(loop);
            }
            else if (duration <= 0f)
            {
                loop = 0;
                pos = duration;
            }
            else
            {
                loop = (int)(local / duration);
                pos = local - loop * duration;
                if (loopType == LoopType.Yoyo && loop % 2 == 1) pos = duration - pos;
            }
            if (!done && loop > completedLoops)
            {
                // Finish the loop that just ended before starting the next one.
                Render(EndOfLoop(loop - 1), loop - 1);
                if (!active) return;
                completedLoops = loop;
                Fire(onStepComplete);
                if (!active) return;
            }
            position = pos;
            Render(pos, loop);
            if (!active) return;
            if (done && completedLoops < loops)
            {
                completedLoops = loops;
                Fire(onStepComplete);
            }
            else if (!done && loop < completedLoops)
            {
                completedLoops = loop;
            }
            Fire(onUpdate);
            if (!active) return;
            if (done && !isComplete)
            {
                isComplete = true;
                if (parent == null) isPlaying = false;
                Fire(onComplete);
                if (parent == null)
                {
                    RaiseFinished();
                    if (autoKill && active) Kill(false);
                }
            }
            else if (!done)
            {
                isComplete = false;
            }
        }

        private float EndOfLoop(int loop)
        {
            return loopType == LoopType.Yoyo && loop % 2 == 1 ? 0f : duration;
        }

        internal void Fire(TweenCallback callback)
        {
            if (callback == null || suppressCallbacks) return;
            callback();
        }

        internal void RaiseFinished()
        {
            var finished = Finished;
            Finished = null;
            finished?.Invoke();
        }

        internal void Kill(bool complete)
        {
            if (!active) return;
            if (complete) Complete(true);
            if (!active) return;
            active = false;
            isPlaying = false;
            TweenManager.Remove(this);
            OnKilled();
            onKill?.Invoke();
            RaiseFinished();
        }

        internal virtual void OnKilled()
        {
        }

        // Goes to the end; a sequence skips its inner callbacks unless asked for them.
        internal void Complete(bool withCallbacks)
        {
            // A callback fired by the seek below may complete the tween again (UniTask kills an
            // awaited tween with Kill(true) from its onUpdate): the outer call finishes the job.
            if (!active || isComplete || loops < 0 || completing) return;
            completing = true;
            var sequence = this as Sequence;
            if (sequence != null) sequence.skipInnerCallbacks = !withCallbacks;
            try
            {
                Seek(FullDuration);
            }
            finally
            {
                completing = false;
                if (sequence != null) sequence.skipInnerCallbacks = false;
            }
        }

        internal void Play()
        {
            if (!active || isPlaying || isComplete) return;
            isPlaying = true;
            if (started) Fire(onPlay);
        }

        internal void Pause()
        {
            if (!active || !isPlaying) return;
            isPlaying = false;
            Fire(onPause);
        }

        internal void Restart()
        {
            if (!active) return;
            RewindState();
            isPlaying = true;
        }

        internal void Goto(float to, bool andPlay)
        {
            if (!active) return;
            Seek(delay + Math.Max(0f, to));
            if (active) isPlaying = andPlay && !isComplete;
        }
    }
}
