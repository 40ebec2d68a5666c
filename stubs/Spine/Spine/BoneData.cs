// Stand-in of Spine's BoneData: a bone's setup pose and parent.
namespace Spine
{
    public class BoneData
    {
        public BoneData(int index, string name, BoneData parent)
        {
            // Unlike Spine, this accepts a negative index or a null name.
            Index = index;
            Name = name;
            Parent = parent;
        }

        public int Index { get; }
        public string Name { get; }
        public BoneData Parent { get; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Rotation { get; set; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
    }
}
