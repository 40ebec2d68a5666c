// Stand-in of Spine's Event: one firing of an event keyed in an animation.
namespace Spine
{
    public class Event
    {
        public Event(float time, EventData data)
        {
            Time = time;
            Data = data;
        }

        public EventData Data { get; }
        public float Time { get; }
    }
}
