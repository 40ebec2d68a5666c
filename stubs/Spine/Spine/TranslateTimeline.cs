// Stand-in of Spine's TranslateTimeline: a bone's offset from its setup position, keyed over time.
namespace Spine
{
    public class TranslateTimeline : Timeline
    {
        public TranslateTimeline(int frameCount, int boneIndex)
        {
            Frames = new float[frameCount * 3];
            BoneIndex = boneIndex;
        }

        public int BoneIndex { get; }

        // Keys as [time, x, y] triples.
        public float[] Frames { get; }

        public override void Apply(Skeleton skeleton, float lastTime, float time, ExposedList<Event> events, float alpha,
            MixBlend blend, MixDirection direction)
        {
            // Before the first key, Spine resets the bone under MixBlend.Setup; this does not, and
            // between keys it always interpolates linearly.
            if (Frames.Length < 3 || time < Frames[0]) return;
            int i = 0;
            while (i + 3 < Frames.Length && Frames[i + 3] <= time) i += 3;
            float x = Frames[i + 1], y = Frames[i + 2];
            if (i + 3 < Frames.Length)
            {
                float t = (time - Frames[i]) / (Frames[i + 3] - Frames[i]);
                x += (Frames[i + 4] - x) * t;
                y += (Frames[i + 5] - y) * t;
            }
            var bone = skeleton.Bones.Items[BoneIndex];
            bone.X = bone.Data.X + x * alpha;
            bone.Y = bone.Data.Y + y * alpha;
        }
    }
}
