// Stand-in of Spine's AnimationState: tracks of entries advanced by Update, raising Start/Complete/End as time passes.
using System.Collections.Generic;

namespace Spine
{
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Spine.Event e);

        public event TrackEntryDelegate Start;
        public event TrackEntryDelegate End;
        public event TrackEntryDelegate Complete;
        /// <summary>
        /// Never raised here, since Apply passes no event list to the animations; Spine raises it
        /// for each key of an animation's event timeline that time passes.
        /// </summary>
        public event TrackEntryEventDelegate Event;

        private static readonly Animation EmptyAnimation = new Animation("<empty>", new ExposedList<Timeline>(), 0f);

        private enum Notice
        {
            Start,
            End,
            Complete
        }

        private readonly SkeletonData _data;
        private readonly List<TrackEntry> _tracks = new List<TrackEntry>();
        private readonly List<(TrackEntry entry, Notice notice)> _notices = new List<(TrackEntry, Notice)>();
        private bool _draining;

        public AnimationState(SkeletonData data)
        {
            _data = data;
        }

        public float TimeScale { get; set; } = 1f;

        public TrackEntry GetCurrent(int trackIndex)
        {
            return trackIndex < _tracks.Count ? _tracks[trackIndex] : null;
        }

        // An animation the skeleton data lacks plays as an empty one, which completes after one frame.
        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            return SetAnimation(trackIndex, FindOrEmpty(animationName), loop);
        }

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            var entry = new TrackEntry(trackIndex, animation, loop);
            SetCurrent(trackIndex, entry);
            Drain();
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            return AddAnimation(trackIndex, FindOrEmpty(animationName), loop, delay);
        }

        // Queues after the track's last entry: after delay seconds of it, or (delay <= 0) at its end plus delay.
        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            var last = GetCurrent(trackIndex);
            while (last?.Next != null) last = last.Next;
            var entry = new TrackEntry(trackIndex, animation, loop);
            if (last == null)
            {
                entry.Delay = delay > 0f ? delay : 0f;
                SetCurrent(trackIndex, entry);
                Drain();
                return entry;
            }
            last.Next = entry;
            entry.StartAt = delay > 0f ? delay : System.Math.Max(0f, last.AnimationEnd + delay);
            return entry;
        }

        public TrackEntry SetEmptyAnimation(int trackIndex, float mixDuration)
        {
            var entry = SetAnimation(trackIndex, EmptyAnimation, false);
            entry.MixDuration = mixDuration;
            return entry;
        }

        public void ClearTrack(int trackIndex)
        {
            if (trackIndex >= _tracks.Count) return;
            EndAll(_tracks[trackIndex]);
            _tracks[trackIndex] = null;
            Drain();
        }

        public void ClearTracks()
        {
            for (int i = 0; i < _tracks.Count; i++)
            {
                EndAll(_tracks[i]);
                _tracks[i] = null;
            }
            Drain();
        }

        public void ClearListenerNotifications()
        {
            _notices.Clear();
        }

        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < _tracks.Count; i++)
            {
                var entry = _tracks[i];
                if (entry == null) continue;
                float d = delta * entry.TimeScale;
                if (entry.Delay > 0f)
                {
                    entry.Delay -= d;
                    if (entry.Delay > 0f) continue;
                    d = -entry.Delay;
                    entry.Delay = 0f;
                }
                entry.LastTime = entry.TrackTime;
                entry.TrackTime += d;
                if (IsCompleteNow(entry)) _notices.Add((entry, Notice.Complete));
                var next = entry.Next;
                if (next != null && entry.TrackTime >= next.StartAt && entry.TrackTime > 0f)
                {
                    entry.Next = null;
                    _notices.Add((entry, Notice.End));
                    _tracks[i] = next;
                    _notices.Add((next, Notice.Start));
                }
            }
            Drain();
        }

        public bool Apply(Skeleton skeleton)
        {
            bool applied = false;
            foreach (var entry in _tracks)
            {
                if (entry == null || entry.Delay > 0f) continue;
                // Every entry is applied at full weight from the setup pose, so the previous entry
                // is replaced at once and MixDuration (set by SetEmptyAnimation) has no effect;
                // Spine crossfades from the previous entry over the mix duration.
                entry.Animation.Apply(skeleton, entry.LastTime, entry.TrackTime, entry.Loop, null, 1f, MixBlend.Setup, MixDirection.In);
                applied = true;
            }
            return applied;
        }

        private Animation FindOrEmpty(string animationName)
        {
            // Spine's SetAnimation and AddAnimation throw an ArgumentException for a name the
            // skeleton data lacks; here the name gets a new empty animation, which with a duration
            // of 0 completes on the first Update that advances it.
            return _data?.FindAnimation(animationName) ?? new Animation(animationName, new ExposedList<Timeline>(), 0f);
        }

        // A pass of time completes an entry when it reaches the end (once) or, looping, crosses a loop's end.
        private static bool IsCompleteNow(TrackEntry entry)
        {
            float duration = entry.AnimationEnd;
            if (entry.TrackTime <= 0f) return false;
            if (!entry.Loop || duration <= 0f)
            {
                if (entry.CompleteFired || entry.TrackTime < duration) return false;
                entry.CompleteFired = true;
                return true;
            }
            return (int)(entry.TrackTime / duration) > (int)(entry.LastTime / duration);
        }

        private void SetCurrent(int trackIndex, TrackEntry entry)
        {
            while (_tracks.Count <= trackIndex) _tracks.Add(null);
            EndAll(_tracks[trackIndex]);
            _tracks[trackIndex] = entry;
            _notices.Add((entry, Notice.Start));
        }

        private void EndAll(TrackEntry entry)
        {
            for (; entry != null; entry = entry.Next) _notices.Add((entry, Notice.End));
        }

        // Raises the queued notices; handlers may change the tracks, and what they queue is raised too.
        private void Drain()
        {
            if (_draining) return;
            _draining = true;
            try
            {
                for (int i = 0; i < _notices.Count; i++)
                {
                    var (entry, notice) = _notices[i];
                    switch (notice)
                    {
                        case Notice.Start:
                            entry.OnStart();
                            Start?.Invoke(entry);
                            break;
                        case Notice.End:
                            entry.OnEnd();
                            End?.Invoke(entry);
                            break;
                        case Notice.Complete:
                            entry.OnComplete();
                            Complete?.Invoke(entry);
                            break;
                    }
                }
            }
            finally
            {
                _notices.Clear();
                _draining = false;
            }
        }
    }
}
