// Stand-in of Spine's Slot: the attachment and alpha shown on a bone.
namespace Spine
{
    public class Slot
    {
        public Slot(SlotData data, Bone bone)
        {
            Data = data;
            Bone = bone;
            SetToSetupPose();
        }

        public SlotData Data { get; }
        public Bone Bone { get; }
        public Attachment Attachment { get; set; }
        public float A { get; set; }

        public void SetToSetupPose()
        {
            A = Data.A;
            Attachment = null;
        }
    }
}
