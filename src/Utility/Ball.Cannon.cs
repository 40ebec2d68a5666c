/*
 * Mutable records for one spawned field element and one fired shot, each with its own position and
 * dead flag.
 */
using System;

namespace Utility
{
    public class BallElement
    {
        public int Id;
        public BallElementType Type;
        public BallCrateKind Kind;
        public double X, Y, Width, Height;
        public int Hp, MaxHp;
        public double Speed;
        public bool IsRetry, IsDead;
    }

    public class BallShot
    {
        public double X, Y, Vx;
        public bool IsDead;
    }
}
