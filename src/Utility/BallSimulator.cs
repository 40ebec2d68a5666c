/*
 * Simulates one round of a falling-target shooter in fixed time steps. The caller aims with
 * SetTarget and calls Step repeatedly. Each step eases the player toward the aim and spawns due
 * wave rows, fires pooled shots on a timer, moves everything, then resolves hits and elements that
 * pass the bottom threshold. Counters such as Broken, Missed and BossDead feed the end checks, and
 * once Finish sets IsOver every later Step returns at once. Y grows downward: elements fall with
 * positive speed while shots move toward negative y.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>擲球／彈球模擬核心（純 C#、固定間隔推進）。</summary>
    public class BallSimulator
    {
        public const double TARGET_WIDTH = 58;
        public const double TARGET_HEIGHT = 44;
        public const double CRATE_WIDTH = 70;
        public const double CRATE_HEIGHT = 46;
        public const double BAR_WIDTH = 76;
        public const double BAR_HEIGHT = 16;
        public const double BOSS_WIDTH = 120;
        public const double BOSS_HEIGHT = 70;
        /// <summary>
        /// Bosses fall at this fraction of the level speed, e.g. Data.Speed 100 gives 45.
        /// </summary>
        public const double BOSS_SPEED_FACTOR = 0.45;
        public const double PLAYER_MARGIN = 24;
        public const double PLAYER_FOLLOW = 14;
        public const double SHOT_SPEED = 600;
        public const double SHOT_SPREAD = 15;
        public const double SHOT_SPREAD_VX = 1.6;
        public const double SHOT_START_OFFSET = 22;
        public const double SHOT_HIT_PADDING = 6;
        public const double SHOT_REMOVE_Y = -20;
        public const double CRATE_RETRY_Y = -30;
        /// <summary>
        /// A retry crate's HP is this fraction of the original MaxHp, rounded half up, and never
        /// below CRATE_RETRY_MIN_HP. For example, MaxHp 10 gives 6, while MaxHp 4 gives 2.4, which
        /// rounds below 3 and so becomes 3.
        /// </summary>
        public const double CRATE_RETRY_HP_FACTOR = 0.6;
        public const int CRATE_RETRY_MIN_HP = 3;
        public const double CRATE_RETRY_LANE_SPEED = 7;

        public readonly int Level;
        public readonly BallLevelData Data;

        /// <summary>
        /// Rows are consumed strictly in list order through _waveIndex, so Step assumes their Time
        /// values do not decrease.
        /// </summary>
        private readonly List<BallWaveRow> _waves;
        private readonly List<BallElement> _elements = new List<BallElement>();
        private readonly List<BallShot> _shots = new List<BallShot>();
        /// <summary>
        /// Removed shots are parked here and reused by Fire, which resets every field it relies on.
        /// </summary>
        private readonly Stack<BallShot> _shotPool = new Stack<BallShot>();
        private readonly BallFirepower _firepower = new BallFirepower();

        private int _waveIndex;
        /// <summary>
        /// Starts at 0, so the very first Step fires a volley.
        /// </summary>
        private double _fireTimer;
        private int _nextId;

        public double Time { get; private set; }
        public double PlayerX { get; private set; } = 195;
        public double TargetX { get; private set; } = 195;

        public int Broken { get; private set; }
        public int Missed { get; private set; }
        public int CrateGot { get; private set; }
        public int CrateMissed { get; private set; }
        public bool BossDead { get; private set; }

        public bool IsOver { get; private set; }
        public bool Cleared { get; private set; }
        public int Stars { get; private set; }
        public BallFailReason FailReason { get; private set; }

        public int Total { get { return Data.Count; } }
        /// <summary>
        /// Broken divided by the level's Count; returns 0 instead of dividing when Total is zero or
        /// negative.
        /// </summary>
        public double Rate { get { return Total <= 0 ? 0 : (double)Broken / Total; } }
        public int Multi { get { return _firepower.Multi; } }
        public int Damage { get { return _firepower.Damage; } }
        public double FireInterval { get { return _firepower.Interval; } }
        public IReadOnlyList<BallElement> Elements { get { return _elements; } }
        public IReadOnlyList<BallShot> Shots { get { return _shots; } }

        /// <summary>摧毀目標。</summary>
        public event Action<BallElement> OnBreak;
        /// <summary>砸中補給箱。</summary>
        public event Action<BallElement, BallPowerUp> OnPowerUp;
        /// <summary>漏掉目標。</summary>
        public event Action<BallElement> OnMiss;
        /// <summary>生成元素。</summary>
        public event Action<BallElement> OnSpawn;

        public BallSimulator(int level)
        {
            Level = level;
            Data = BallLevelTable.Get(level);
            _waves = BallLevelTable.BuildWaves(level);
            // A level with no boss counts the boss as already dead, so the end check cannot fail
            // with BossAlive.
            BossDead = Data.Boss <= 0;
        }

        public void SetTarget(double x)
        {
            // Clamps the aim to the range 24 to 366; the player itself only follows this value
            // gradually in Step.
            TargetX = Math.Max(PLAYER_MARGIN, Math.Min(366, x));
        }

        /// <summary>推進一個固定間隔（秒）。</summary>
        public void Step(double deltaTime)
        {
            if (IsOver) return;
            Time += deltaTime;

            // Closes a fraction min(1, dt*14) of the gap each step: at dt 1/60 that is about 23%,
            // and any dt of 1/14 or more snaps straight to the target.
            PlayerX += (TargetX - PlayerX) * Math.Min(1, deltaTime * PLAYER_FOLLOW);

            // A loop rather than an if, so a long step spawns every row whose time has already
            // passed.
            while (_waveIndex < _waves.Count && Time >= _waves[_waveIndex].Time)
                SpawnRow(_waves[_waveIndex++]);

            _fireTimer -= deltaTime;
            if (_fireTimer <= 0)
            {
                // Reset to the full interval rather than carrying the overshoot, so at most one
                // volley fires per step.
                _fireTimer = _firepower.Interval;
                Fire();
            }

            foreach (BallShot shot in _shots)
            {
                shot.Y -= SHOT_SPEED * deltaTime;
                shot.X += shot.Vx * deltaTime;
            }

            foreach (BallElement el in _elements)
                el.Y += el.Speed * deltaTime;

            // Hits are resolved before the line check, so an element destroyed this step is never
            // also counted as missed.
            ResolveHits();
            // True only when a boss crossed; Finish has already run, so cleanup and the other end
            // checks are skipped.
            if (ResolveLine()) return;

            // Iterates backward so RemoveAt does not skip the shot that shifts into the freed
            // index.
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                BallShot shot = _shots[i];
                if (shot.IsDead || shot.Y <= SHOT_REMOVE_Y)
                {
                    _shots.RemoveAt(i);
                    _shotPool.Push(shot);
                }
            }
            // Runs after ResolveLine, so retry crates it appended are live and stay in the list.
            _elements.RemoveAll(el => el.IsDead);

            // Fails once misses exceed half of Total; the epsilon guards float error. With Total
            // 10, 5 misses are allowed and 6 fail; with Total 9, 5 misses fail.
            if (Missed > Total * 0.5 + 1e-9)
            {
                Finish(false, BallFailReason.TooManyMissed);
                return;
            }

            bool spawningDone = _waveIndex >= _waves.Count;
            // Bars do not count, so leftover bars cannot keep a finished round open.
            if (spawningDone && !HasScoringElement())
            {
                if (!BossDead)
                {
                    Finish(false, BallFailReason.BossAlive);
                    return;
                }
                // Ties pass: exactly half broken clears the round.
                if (Rate >= 0.5)
                {
                    Finish(true, BallFailReason.None);
                    return;
                }
                Finish(false, BallFailReason.RateTooLow);
            }
        }

        private void SpawnRow(BallWaveRow row)
        {
            foreach (BallWaveItem item in row.Items)
            {
                double w, h;
                GetSize(item.Type, out w, out h);
                // Spawned centered at Y = -h/2, so the bottom edge starts at 0.
                BallElement el = new BallElement
                {
                    Type = item.Type,
                    Kind = item.Kind,
                    X = BallLevelTable.LANES[item.Lane],
                    Y = -h / 2.0,
                    Width = w,
                    Height = h,
                    Hp = item.Hp,
                    MaxHp = item.Hp,
                    Speed = item.Type == BallElementType.Boss ? Data.Speed * BOSS_SPEED_FACTOR : Data.Speed,
                };
                AddElement(el);
            }
        }

        private void AddElement(BallElement el)
        {
            el.Id = _nextId++;
            _elements.Add(el);
            OnSpawn?.Invoke(el);
        }

        private void Fire()
        {
            int n = _firepower.Multi;
            for (int i = 0; i < n; i++)
            {
                // Offsets are symmetric around the player: 3 shots give -15, 0 and 15, and 2 shots
                // give -7.5 and 7.5. The matching Vx values fan outward, with 3 shots giving -24,
                // 0 and 24.
                double off = (i - (n - 1) / 2.0) * SHOT_SPREAD;
                BallShot shot = _shotPool.Count > 0 ? _shotPool.Pop() : new BallShot();
                shot.X = PlayerX + off;
                shot.Y = 474;
                shot.Vx = off * SHOT_SPREAD_VX;
                shot.IsDead = false;
                _shots.Add(shot);
            }
        }

        private void ResolveHits()
        {
            foreach (BallShot shot in _shots)
            {
                if (shot.IsDead) continue;
                BallElement hit = null;
                foreach (BallElement el in _elements)
                {
                    if (el.IsDead) continue;
                    // Box overlap widened by SHOT_HIT_PADDING on each side; for a target this
                    // means |dx| < 35 and |dy| < 28.
                    if (Math.Abs(shot.X - el.X) < el.Width / 2.0 + SHOT_HIT_PADDING
                        && Math.Abs(shot.Y - el.Y) < el.Height / 2.0 + SHOT_HIT_PADDING)
                    {
                        // Among overlapping elements, the one with the largest Y wins, which is
                        // the first one met by a shot rising from below.
                        if (hit == null || el.Y > hit.Y) hit = el;
                    }
                }
                if (hit == null) continue;
                shot.IsDead = true;
                // Bars stop the shot but take no damage.
                if (hit.Type == BallElementType.Bar) continue;

                hit.Hp -= _firepower.Damage;
                // Surplus damage is discarded; Hp may end up negative on the killing hit.
                if (hit.Hp > 0) continue;
                hit.IsDead = true;
                switch (hit.Type)
                {
                    case BallElementType.Target:
                        Broken++;
                        OnBreak?.Invoke(hit);
                        break;
                    case BallElementType.Crate:
                        CrateGot++;
                        BallPowerUp up = _firepower.Apply(hit.Kind);
                        OnPowerUp?.Invoke(hit, up);
                        break;
                    case BallElementType.Boss:
                        BossDead = true;
                        OnBreak?.Invoke(hit);
                        break;
                }
            }
        }

        private bool ResolveLine()
        {
            for (int i = 0; i < _elements.Count; i++)
            {
                BallElement el = _elements[i];
                // Only elements whose top edge has reached y 514 count as crossed, so they are
                // already fully past that y.
                if (el.IsDead || el.Y - el.Height / 2.0 < 514) continue;
                el.IsDead = true;
                switch (el.Type)
                {
                    case BallElementType.Target:
                        Missed++;
                        OnMiss?.Invoke(el);
                        break;
                    case BallElementType.Crate:
                        // A retry crate that crosses only adds to CrateMissed. The first crossing
                        // of an original crate raises OnMiss but leaves Missed unchanged.
                        if (el.IsRetry)
                        {
                            CrateMissed++;
                        }
                        else
                        {
                            OnMiss?.Invoke(el);
                            int retryHp = Math.Max(CRATE_RETRY_MIN_HP,
                                BallLevelTable.RoundHalfUp(el.MaxHp * CRATE_RETRY_HP_FACTOR));
                            // The lane is picked by time: Time*7 modulo the lane count, floored.
                            // For example, with 5 lanes at Time 2.0 this gives 14 mod 5, which is
                            // lane 4.
                            int lane = (int)Math.Floor(Time * CRATE_RETRY_LANE_SPEED % BallLevelTable.LANES.Length);
                            // The crate is appended while this index loop is still running. It is
                            // visited later in the same pass, but at Y -30 it cannot qualify.
                            AddElement(new BallElement
                            {
                                Type = BallElementType.Crate,
                                Kind = el.Kind,
                                X = BallLevelTable.LANES[lane],
                                Y = CRATE_RETRY_Y,
                                Width = el.Width,
                                Height = el.Height,
                                Hp = retryHp,
                                MaxHp = retryHp,
                                Speed = el.Speed,
                                IsRetry = true,
                            });
                        }
                        break;
                    case BallElementType.Boss:
                        // Ends at once; any elements after the boss are left unprocessed this
                        // step.
                        Finish(false, BallFailReason.BossCrossed);
                        return true;
                }
            }
            return false;
        }

        private bool HasScoringElement()
        {
            foreach (BallElement el in _elements)
            {
                // Any non-bar element, even one already marked dead, counts; Step removes dead
                // elements before it calls this.
                if (el.Type != BallElementType.Bar) return true;
            }
            return false;
        }

        private void Finish(bool cleared, BallFailReason reason)
        {
            IsOver = true;
            Cleared = cleared;
            FailReason = reason;
            // Stars are only computed for a clear; every failure scores 0.
            Stars = cleared ? BallLevelTable.Stars(Rate) : 0;
        }

        /// <summary>
        /// Any type not listed, including Target, gets the target size.
        /// </summary>
        private static void GetSize(BallElementType type, out double width, out double height)
        {
            switch (type)
            {
                case BallElementType.Crate:
                    width = CRATE_WIDTH;
                    height = CRATE_HEIGHT;
                    break;
                case BallElementType.Bar:
                    width = BAR_WIDTH;
                    height = BAR_HEIGHT;
                    break;
                case BallElementType.Boss:
                    width = BOSS_WIDTH;
                    height = BOSS_HEIGHT;
                    break;
                default:
                    width = TARGET_WIDTH;
                    height = TARGET_HEIGHT;
                    break;
            }
        }
    }
}
