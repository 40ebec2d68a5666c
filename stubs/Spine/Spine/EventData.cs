// Stand-in of Spine's EventData: the name of an event keyed in animations.
namespace Spine
{
    public class EventData
    {
        public EventData(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
