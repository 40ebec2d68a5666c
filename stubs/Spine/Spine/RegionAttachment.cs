// Stand-in of Spine's RegionAttachment: a quad placed on a bone.
namespace Spine
{
    public class RegionAttachment : Attachment
    {
        public RegionAttachment(string name) : base(name)
        {
        }

        // The quad's corners in bone space, as x,y pairs.
        public float[] Offset { get; } = new float[8];
        public float A { get; set; } = 1f;

        public void ComputeWorldVertices(Bone bone, float[] worldVertices, int offset, int stride = 2)
        {
            for (int i = 0; i < 4; i++)
            {
                bone.LocalToWorld(Offset[i * 2], Offset[i * 2 + 1], out float x, out float y);
                worldVertices[offset + i * stride] = x;
                worldVertices[offset + i * stride + 1] = y;
            }
        }
    }
}
