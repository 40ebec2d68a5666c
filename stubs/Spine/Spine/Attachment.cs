// Stand-in of Spine's Attachment: something a slot shows.
namespace Spine
{
    public abstract class Attachment
    {
        protected Attachment(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
