// Stand-in of Spine's Timeline: keyed values of an animation, applied to a skeleton at a time.
namespace Spine
{
    public abstract class Timeline
    {
        public abstract void Apply(Skeleton skeleton, float lastTime, float time, ExposedList<Event> events, float alpha,
            MixBlend blend, MixDirection direction);
    }
}
