// Stand-in of Spine's TrackEntry: one animation playing (or queued) on a track, with its events.
namespace Spine
{
    public class TrackEntry
    {
        public event AnimationState.TrackEntryDelegate Start;
        public event AnimationState.TrackEntryDelegate End;
        public event AnimationState.TrackEntryDelegate Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        internal TrackEntry(int trackIndex, Animation animation, bool loop)
        {
            TrackIndex = trackIndex;
            Animation = animation;
            Loop = loop;
        }

        public int TrackIndex { get; }
        public Animation Animation { get; }
        public bool Loop { get; set; }
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float MixDuration { get; set; }
        /// <summary>
        /// Fixed to the animation's duration; in Spine AnimationEnd is settable and IsComplete also
        /// subtracts AnimationStart.
        /// </summary>
        public float AnimationEnd => Animation.Duration;
        public bool IsComplete => TrackTime >= AnimationEnd;
        public TrackEntry Next { get; internal set; }

        internal float LastTime;
        internal bool CompleteFired;
        // Time on the previous entry at which this queued entry takes over.
        internal float StartAt;

        internal void OnStart() => Start?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);

        public override string ToString()
        {
            return Animation == null ? "<none>" : Animation.Name;
        }
    }
}
