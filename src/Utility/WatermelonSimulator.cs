/*
 * Runs the melon game's rules with no Unity dependency. Step advances a 30-second clock, ages the
 * items in nine holes, retracts expired ones and spawns new ones, and Whack turns a tap on one
 * hole into score and combo changes. Spawns, whacks and retreats are raised as events so a view
 * can animate them, and the view can also poll GetHole. Randomness comes from one seeded
 * System.Random, so the same seed and the same sequence of Step and Whack calls replay the same
 * round. When time runs out, Finish fixes the star count and the cleared flag, and later Step and
 * Whack calls do nothing.
 */
using System;

namespace Utility
{
    /// <summary>
    /// 洞裡冒出來的一顆東西
    /// </summary>
    public class WatermelonItem
    {
        public int Id;
        public WatermelonItemType Type;
        public float Life;      //剩多久會縮回去
        public float Age;       //冒出來幾秒了，畫面拿來做彈出動畫
    }

    public class WatermelonSimulator
    {
        public const int HOLE_COUNT = 9;                //洞的數量
        public const float DURATION = 30f;              //一關幾秒
        public const float FIRST_SPAWN_DELAY = 0.4f;    //開場等多久才冒第一顆
        public const float GOLD_RATE = 0.10f;           //出金西瓜的機率
        public const int MELON_SCORE = 10;              //打一顆西瓜的分數
        public const int GOLD_SCORE = 30;               //打一顆金西瓜的分數
        public const int BOMB_PENALTY = 20;             //踩到炸彈扣的分數
        public const int COMBO_STEP = 5;                //連擊到幾次會升一階
        public const float COMBO_STEP_BONUS = 0.5f;     //每升一階加多少倍
        public const float MAX_MULTIPLIER = 3f;         //加成上限
        public const int STAR3_RATIO_X10 = 18;          //★★★門檻（目標的 1.8 倍）
        public const int STAR2_RATIO_X10 = 14;          //★★門檻（目標的 1.4 倍）

        public readonly WatermelonLevelData Level;

        public float Time { get; private set; }         //遊戲經過的秒數
        public int Score { get; private set; }
        public int Combo { get; private set; }          //現在連擊幾次
        public int MaxCombo { get; private set; }
        public int Hits { get; private set; }           //打中西瓜幾次
        public int Bombs { get; private set; }          //踩到炸彈幾次
        public int Missed { get; private set; }         //西瓜沒打到就縮回去的次數
        public bool IsOver { get; private set; }
        public bool Cleared { get; private set; }       //分數有沒有到目標
        public int Stars { get; private set; }

        public float RemainTime => Math.Max(0f, DURATION - Time);       //剩幾秒
        public float Multiplier => CalcMultiplier(Combo);               //現在的分數倍率
        /// <summary>
        /// Example: target 500 gives 500 × 14 / 10 = 700 for two stars and 900 for three.
        /// </summary>
        public int Star2Score => (int)Math.Round(Level.Target * STAR2_RATIO_X10 / 10.0);
        public int Star3Score => (int)Math.Round(Level.Target * STAR3_RATIO_X10 / 10.0);

        /// <summary>
        /// 生成/打中/回收時呼叫，讓畫面跟邏輯分開。
        /// </summary>
        public event Action<int, WatermelonItem> OnSpawn;
        public event Action<int, WatermelonItem, int> OnWhack;
        public event Action<int, WatermelonItem> OnRetreat;

        /// <summary>
        /// Null means an empty hole; an item is removed from here as soon as it is whacked or
        /// expires.
        /// </summary>
        private readonly WatermelonItem[] _holes = new WatermelonItem[HOLE_COUNT];

        private readonly int[] _freeBuffer = new int[HOLE_COUNT];       //拿來暫存空洞編號的陣列
        private readonly Random _random;                                //亂數
        /// <summary>
        /// Counts down to the next spawn. Starting at FIRST_SPAWN_DELAY makes the first item appear
        /// 0.4 s in.
        /// </summary>
        private float _spawnTimer = FIRST_SPAWN_DELAY;
        private int _nextId;

        public WatermelonSimulator(WatermelonLevelData level, int seed)
        {
            Level = level;
            _random = new Random(seed);
        }

        public WatermelonItem GetHole(int index)
        {
            return _holes[index];
        }

        /// <summary>
        /// 連擊數與分數倍率的換算。純函式。
        /// </summary>
        public static float CalcMultiplier(int combo)
        {
            // combo / COMBO_STEP is integer division, so the multiplier rises in steps: 0 to 4
            // hits give 1.0, 5 to 9 give 1.5, 10 to 14 give 2.0, and 20 or more are capped at 3.0.
            return Math.Min(MAX_MULTIPLIER, 1f + combo / COMBO_STEP * COMBO_STEP_BONUS);
        }

        /// <summary>
        /// 算分門檻。用整數比較不看浮點數，免得剛好壓線判成兩种結果。
        /// </summary>
        public static int CalcStars(int score, int target)
        {
            // Both sides are scaled by ten, with MELON_SCORE supplying the factor. Example with
            // target 500: a score of 900 gives 9000 against 9000 for three stars, 700 reaches two
            // stars, 500 to 699 gives one, and anything below 500 gives none.
            if (score * MELON_SCORE >= target * STAR3_RATIO_X10)
            {
                return 3;
            }
            if (score * MELON_SCORE >= target * STAR2_RATIO_X10)
            {
                return 2;
            }
            return score >= target ? 1 : 0;
        }

        public static float CalcSpawnInterval(float time, float speed)       //冒頭間隔
        {
            // The interval shrinks by 0.013 s per second played, is floored at 0.42 s, and is then
            // divided by speed. At speed 1 it is 0.85 s at the start and 0.46 s at the 30 s mark,
            // so the floor is not reached within a round.
            return Math.Max(0.42f, 0.85f - time * 0.013f) / speed;
        }

        public static float CalcLife(float time, float speed)                //冒出來的存活時間
        {
            // Works the same way: 1.35 s at the start and 0.99 s at 30 s, with a floor of 0.75 s,
            // all divided by speed.
            return Math.Max(0.75f, 1.35f - time * 0.012f) / speed;
        }

        /// <summary>
        /// 推進時間。
        /// </summary>
        public void Step(float deltaTime)
        {
            if (IsOver)
            {
                return;
            }

            Time += deltaTime;
            _spawnTimer -= deltaTime;

            for (int i = 0; i < HOLE_COUNT; i++)
            {
                WatermelonItem item = _holes[i];
                if (item == null)
                {
                    continue;
                }
                // Items are aged before anything spawns, so an item spawned during this step
                // starts at age zero.
                item.Life -= deltaTime;
                item.Age += deltaTime;
                if (item.Life > 0f)
                {
                    continue;
                }

                _holes[i] = null;
                if (item.Type != WatermelonItemType.Bomb)   //西瓜沒打到會斷連擊，炸彈沒碰到算你聰明
                {
                    Combo = 0;
                    Missed++;
                }
                // The item is already out of the array when the retreat event is raised, so
                // GetHole reports that hole as empty.
                OnRetreat?.Invoke(i, item);
            }

            // At most one item spawns per step, and the timer restarts from the current interval
            // rather than carrying over any overshoot.
            if (_spawnTimer <= 0f)      //冒出下一顆
            {
                _spawnTimer = CalcSpawnInterval(Time, Level.Speed);
                Spawn();
            }
            // Expiries and a spawn are still processed on the final step before the round closes.
            if (Time >= DURATION)       //時間到就結算
            {
                Finish();
            }
        }

        /// <summary>
        /// 手指點下一個洞。回傳有沒有打到東西。
        /// </summary>
        public bool Whack(int index)
        {
            // Taps after the end of the round or on out-of-range indexes are ignored and return
            // false.
            if (IsOver || index < 0 || index >= HOLE_COUNT)
            {
                return false;
            }

            WatermelonItem item = _holes[index];
            if (item == null)       //點到空洞就當作沒事發生
            {
                return false;
            }
            // The hole is cleared before scoring, so a second tap on the same hole finds it empty.
            _holes[index] = null;

            int delta;
            if (item.Type == WatermelonItemType.Bomb)   //炸彈：扣分、斷連擊
            {
                // Example: with 12 points, a bomb takes 12 and leaves 0, reporting a delta of −12.
                delta = -Math.Min(Score, BOMB_PENALTY);  //分數不會扣成負的
                Score += delta;
                Combo = 0;
                Bombs++;
            }
            else                                        //西瓜：連擊 +1，分數 = 底分 × 倍率
            {
                // Combo is raised before the multiplier is read, so the fifth hit in a row is the
                // first one scored at 1.5×.
                Combo++;
                MaxCombo = Math.Max(MaxCombo, Combo);
                Hits++;

                int baseScore = item.Type == WatermelonItemType.Gold ? GOLD_SCORE : MELON_SCORE;
                // Example: the fifth consecutive melon scores 10 × 1.5 = 15, and a gold melon at
                // that combo scores 45.
                delta = (int)Math.Floor(baseScore * CalcMultiplier(Combo) + 0.5f);  //四捨五入
                Score += delta;
            }

            OnWhack?.Invoke(index, item, delta);
            return true;
        }

        /// <summary>
        /// 挑一個空洞冒頭。
        /// </summary>
        private void Spawn()
        {
            // Collects the indexes of empty holes into the reusable buffer, then picks one of them
            // uniformly.
            int freeCount = 0;
            for (int i = 0; i < HOLE_COUNT; i++)
            {
                if (_holes[i] == null)
                {
                    _freeBuffer[freeCount++] = i;
                }
            }
            if (freeCount == 0)     //九個洞都被佔了就這次跳過，別硬塞
            {
                return;
            }

            int index = _freeBuffer[_random.Next(freeCount)];
            double roll = _random.NextDouble();
            // One roll picks the type: below BombRate gives a bomb, the next 0.10 gives gold, and
            // the rest give melons. Example with BombRate 0.2: a roll of 0.15 is a bomb, 0.25 is
            // gold and 0.31 is a melon.
            WatermelonItemType type = roll < Level.BombRate ? WatermelonItemType.Bomb
                : roll < Level.BombRate + GOLD_RATE ? WatermelonItemType.Gold
                : WatermelonItemType.Melon;

            // Life is computed from the elapsed time at spawn, so later items stay up for less
            // time; Age starts at zero.
            WatermelonItem item = new WatermelonItem
            {
                Id = _nextId++,
                Type = type,
                Life = CalcLife(Time, Level.Speed)
            };
            _holes[index] = item;
            OnSpawn?.Invoke(index, item);
        }

        /// <summary>
        /// 時間到了。算星星、標記過關與否。
        /// </summary>
        private void Finish()
        {
            IsOver = true;
            Stars = CalcStars(Score, Level.Target);
            // Cleared is the same as earning at least one star, which means score >= target.
            Cleared = Stars > 0;
        }
    }
}
