// Stand-in of Spine's Bone: local pose values and the 2D world transform computed from them.
using System;

namespace Spine
{
    public class Bone
    {
        public Bone(BoneData data, Skeleton skeleton, Bone parent)
        {
            Data = data;
            Skeleton = skeleton;
            Parent = parent;
            SetToSetupPose();
        }

        public BoneData Data { get; }
        public Skeleton Skeleton { get; }
        public Bone Parent { get; }
        public bool Active { get; set; } = true;
        public float X { get; set; }
        public float Y { get; set; }
        public float Rotation { get; set; }
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }

        // World transform: [A B; C D] and the world position.
        public float A { get; private set; } = 1f;
        public float B { get; private set; }
        public float C { get; private set; }
        public float D { get; private set; } = 1f;
        public float WorldX { get; private set; }
        public float WorldY { get; private set; }
        public float WorldScaleX => MathF.Sqrt(A * A + C * C);

        public void SetToSetupPose()
        {
            X = Data.X;
            Y = Data.Y;
            Rotation = Data.Rotation;
            ScaleX = Data.ScaleX;
            ScaleY = Data.ScaleY;
        }

        // Parents must be updated before their children.
        public void UpdateWorldTransform()
        {
            // Unlike Spine's Bone, this ignores shear, how the data says to inherit the parent's
            // rotation and scale, and the skeleton's own position and scale, so a root bone's
            // world position is simply X, Y.
            float radians = Rotation * MathF.PI / 180f;
            float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
            float la = cos * ScaleX, lb = -sin * ScaleY, lc = sin * ScaleX, ld = cos * ScaleY;
            if (Parent == null)
            {
                A = la;
                B = lb;
                C = lc;
                D = ld;
                WorldX = X;
                WorldY = Y;
                return;
            }
            A = Parent.A * la + Parent.B * lc;
            B = Parent.A * lb + Parent.B * ld;
            C = Parent.C * la + Parent.D * lc;
            D = Parent.C * lb + Parent.D * ld;
            WorldX = Parent.A * X + Parent.B * Y + Parent.WorldX;
            WorldY = Parent.C * X + Parent.D * Y + Parent.WorldY;
        }

        public void LocalToWorld(float localX, float localY, out float worldX, out float worldY)
        {
            worldX = A * localX + B * localY + WorldX;
            worldY = C * localX + D * localY + WorldY;
        }
    }
}
