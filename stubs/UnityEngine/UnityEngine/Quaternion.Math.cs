// Stand-in of Unity's Quaternion (part): spherical interpolation.
using System;

namespace UnityEngine
{
    public partial struct Quaternion
    {
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        // Takes the shorter way round; t outside 0..1 extrapolates.
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = Dot(a, b);
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float wa, wb;
            if (dot > 0.9995f)
            {
                // Nearly the same rotation: a normalized straight blend.
                wa = 1f - t;
                wb = t;
            }
            else
            {
                double theta = Math.Acos(dot);
                double sinTheta = Math.Sin(theta);
                wa = (float)(Math.Sin((1.0 - t) * theta) / sinTheta);
                wb = (float)(Math.Sin(t * theta) / sinTheta);
            }
            var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float mag = (float)Math.Sqrt(Dot(q, q));
            return mag < float.Epsilon ? identity : new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag);
        }
    }
}
