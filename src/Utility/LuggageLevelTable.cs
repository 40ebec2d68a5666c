/*
 * Holds the fixed level list and the tuning numbers that CanvasThemeLuggage reads, plus the
 * formulas for swing period and star rating.
 */
using UnityEngine;

namespace Utility
{
    public class LuggageLevelData
    {
        public int TitleId;
        public string TitleFallback;
        /// <summary>
        /// Localized title looked up by TitleId, with TitleFallback as the fallback.
        /// </summary>
        public string Title => ThemeSeasonEvents.Msg(TitleId, TitleFallback);
        public int Goal;
        /// <summary>
        /// Speed divides the swing period, Wind is the landing shift in logical units, and a
        /// TimeLimit in seconds of 0 means untimed.
        /// </summary>
        public float Speed;
        public float Wind;
        public bool WindChanges;
        public bool MixedSizes;
        public int TimeLimit;
    }

    public static class LuggageLevelTable
    {
        public const float SWING_AMPLITUDE = 110f;
        public const float SWING_PERIOD_MAX_MS = 2700f;
        public const float SWING_PERIOD_MIN_MS = 2100f;
        public const float SWING_PERIOD_STEP_MS = 15f;
        public const float BASE_WIDTH = 130f;
        public const float LUGGAGE_HEIGHT = 34f;
        public const float LUGGAGE_WIDTH = 96f;
        /// <summary>
        /// Extra overhang beyond half the supporting width before a landing counts as a miss.
        /// </summary>
        public const float MISS_TOLERANCE = 8f;
        public const float WOBBLE_DIVISOR = 1.3f;
        /// <summary>
        /// Wobble bands: below 0.45 earns three stars, below 0.7 two, and anything else one.
        /// </summary>
        public const float THREE_STAR_WOBBLE = 0.45f;
        public const float TWO_STAR_WOBBLE = 0.7f;
        public static readonly float[] MIXED_WIDTHS = { 80f, 96f, 116f };

        /// <summary>
        /// Ordered list; the array index is the level number minus one.
        /// </summary>
        private static readonly LuggageLevelData[] _levels =
        {
            Create(40231, "新生宿舍", 6, 1f, 0f, false, false, 0),
            Create(40232, "樓梯間", 6, 1.03f, 0f, false, false, 0),
            Create(40233, "起風了", 7, 1f, 8f, false, false, 0),
            Create(40234, "大小行李", 7, 1f, 0f, false, true, 0),
            Create(40235, "強風", 7, 1f, 12f, false, false, 0),
            Create(40236, "趕時間", 8, 1f, 0f, false, false, 35),
            Create(40237, "大小＋颳風", 8, 1f, 8f, false, true, 0),
            Create(40238, "搬家大作戰", 8, 1f, 10f, false, true, 45),
            Create(40239, "風向會變", 8, 1f, 8f, true, false, 0),
            Create(40240, "大小＋擺更快", 9, 1.05f, 0f, false, true, 0),
            Create(40241, "限時快搬", 9, 1.05f, 0f, false, false, 40),
            Create(40242, "亂流", 9, 1f, 10f, true, false, 0),
            Create(40243, "全部來", 10, 1f, 8f, false, true, 50),
            Create(40244, "高樓", 10, 1f, 10f, true, true, 0),
            Create(40245, "宿舍頂樓", 10, 1.03f, 10f, true, true, 60)
        };

        public static int Count => _levels.Length;

        public static LuggageLevelData Get(int level)
        {
            // Level numbers are 1-based; any value outside 1 to Count returns null.
            if (level < 1 || level > _levels.Length) return null;
            return _levels[level - 1];
        }

        public static float SwingPeriod(int stacked, float speed)
        {
            // The period shortens by 15 ms per stacked piece down to a 2100 ms floor, then is
            // divided by speed. For example, 10 stacked at speed 1 gives 2550 ms, or 2.55 s; at
            // speed 1.05 that becomes about 2.43 s.
            return Mathf.Max(SWING_PERIOD_MIN_MS, SWING_PERIOD_MAX_MS - stacked * SWING_PERIOD_STEP_MS) / speed / 1000f;
        }

        public static int Stars(float wobble)
        {
            if (wobble < THREE_STAR_WOBBLE) return 3;
            if (wobble < TWO_STAR_WOBBLE) return 2;
            return 1;
        }

        private static LuggageLevelData Create(int titleId, string title, int goal, float speed, float wind,
            bool windChanges, bool mixedSizes, int timeLimit)
        {
            return new LuggageLevelData
            {
                TitleId = titleId,
                TitleFallback = title,
                Goal = goal,
                Speed = speed,
                Wind = wind,
                WindChanges = windChanges,
                MixedSizes = mixedSizes,
                TimeLimit = timeLimit
            };
        }
    }
}
