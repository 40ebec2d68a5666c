/*
 * Runs a seeded, frame-stepped tap-timing game: Step advances the clock, spawns rockets (single,
 * paired or a four-shot salvo), applies gravity and drops rockets that fall too long, while Tap
 * judges the rocket nearest a tap by its vertical speed. Each judgment updates the Perfect and
 * Miss counters, may finish a group and grant a bonus Perfect, and can end the round as cleared
 * once Perfect reaches Level.Need. Every random draw comes from one seeded System.Random in a
 * fixed order, so the same seed and the same Step/Tap sequence reproduce the same game. Views
 * follow along through the spawn, judge and bonus events.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 폭죽 타이밍 시뮬레이터. 단순 타이밍 게임. 순수 C# (유니티 의존 없음).
    /// 판정: perfect(|vy|&lt;win 또는 낙하 직후 유예 중) / good(|vy|&lt;180) / early(그 외) / dropped(0.3초 낙하) / dud(불발 폭죽 터치).
    /// 별점: miss ≤2면 3개, ≤5면 2개, 그 이상 클리어는 1개.
    /// 한 그룹(쌍/동시 발사)의 폭죽이 전부 perfect면 perfect +1.
    /// 랜덤은 시드로 만든 System.Random — 시드로 결정적. 뷰가 이벤트로 이펙트 구동.
    /// </summary>
    public class FireworksSimulator
    {
        /// <summary>
        /// Step ends the round as failed once Time reaches this without a clear.
        /// </summary>
        public const float DURATION = 40f;                      // 경과 40초 도달 시 종료
        /// <summary>
        /// Y grows downward: rockets start below the screen with negative Vy, and gravity slows
        /// them toward the apex and then pulls them back down.
        /// </summary>
        public const float GRAVITY = 520f;
        public const float GOOD_SPEED = 180f;
        /// <summary>
        /// A tap further than this horizontally from every rocket is ignored rather than judged.
        /// </summary>
        public const float TAP_RANGE = 90f;
        /// <summary>
        /// A rocket that has been falling for less than this still counts as Perfect regardless of
        /// speed.
        /// </summary>
        public const float PERFECT_FALL_GRACE = 0.12f;
        /// <summary>
        /// A rocket that has been falling longer than this is removed, and it is judged Dropped
        /// unless it is a dud.
        /// </summary>
        public const float DROP_FALL_TIME = 0.3f;
        /// <summary>
        /// Rate-driven spawns stop after 38.5 s, but a salvo already in progress still finishes.
        /// </summary>
        public const float NO_SPAWN_TAIL = 1.5f;
        public const float FIRST_SPAWN_DELAY = 0.6f;
        public const float SPAWN_MARGIN_X = 40f;
        public const float SPAWN_OFFSET_Y = 10f;
        /// <summary>
        /// Rise height is between 0.45 and 0.75 of Height.
        /// </summary>
        public const float HEIGHT_MIN_RATIO = 0.45f;
        public const float HEIGHT_RANGE_RATIO = 0.3f;
        public const int COLOR_COUNT = 6;
        public const int STAR3_MAX_MISS = 2;
        public const int STAR2_MAX_MISS = 5;

        /// <summary>
        /// For width 400 the center is 200, so the left rocket lands in 40–140 and the right one in
        /// 260–360.
        /// </summary>
        public const float DOUBLE_CENTER_GAP = 60f;             // 한 쌍 폭죽 중앙선 기준 ± 간격
        public const float DOUBLE_INTERVAL_SCALE = 1.6f;        // 쌍 발사 뒤 스폰 간격 보정 배율
        public const int SALVO_COUNT = 4;                       // 동시 발사 개수 고정
        /// <summary>
        /// Salvo x = 50 + shot * (Width - 100) / 3; for width 400 that gives 50, 150, 250, 350.
        /// </summary>
        public const float SALVO_MARGIN_X = 50f;                // 동시 발사 좌우 양 끝 여백
        public const float SALVO_GAP = 0.3f;                    // 동시 발사 폭죽 사이 발사 간격
        public const float SALVO_EXTRA_DELAY = 1.8f;            // 동시 발사 종료 후 다음 스폰 지연

        private readonly System.Random _random;
        private int _nextId;
        private int _nextGroupId;
        private readonly List<FireworksRocket> _rockets = new List<FireworksRocket>();
        private readonly Dictionary<int, RocketGroup> _groups = new Dictionary<int, RocketGroup>();
        /// <summary>
        /// The first rate-driven spawn comes 0.6 s into the round.
        /// </summary>
        private float _spawnTimer = FIRST_SPAWN_DELAY;

        // 동시 발사 시퀀스 (state — 시드 결정성을 위해 시뮬 안에 둠)
        private int _salvoLeft;
        /// <summary>
        /// While _salvoLeft &gt; 0, only this timer runs and _spawnTimer stays frozen.
        /// </summary>
        private float _salvoTimer;
        private float _salvoRise;
        private int _salvoGroupId;
        private int _salvoColor;

        public readonly FireworksLevelData Level;
        public readonly float Width;
        public readonly float Height;
        public float Time { get; private set; }
        public int Perfect { get; private set; }
        /// <summary>
        /// Good judgments count toward neither Perfect nor Miss.
        /// </summary>
        public int Miss { get; private set; }                   // early/dropped/dud 합
        public bool IsOver { get; private set; }
        public bool Cleared { get; private set; }
        public int Stars { get; private set; }
        public IReadOnlyList<FireworksRocket> Rockets => _rockets;

        public float RemainTime => Math.Max(0f, DURATION - Time);

        public event Action<FireworksRocket> OnSpawn;
        public event Action<FireworksRocket, FireworksJudge> OnJudge;
        public event Action<FireworksRocket, bool> OnGroupBonus;   // (rocket, 동시발사 여부)

        public FireworksSimulator(FireworksLevelData level, float width, float height, int seed)
        {
            Level = level;
            Width = width;
            Height = height;
            // All randomness in the game comes from this instance.
            _random = new System.Random(seed);
        }

        // === scoring ===

        public static int CalcStars(int miss)
        {
            // E.g. 2 misses give 3 stars, 5 give 2 and 6 give 1.
            if (miss <= STAR3_MAX_MISS) return 3;
            if (miss <= STAR2_MAX_MISS) return 2;
            return 1;
        }

        public static float CalcSpawnInterval(float time, float rate, float random01)
        {
            // The base interval shrinks by 0.02 s per elapsed second and reaches its 0.55 floor at
            // t = 40. At t = 10 the base is 1.15; with random01 = 0.5 and rate 1 the interval is
            // 1.15 s. A higher rate shortens it.
            var baseInterval = Math.Max(0.55f, 1.35f - time * 0.02f);
            return baseInterval * (0.8f + random01 * 0.4f) / rate;
        }

        // === simulation ===

        public void Step(float deltaTime)
        {
            if (IsOver) return;

            Time += deltaTime;

            // A running salvo pauses normal spawning entirely.
            if (_salvoLeft > 0)
            {
                _salvoTimer -= deltaTime;
                if (_salvoTimer <= 0f) SpawnSalvoNext();
            }
            else
            {
                _spawnTimer -= deltaTime;
                if (_spawnTimer <= 0f && Time < DURATION - NO_SPAWN_TAIL)
                {
                    // The timer is set before spawning so that SpawnDouble can scale it and the
                    // end of a salvo can add to it.
                    _spawnTimer = CalcSpawnInterval(Time, Level.Rate, (float)_random.NextDouble());
                    SpawnByRate();
                }
            }

            // Iterating backward keeps RemoveAt from skipping the next rocket.
            for (int i = _rockets.Count - 1; i >= 0; i--)
            {
                var r = _rockets[i];
                r.Vy += GRAVITY * deltaTime;
                r.Y += r.Vy * deltaTime;
                // Fall accumulates only while the rocket is descending.
                if (r.Vy > 0f) r.Fall += deltaTime;
                if (r.Fall > DROP_FALL_TIME)
                {
                    _rockets.RemoveAt(i);
                    if (!r.IsDud) Judge(r, FireworksJudge.Dropped);
                }
            }

            // The clear check runs first, so reaching Need on the final frame still counts as a
            // clear.
            if (!CheckClear() && Time >= DURATION)
                Finish(false);
        }

        /// <summary>
        /// Returns null when the game is over or no rocket is in range, and such taps cost nothing.
        /// </summary>
        public FireworksJudge? Tap(float x)
        {
            if (IsOver || _rockets.Count == 0) return null;

            FireworksRocket target = null;
            var best = float.MaxValue;
            foreach (var r in _rockets)
            {
                var d = Math.Abs(r.X - x);
                // The strict comparison means a tie goes to the earlier-spawned rocket.
                if (d < best) { best = d; target = r; }
            }
            if (best > TAP_RANGE) return null;

            _rockets.Remove(target);
            FireworksJudge judge = Evaluate(target, Level.Win);
            Judge(target, judge);
            CheckClear();
            return judge;
        }

        public static FireworksJudge Evaluate(FireworksRocket rocket, float win)
        {
            if (rocket.IsDud) return FireworksJudge.Dud;
            float absVy = Math.Abs(rocket.Vy);
            // With win 60: Vy -40 gives Perfect, Vy 100 with Fall 0.05 gives Perfect through the
            // grace period, Vy -150 gives Good, and Vy -250 gives Early.
            if (absVy < win || (rocket.Vy > 0f && rocket.Fall < PERFECT_FALL_GRACE))
                return FireworksJudge.Perfect;
            if (absVy < GOOD_SPEED) return FireworksJudge.Good;
            return FireworksJudge.Early;
        }

        private void SpawnByRate()
        {
            // Random draws happen in a fixed order (salvo, double, then rise, dud, x, color), and
            // the group checks draw only when their rate is positive.
            if (Level.SalvoRate > 0f && _random.NextDouble() < Level.SalvoRate)
            {
                StartSalvo();
                return;
            }

            if (Level.DoubleRate > 0f && _random.NextDouble() < Level.DoubleRate)
            {
                SpawnDouble();
                return;
            }

            var rise = RandomRise();
            // Only single rockets can be duds.
            var isDud = _random.NextDouble() < Level.DudRate;
            var x = SPAWN_MARGIN_X + (float)_random.NextDouble() * (Width - SPAWN_MARGIN_X * 2f);
            AddRocket(x, rise, isDud, _random.Next(COLOR_COUNT), -1);
        }

        private void SpawnDouble()
        {
            var rise = RandomRise();
            var colorIndex = _random.Next(COLOR_COUNT);
            // Single rockets use group id -1 instead of a group.
            var groupId = CreateGroup(isSalvo: false, 2);

            var centerX = Width * 0.5f;
            var leftX = SPAWN_MARGIN_X + (float)_random.NextDouble() *
                        (centerX - DOUBLE_CENTER_GAP - SPAWN_MARGIN_X);
            var rightX = centerX + DOUBLE_CENTER_GAP + (float)_random.NextDouble() *
                         (centerX - DOUBLE_CENTER_GAP - SPAWN_MARGIN_X);
            AddRocket(leftX, rise, false, colorIndex, groupId);
            AddRocket(rightX, rise, false, colorIndex, groupId);

            // This stretches the interval Step just set, so a pair is followed by a gap 1.6 times
            // longer.
            _spawnTimer *= DOUBLE_INTERVAL_SCALE;
        }

        // 동시 발사 — 4개를 SALVO_GAP 간격으로 차례로 발사
        private void StartSalvo()
        {
            _salvoLeft = SALVO_COUNT;
            _salvoRise = RandomRise();
            _salvoColor = _random.Next(COLOR_COUNT);
            _salvoGroupId = CreateGroup(isSalvo: true, SALVO_COUNT);
            // The first shot fires immediately, and Step fires the other three 0.3 s apart.
            SpawnSalvoNext();
        }

        private void SpawnSalvoNext()
        {
            var shot = SALVO_COUNT - _salvoLeft;
            var x = SALVO_MARGIN_X + shot * (Width - (SALVO_MARGIN_X * 2f)) / (SALVO_COUNT - 1f);
            // Each shot shifts the color by one, wrapping around the six colors.
            AddRocket(x, _salvoRise, false, (_salvoColor + shot) % COLOR_COUNT, _salvoGroupId);
            _salvoLeft--;
            _salvoTimer = SALVO_GAP;
            // The resumed normal timer is pushed back by 1.8 s after the last shot.
            if (_salvoLeft == 0) _spawnTimer += SALVO_EXTRA_DELAY;
        }

        private float RandomRise() => Height *
            (HEIGHT_MIN_RATIO + (float)_random.NextDouble() * HEIGHT_RANGE_RATIO);

        private int CreateGroup(bool isSalvo, int count)
        {
            var id = _nextGroupId++;
            _groups[id] = new RocketGroup { IsSalvo = isSalvo, Remain = count };
            return id;
        }

        private void AddRocket(float x, float rise, bool isDud, int colorIndex, int groupId)
        {
            var rocket = new FireworksRocket
            {
                Id = _nextId++,
                X = x,
                Y = Height + SPAWN_OFFSET_Y,
                Vy = -(float)Math.Sqrt(2f * GRAVITY * rise),
                ApexY = Height + SPAWN_OFFSET_Y - rise,
                IsDud = isDud,
                ColorIndex = colorIndex,
                GroupId = groupId,
            };
            _rockets.Add(rocket);
            OnSpawn?.Invoke(rocket);
        }

        private void Judge(FireworksRocket rocket, FireworksJudge judge)
        {
            // Early, Dropped and Dud each add a miss.
            if (judge == FireworksJudge.Perfect) Perfect++;
            else if (judge != FireworksJudge.Good) Miss++;
            OnJudge?.Invoke(rocket, judge);
            JudgeGroup(rocket, judge);
        }

        // 그룹 폭죽 보너스 — 단독 폭죽은 그룹 없이 스킵
        private void JudgeGroup(FireworksRocket rocket, FireworksJudge judge)
        {
            // Rockets with id -1, and any group already resolved, are skipped.
            if (rocket.GroupId < 0 || !_groups.TryGetValue(rocket.GroupId, out var group)) return;

            if (judge != FireworksJudge.Perfect) group.AllPerfect = false;
            group.Remain--;
            // A group resolves only after every member has been judged, whether tapped or dropped.
            if (group.Remain > 0) return;

            _groups.Remove(rocket.GroupId);
            if (!group.AllPerfect) return;

            // The bonus counts toward Level.Need, so it can trigger a clear.
            Perfect++;
            OnGroupBonus?.Invoke(rocket, group.IsSalvo);
        }

        private bool CheckClear()
        {
            // Returns the existing state when the game is already over, or false while there are
            // too few perfects.
            if (IsOver || Perfect < Level.Need) return IsOver;
            Finish(true);
            return true;
        }

        private void Finish(bool cleared)
        {
            IsOver = true;
            Cleared = cleared;
            // A failed round scores 0 stars.
            Stars = cleared ? CalcStars(Miss) : 0;
        }

        private class RocketGroup
        {
            public bool IsSalvo;
            public int Remain;
            /// <summary>
            /// Starts true and becomes false on the first non-Perfect member.
            /// </summary>
            public bool AllPerfect = true;
        }
    }
}
