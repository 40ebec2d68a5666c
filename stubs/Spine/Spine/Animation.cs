// Stand-in of Spine's Animation: a named set of timelines with a duration.
namespace Spine
{
    public class Animation
    {
        public Animation(string name, ExposedList<Timeline> timelines, float duration)
        {
            Name = name;
            Timelines = timelines;
            Duration = duration;
        }

        public string Name { get; }
        public ExposedList<Timeline> Timelines { get; }
        public float Duration { get; set; }

        public void Apply(Skeleton skeleton, float lastTime, float time, bool loop, ExposedList<Event> events, float alpha,
            MixBlend blend, MixDirection direction)
        {
            if (loop && Duration > 0f)
            {
                time %= Duration;
                if (lastTime > 0f) lastTime %= Duration;
            }
            foreach (var timeline in Timelines) timeline.Apply(skeleton, lastTime, time, events, alpha, blend, direction);
        }
    }
}
