/*
 * Holds the data a generated wave row carries, and a firepower model that level building uses to
 * estimate the player's damage as crates upgrade the cannon.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class BallWaveItem
    {
        public BallElementType Type;
        public int Lane;
        public int Hp;
        public BallCrateKind Kind;
        public bool Light;
    }

    public class BallWaveRow
    {
        public double Time;
        public readonly List<BallWaveItem> Items = new List<BallWaveItem>();
    }

    public class BallFirepower
    {
        public const int MAX_MULTI = 3;
        public const int MAX_DAMAGE = 3;
        public const double START_INTERVAL = 0.36;
        public const double MIN_INTERVAL = 0.16;
        public const double INTERVAL_FACTOR = 0.8;

        public int Multi = 1;
        public int Damage = 1;
        public double Interval = START_INTERVAL;

        /// <summary>
        /// Starts at 1*1/0.36, about 2.78 per second, and tops out at 3*3/0.16 = 56.25.
        /// </summary>
        public double Dps { get { return Multi * Damage / Interval; } }

        /// <summary>
        /// A Multi crate adds a shot until there are 3, then adds damage. A Power crate adds
        /// damage. Any crate whose stat is already capped, and every Rate crate, shrinks the
        /// interval by 20% instead, e.g. 0.36 to 0.288, never below 0.16.
        /// </summary>
        public BallPowerUp Apply(BallCrateKind kind)
        {
            if (kind == BallCrateKind.Multi && Multi < MAX_MULTI) { Multi++; return BallPowerUp.Multi; }
            if ((kind == BallCrateKind.Multi || kind == BallCrateKind.Power) && Damage < MAX_DAMAGE) { Damage++; return BallPowerUp.Damage; }
            Interval = Math.Max(MIN_INTERVAL, Interval * INTERVAL_FACTOR);
            return BallPowerUp.Rate;
        }
    }
}
