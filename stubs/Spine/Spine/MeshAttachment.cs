// Stand-in of Spine's MeshAttachment: vertices bound to the slot's bone (no weights).
namespace Spine
{
    public class MeshAttachment : Attachment
    {
        public MeshAttachment(string name) : base(name)
        {
        }

        // Vertices in bone space, as x,y pairs.
        public float[] Vertices { get; set; } = new float[0];
        public int WorldVerticesLength => Vertices.Length;
        public float A { get; set; } = 1f;

        public void ComputeWorldVertices(Slot slot, int start, int count, float[] worldVertices, int offset, int stride = 2)
        {
            for (int v = start, w = offset; v < start + count; v += 2, w += stride)
            {
                slot.Bone.LocalToWorld(Vertices[v], Vertices[v + 1], out float x, out float y);
                worldVertices[w] = x;
                worldVertices[w + 1] = y;
            }
        }
    }
}
