// Stand-in of Spine's Skin: a named set of attachments (the blank data holds none).
namespace Spine
{
    public class Skin
    {
        public Skin(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
