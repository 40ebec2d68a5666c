// Stand-in of DOTween's Sequence: tweens and callbacks placed on one timeline and played as one tween.
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        private readonly List<(float time, Tween tween)> _children = new List<(float, Tween)>();
        private readonly List<(float time, TweenCallback callback)> _callbacks = new List<(float, TweenCallback)>();
        private float _lastInsertTime;
        private float _lastPos = -1f;
        private int _lastLoop;
        internal bool skipInnerCallbacks;

        private float _intervalEnd;

        internal Sequence()
        {
            ease = Ease.Linear;
            TweenManager.Add(this);
        }

        internal void AddTween(float time, Tween tween)
        {
            if (tween == null || !tween.active || tween == this) return;
            TweenManager.Remove(tween);
            tween.parent = this;
            tween.isPlaying = false;
            if (tween.loops < 0) tween.loops = 1;
            _children.Add((time, tween));
            _lastInsertTime = time;
            duration = System.Math.Max(duration, time + tween.FullDuration);
        }

        internal void AddCallback(float time, TweenCallback callback)
        {
            if (callback == null) return;
            _callbacks.Add((time, callback));
            Extend(time);
        }

        internal void Extend(float end)
        {
            if (end > _intervalEnd) _intervalEnd = end;
            if (end > duration) duration = end;
        }

        // Called when a child's delay or loops change after it was placed.
        internal void Refresh()
        {
            duration = _intervalEnd;
            foreach (var (time, tween) in _children) duration = System.Math.Max(duration, time + tween.FullDuration);
        }

        internal float LastInsertTime => _lastInsertTime;

        internal override void Render(float pos, int loop)
        {
            if (ease != Ease.Linear || customEase != null) pos = EasedProgress(pos) * duration;
            // Going back, later children return to their start first so that earlier ones win.
            bool forward = loop == _lastLoop ? pos >= _lastPos : loopType == LoopType.Yoyo && loop % 2 == 0;
            if (loop != _lastLoop && loopType == LoopType.Restart) _lastPos = -1f;
            if (forward)
            {
                for (int i = 0; i < _children.Count; i++) SeekChild(_children[i], pos);
            }
            else
            {
                for (int i = _children.Count - 1; i >= 0; i--) SeekChild(_children[i], pos);
            }
            if (!active) return;
            if (!skipInnerCallbacks && pos > _lastPos)
            {
                foreach (var (time, callback) in _callbacks.ToArray())
                {
                    if (time > _lastPos && time <= pos) callback();
                    if (!active) return;
                }
            }
            _lastPos = pos;
            _lastLoop = loop;
        }

        private void SeekChild((float time, Tween tween) child, float pos)
        {
            var tween = child.tween;
            float time = System.Math.Min(pos - child.time, tween.FullDuration);
            if (!tween.active || (tween.isComplete && time >= tween.FullDuration)) return;
            tween.suppressCallbacks = skipInnerCallbacks;
            try
            {
                tween.Seek(time);
            }
            finally
            {
                tween.suppressCallbacks = false;
            }
        }

        internal override void RewindState()
        {
            for (int i = _children.Count - 1; i >= 0; i--) _children[i].tween.RewindState();
            _lastPos = -1f;
            _lastLoop = 0;
            position = 0f;
            elapsed = 0f;
            completedLoops = 0;
            isComplete = false;
        }

        internal override void OnKilled()
        {
            foreach (var (_, tween) in _children) tween.Kill(false);
        }
    }
}
