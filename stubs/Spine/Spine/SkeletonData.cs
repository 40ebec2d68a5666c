// Stand-in of Spine's SkeletonData: the bones, slots, skins and animations of one skeleton.
namespace Spine
{
    public class SkeletonData
    {
        public string Name { get; set; }
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<SlotData> Slots { get; } = new ExposedList<SlotData>();
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public Skin DefaultSkin { get; set; }
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public Animation FindAnimation(string animationName)
        {
            // Spine throws on a null name; this returns an unnamed animation or null.
            foreach (var animation in Animations)
            {
                if (animation.Name == animationName) return animation;
            }
            return null;
        }

        public Skin FindSkin(string skinName)
        {
            foreach (var skin in Skins)
            {
                if (skin.Name == skinName) return skin;
            }
            return null;
        }
    }
}
