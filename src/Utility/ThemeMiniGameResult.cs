/*
 * Outcome of one round, handed to the session's Finish. Clear and Fail build normalized results,
 * and SetRaw adds per-game string data in a chainable way.
 */
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// 小遊戲單局結果。
    /// </summary>
    public class ThemeMiniGameResult
    {
        public int Level { get; set; }
        public bool Cleared { get; set; }
        public int Stars { get; set; }
        /// <summary>
        /// Fail replaces a null reason with an empty string, so this is never null from either
        /// factory.
        /// </summary>
        public string FailReason { get; set; } = string.Empty;

        /// <summary>各款自己的額外資料。</summary>
        public Dictionary<string, string> Raw { get; } = new Dictionary<string, string>();

        public static ThemeMiniGameResult Clear(int level, int stars)
        {
            return new ThemeMiniGameResult
            {
                Level = level,
                Cleared = true,
                Stars = UnityEngine.Mathf.Clamp(stars, 1, 3)
            };
        }

        public static ThemeMiniGameResult Fail(int level, string reason)
        {
            return new ThemeMiniGameResult
            {
                Level = level,
                Cleared = false,
                Stars = 0,
                FailReason = reason ?? string.Empty
            };
        }

        public ThemeMiniGameResult SetRaw(string key, object value)
        {
            // Values are stored as their ToString text, a null value becomes an empty string, and
            // a repeated key overwrites the earlier entry.
            Raw[key] = value != null ? value.ToString() ?? string.Empty : string.Empty;
            // Returning this lets several SetRaw calls be chained after Clear or Fail.
            return this;
        }
    }
}
