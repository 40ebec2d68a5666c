// Stand-in of Spine's SlotData: a slot's name, bone and setup alpha.
namespace Spine
{
    public class SlotData
    {
        public SlotData(int index, string name, BoneData boneData)
        {
            Index = index;
            Name = name;
            BoneData = boneData;
        }

        public int Index { get; }
        public string Name { get; }
        public BoneData BoneData { get; }
        public float A { get; set; } = 1f;
    }
}
