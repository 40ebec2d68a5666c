/*
 * Fixes the playfield geometry, the star thresholds and fifteen level definitions, and turns a
 * level number into a deterministic list of timed wave rows. BuildWaves seeds a generator from the
 * level number and lays out crates, targets and bars row by row. AssignHp then walks those rows in
 * order, simulating the cannon upgrade each crate grants, so later hit points scale with the
 * firepower the player should have by then. Both passes share one seeded generator, so a level's
 * layout and hit points come out the same on every call.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public static class BallLevelTable
    {
        /// <summary>
        /// Playfield size and y positions share units with the five lane x centers, which are
        /// evenly spaced 76 apart.
        /// </summary>
        public const double WIDTH = 390;
        public const double HEIGHT = 560;
        public const double LINE_Y = 514;
        public const double PLAYER_Y = 496;
        public static readonly double[] LANES = { 43, 119, 195, 271, 347 };
        public const double PASS_RATE = 0.5;
        public const double TWO_STAR_RATE = 0.7;
        public const double THREE_STAR_RATE = 0.85;

        /// <summary>
        /// The seed for a level is 9100 + level*131, so level 1 uses 9231.
        /// </summary>
        private const int SEED_BASE = 9100;
        private const int SEED_STEP = 131;
        private const double FIRST_ROW_TIME = 1.2;
        /// <summary>
        /// A crate's hp is 1.2 seconds of the firepower current at that point, with a floor of 4.
        /// </summary>
        private const double CRATE_HP_SECONDS = 1.2;
        private const int CRATE_MIN_HP = 4;
        /// <summary>
        /// Target hp is scaled by a jitter drawn uniformly from [0.8, 1.2).
        /// </summary>
        private const double HP_JITTER_MIN = 0.8;
        private const double HP_JITTER_RANGE = 0.4;
        private const double LIGHT_HP_FACTOR = 0.4;
        /// <summary>
        /// The boss row comes three gaps after the last row, in the middle lane, with hp worth six
        /// seconds of final DPS times the level's boss factor.
        /// </summary>
        private const double BOSS_GAP_ROWS = 3;
        private const double BOSS_HP_SECONDS = 6;
        private const int BOSS_LANE = 2;

        /// <summary>
        /// The arguments, in order, are: title id, fallback title, target count, seconds between
        /// rows, speed, load at the first and last target, min and max targets per ordinary row,
        /// and whether crate rows add side targets. They continue with the first bar row and bar
        /// spacing (a first bar row of 0 disables bars), the boss hp factor (0 means no boss), then
        /// crate row indexes and kinds.
        /// </summary>
        private static readonly BallLevelData[] _levels = new[]
        {
            Create(40331, "熱身投球", 18, 1.6, 62, 0.6, 0.66, 1, 1, false, 0, 0, 0, Crate(3, BallCrateKind.Multi)),
            Create(40332, "兩路來襲", 20, 1.6, 62, 0.6, 0.68, 1, 2, false, 0, 0, 0, Crate(2, BallCrateKind.Rate), Crate(7, BallCrateKind.Multi)),
            Create(40333, "數字變大", 22, 1.6, 62, 0.62, 0.7, 1, 2, false, 0, 0, 0, Crate(2, BallCrateKind.Multi), Crate(6, BallCrateKind.Power), Crate(10, BallCrateKind.Rate)),
            Create(40334, "選一邊", 22, 1.6, 62, 0.62, 0.7, 1, 2, true, 0, 0, 0, Crate(2, BallCrateKind.Rate), Crate(5, BallCrateKind.Multi), Crate(9, BallCrateKind.Power)),
            Create(40335, "對方隊長", 16, 1.7, 60, 0.62, 0.7, 1, 2, false, 0, 0, 0.9, Crate(1, BallCrateKind.Multi), Crate(4, BallCrateKind.Power), Crate(7, BallCrateKind.Rate)),
            Create(40336, "鐵欄登場", 22, 1.6, 62, 0.64, 0.72, 1, 2, false, 4, 4, 0, Crate(2, BallCrateKind.Multi), Crate(6, BallCrateKind.Power), Crate(10, BallCrateKind.Rate)),
            Create(40337, "快攻隊", 24, 1.5, 66, 0.64, 0.72, 1, 2, false, 0, 0, 0, Crate(2, BallCrateKind.Rate), Crate(5, BallCrateKind.Multi), Crate(9, BallCrateKind.Power)),
            Create(40338, "交叉火網", 24, 1.55, 64, 0.64, 0.72, 1, 2, true, 6, 5, 0, Crate(2, BallCrateKind.Multi), Crate(5, BallCrateKind.Power), Crate(9, BallCrateKind.Rate), Crate(13, BallCrateKind.Multi)),
            Create(40339, "重靶陣", 20, 1.8, 58, 0.68, 0.76, 1, 2, false, 0, 0, 0, Crate(1, BallCrateKind.Power), Crate(4, BallCrateKind.Multi), Crate(7, BallCrateKind.Rate), Crate(10, BallCrateKind.Power)),
            Create(40340, "決賽隊長", 20, 1.6, 62, 0.66, 0.74, 1, 2, false, 5, 5, 1.0, Crate(1, BallCrateKind.Multi), Crate(3, BallCrateKind.Power), Crate(6, BallCrateKind.Rate), Crate(9, BallCrateKind.Multi)),
            Create(40341, "人海戰術", 28, 1.45, 64, 0.66, 0.74, 1, 3, true, 0, 0, 0, Crate(2, BallCrateKind.Multi), Crate(5, BallCrateKind.Rate), Crate(9, BallCrateKind.Power), Crate(14, BallCrateKind.Multi)),
            Create(40342, "鐵壁", 24, 1.55, 62, 0.68, 0.76, 1, 2, false, 3, 4, 0, Crate(2, BallCrateKind.Multi), Crate(5, BallCrateKind.Power), Crate(9, BallCrateKind.Rate), Crate(13, BallCrateKind.Multi)),
            Create(40343, "閃電戰", 26, 1.45, 66, 0.68, 0.76, 1, 2, true, 7, 5, 0, Crate(2, BallCrateKind.Rate), Crate(5, BallCrateKind.Multi), Crate(9, BallCrateKind.Power), Crate(13, BallCrateKind.Multi)),
            Create(40344, "全員進攻", 28, 1.45, 64, 0.68, 0.76, 1, 3, true, 5, 4, 0, Crate(2, BallCrateKind.Multi), Crate(5, BallCrateKind.Power), Crate(8, BallCrateKind.Rate), Crate(12, BallCrateKind.Multi), Crate(16, BallCrateKind.Power)),
            Create(40345, "總決賽", 24, 1.55, 62, 0.7, 0.78, 1, 2, true, 6, 5, 1.05, Crate(1, BallCrateKind.Multi), Crate(3, BallCrateKind.Power), Crate(6, BallCrateKind.Rate), Crate(9, BallCrateKind.Multi), Crate(12, BallCrateKind.Power)),
        };

        public static int Count { get { return _levels.Length; } }

        /// <summary>
        /// Levels are numbered from 1. Anything outside 1..Count yields null, which BuildWaves
        /// turns into an empty list.
        /// </summary>
        public static BallLevelData Get(int level)
        {
            if (level < 1 || level > _levels.Length) return null;
            return _levels[level - 1];
        }

        /// <summary>
        /// The 1e-9 slack lets a rate that floating-point error leaves a hair below a threshold
        /// still earn the star, e.g. 0.85 computed as 0.8499999999.
        /// </summary>
        public static int Stars(double rate)
        {
            if (rate >= THREE_STAR_RATE - 1e-9) return 3;
            if (rate >= TWO_STAR_RATE - 1e-9) return 2;
            return 1;
        }

        /// <summary>
        /// Each call advances a 32-bit linear congruential state, which wraps through uint
        /// arithmetic in the default unchecked context, and scales it into [0, 1). The closure owns
        /// its state, so separate CreateRandom calls give independent sequences.
        /// </summary>
        public static Func<double> CreateRandom(uint seed)
        {
            uint s = seed;
            return () =>
            {
                s = s * 1664525u + 1013904223u;
                return s / 4294967296.0;
            };
        }

        /// <summary>
        /// Rounds halves upward, negatives included: 2.5 gives 3 and -2.5 gives -2, unlike the
        /// banker's rounding that Math.Round uses by default.
        /// </summary>
        public static int RoundHalfUp(double value)
        {
            return (int)Math.Floor(value + 0.5);
        }

        public static List<BallWaveRow> BuildWaves(int level)
        {
            var data = Get(level);
            var rows = new List<BallWaveRow>();
            if (data == null) return rows;
            var random = CreateRandom((uint)(SEED_BASE + level * SEED_STEP));
            var crateAt = new Dictionary<int, BallCrateRow>();
            int lastCrate = -1;
            // A later crate with the same row replaces an earlier one. lastCrate stays -1 when the
            // level has no crates.
            foreach (var crate in data.Crates) { crateAt[crate.Row] = crate; lastCrate = Math.Max(lastCrate, crate.Row); }
            int remaining = data.Count;
            int ramp = 0;
            // Holds the lanes taken in the current row, so targets never overlap and bars only go
            // to free lanes.
            var used = new HashSet<int>();

            // The loop keeps going after targets run out if a crate is still scheduled for this
            // or a later row index, so late crates still get their own row.
            while (remaining > 0 || ramp <= lastCrate)
            {
                // Row n starts at 1.2 + n*Gap seconds, e.g. row 3 with a gap of 1.6 starts at 6.0.
                var row = new BallWaveRow { Time = FIRST_ROW_TIME + ramp * data.Gap };
                used.Clear();
                // A crate row gets no ordinary targets, only the crate and, on choice levels, its
                // side targets.
                var crate = crateAt.TryGetValue(ramp, out var found) ? found : null;
                if (crate != null)
                {
                    int lane = (int)Math.Floor(random() * LANES.Length);
                    used.Add(lane);
                    row.Items.Add(new BallWaveItem { Type = BallElementType.Crate, Lane = lane, Kind = crate.Kind });
                    if (data.Choice && remaining > 0)
                    {
                        // On choice levels, up to two light targets go on the far side: lanes 0-1
                        // pair with 3 and 4, lanes 3-4 with 0 and 1, and the middle lane with both
                        // edges. They use up the target budget, so fewer may appear near the end.
                        foreach (int extra in lane < 2 ? new[] { 3, 4 } : lane > 2 ? new[] { 0, 1 } : new[] { 0, 4 })
                        {
                            if (remaining <= 0) break;
                            used.Add(extra);
                            row.Items.Add(new BallWaveItem { Type = BallElementType.Target, Lane = extra, Light = true });
                            remaining--;
                        }
                    }
                }
                else
                {
                    // Picks between PerMin and PerMax targets, inclusive, capped by what is left.
                    // Once no targets are left this is 0, and the row stays empty; this happens
                    // for rows kept alive by a late crate. The target must not exceed the lane
                    // count, or the retry loop below never ends.
                    int target = Math.Min(remaining, data.PerMin + (int)Math.Floor(random() * (data.PerMax - data.PerMin + 1)));
                    while (row.Items.Count < target)
                    {
                        // A duplicate lane is redrawn, consuming extra random values that the
                        // fixed seed still reproduces.
                        int lane = (int)Math.Floor(random() * LANES.Length);
                        if (used.Add(lane))
                        {
                            row.Items.Add(new BallWaveItem { Type = BallElementType.Target, Lane = lane });
                            remaining--;
                        }
                    }
                }
                // Bars appear on row BarStart and every BarEvery rows after it, e.g. 4 and 4 give
                // rows 4, 8, 12. Each goes in a random lane no other item in that row uses, and
                // none is added if every lane is taken.
                if (data.BarStart > 0 && ramp >= data.BarStart && (ramp - data.BarStart) % data.BarEvery == 0)
                {
                    var free = new List<int>();
                    for (int i = 0; i < LANES.Length; i++)
                    {
                        if (!used.Contains(i)) free.Add(i);
                    }
                    if (free.Count > 0)
                    {
                        row.Items.Add(new BallWaveItem { Type = BallElementType.Bar, Lane = free[(int)Math.Floor(random() * free.Count)] });
                    }
                }
                rows.Add(row);
                ramp++;
            }
            // Hp is assigned after layout with the same generator, so the jitter draws continue
            // the layout's sequence.
            AssignHp(data, rows, random);
            return rows;
        }

        private static void AssignHp(BallLevelData data, List<BallWaveRow> rows, Func<double> random)
        {
            // A fresh firepower model stands in for the player and is upgraded crate by crate in
            // row order.
            var power = new BallFirepower();
            int soldier = 0;
            foreach (var row in rows)
            {
                // Targets in one row share that row's damage budget, so each gets the budget
                // divided by their count.
                int affected = 0;
                foreach (var item in row.Items)
                {
                    if (item.Type == BallElementType.Target) affected++;
                }
                foreach (var item in row.Items)
                {
                    if (item.Type == BallElementType.Crate)
                    {
                        // A crate's hp uses the DPS from before its own upgrade. The starting DPS
                        // of about 2.78 gives 3.33, which rounds to 3 and is raised to the floor
                        // of 4.
                        item.Hp = Math.Max(CRATE_MIN_HP, RoundHalfUp(power.Dps * CRATE_HP_SECONDS));
                        power.Apply(item.Kind);
                        continue;
                    }
                    if (item.Type != BallElementType.Target) continue;
                    // Progress runs from 0 for the first target to 1 for the last, in spawn order,
                    // and linearly moves load from LoadStart to LoadEnd.
                    double progress = data.Count > 1 ? (double)soldier / (data.Count - 1) : 0;
                    soldier++;
                    double load = data.LoadStart + (data.LoadEnd - data.LoadStart) * progress;
                    double jitter = HP_JITTER_MIN + random() * HP_JITTER_RANGE;
                    // Hp is the time between rows times DPS, scaled by load, share and jitter;
                    // light targets get 0.4 of it, and the floor is 1. Level 1's first row: 2.78 *
                    // 1.6 * 0.6 / 1 with jitter 1.0 gives 2.67, which rounds to 3.
                    item.Hp = Math.Max(1, RoundHalfUp(power.Dps * data.Gap * load / affected * jitter * (item.Light ? LIGHT_HP_FACTOR : 1)));
                }
            }
            // Levels with a boss factor of 0 stop here. Otherwise the boss hp uses the DPS left
            // after every crate has been applied.
            if (data.Boss <= 0) return;
            var bossRow = new BallWaveRow { Time = rows[rows.Count - 1].Time + data.Gap * BOSS_GAP_ROWS };
            // Level 5 after its Multi, Power and Rate crates has DPS 2*2/0.288 = 13.89, so its
            // boss gets 13.89 * 6 * 0.9 = 75.
            bossRow.Items.Add(new BallWaveItem { Type = BallElementType.Boss, Lane = BOSS_LANE, Hp = RoundHalfUp(power.Dps * BOSS_HP_SECONDS * data.Boss) });
            rows.Add(bossRow);
        }

        private static BallCrateRow Crate(int row, BallCrateKind kind)
        {
            return new BallCrateRow { Row = row, Kind = kind };
        }

        private static BallLevelData Create(int titleId, string title, int count, double gap, double speed, double loadStart, double loadEnd, int perMin, int perMax, bool choice, int barStart, int barEvery, double boss, params BallCrateRow[] crates)
        {
            return new BallLevelData
            {
                TitleId = titleId, TitleFallback = title, Count = count, Gap = gap, Speed = speed,
                LoadStart = loadStart, LoadEnd = loadEnd, PerMin = perMin, PerMax = perMax, Choice = choice,
                BarStart = barStart, BarEvery = barEvery, Boss = boss, Crates = crates
            };
        }
    }
}
