/*
 * Maps an event's MINIGAME_KEY to a mini-game type and holds shared rules: event end by END_TIME,
 * level gating from per-level records keyed by level number, display slots, and coin grants for
 * newly earned stars. Everything is static. The only state is the fixed key table and the Service
 * property, which stays null until a caller assigns an implementation. BuildSlots and TotalCoin
 * read level rows from MiniGameLevelTable, and the fake service's Settle pays out through
 * CalcGrants.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 主題小遊戲共用流程：看活動的設定走哪個小遊戲，算關卡排程與獎勵。
    /// </summary>
    public static class ThemeMiniGameFrame
    {
        private const string KEY_LUGGAGE = "STACK";

        private const string KEY_BALL = "THROW";

        private const string KEY_WATERMELON = "WATERMELON";

        private const string KEY_FIREWORKS = "FIREWORK";

        private const string KEY_PULLPIN = "PINPULL";

        // MINIGAME_KEY 欄位值對應的小遊戲
        private static readonly Dictionary<string, ThemeMiniGameType> _keys = new Dictionary<string, ThemeMiniGameType>
        {
            { KEY_LUGGAGE, ThemeMiniGameType.Luggage },
            { KEY_BALL, ThemeMiniGameType.Ball },
            { KEY_WATERMELON, ThemeMiniGameType.Watermelon },
            { KEY_FIREWORKS, ThemeMiniGameType.Fireworks },
            { KEY_PULLPIN, ThemeMiniGameType.PullPin }
        };

        public static ThemeMiniGameType ResolveType(SeasonEventClass seasonEvent)
        {
            if (seasonEvent == null || string.IsNullOrEmpty(seasonEvent.MINIGAME_KEY))
            {
                return ThemeMiniGameType.None;
            }
            ThemeMiniGameType type;
            // Surrounding spaces in the column are ignored, but matching is case-sensitive, so a
            // lowercase key resolves to None.
            return _keys.TryGetValue(seasonEvent.MINIGAME_KEY.Trim(), out type) ? type : ThemeMiniGameType.None;
        }

        public static string KeyOf(ThemeMiniGameType type)
        {
            // This is a reverse lookup by linear scan; None has no key and gives an empty string.
            foreach (KeyValuePair<string, ThemeMiniGameType> pair in _keys)
            {
                if (pair.Value == type)
                {
                    return pair.Key;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 活動結束日到了：新開局與領獎鎖住，已拿成績與獎勵保留。
        /// </summary>
        public static bool IsEnded(int eventId, long nowMs)
        {
            SeasonEventClass seasonEvent = SeasonEventTable.Inst.FindByID(eventId);
            // An END_TIME of 0 or less means the event never ends; otherwise it has ended from
            // END_TIME itself onward.
            return seasonEvent != null && seasonEvent.END_TIME > 0 && nowMs >= seasonEvent.END_TIME;
        }

        public static IThemeMiniGameService Service
        {
            get; set;
        }

        private const string KEY_NEED_PREV = "41101";

        public static bool IsBlockedByPrev(Dictionary<int, ThemeMiniGameLevelRecord> records, int levelNo)
        {
            if (records == null)
            {
                return false;
            }
            // 只檢查目前關（含）以前的關卡
            foreach (KeyValuePair<int, ThemeMiniGameLevelRecord> pair in records)
            {
                // Blocks when any record at or below levelNo carries NeedPrev, not only the one
                // just before it; the dictionary order doesn't matter.
                if (pair.Key <= levelNo && pair.Value != null && pair.Value.NeedPrev)
                {
                    return true;
                }
            }
            return false;
        }

        public static string NeedPrevText
        {
            get { return FallbackText.Get(KEY_NEED_PREV, "請先通過前一關", "请先通过前一关", "Clear the previous stage first."); }
        }

        /// <summary>
        /// 要跳關時回傳 true（關面先擋下來，連線前就提示）。
        /// </summary>
        public static bool IsSkippingLevel(Dictionary<int, ThemeMiniGameLevelRecord> records, int levelNo)
        {
            int round = 0;
            if (records != null)
            {
                foreach (KeyValuePair<int, ThemeMiniGameLevelRecord> pair in records)
                {
                    // round ends as the highest level number with at least one star, even if lower
                    // levels have none.
                    if (pair.Value != null && pair.Value.BestStars > 0)
                    {
                        // 找已過關的最後一關
                        round = Mathf.Max(round, pair.Key);
                    }
                }
            }
            // Example: stars on levels 1 and 2 give round 2, so level 3 is allowed and level 4
            // counts as skipping. With no records, only level 1 or below is allowed.
            return levelNo > round + 1;
        }

        public static List<ThemeMiniGameSlot> BuildSlots(int eventId, Dictionary<int, ThemeMiniGameLevelRecord> records, long nowMs)
        {
            List<ThemeMiniGameSlot> slots = new List<ThemeMiniGameSlot>();
            bool eventEnded = IsEnded(eventId, nowMs);
            // One slot per level the table returns, in the table's order.
            List<MiniGameLevelClass> levels = MiniGameLevelTable.Inst.GetByEvent(eventId);
            for (int i = 0; i < levels.Count; i++)
            {
                MiniGameLevelClass level = levels[i];
                // A level without a record gets an empty one, so it shows 0 stars and 0 attempts
                // and counts as not played.
                ThemeMiniGameLevelRecord record = GetRecord(records, level.LEVEL_NO);
                bool isOpen = MiniGameLevelTable.IsOpen(level, nowMs);
                slots.Add(new ThemeMiniGameSlot
                {
                    LevelNo = level.LEVEL_NO,
                    Level = level,
                    IsOpen = isOpen,
                    DaysUntilOpen = isOpen ? 0 : Mathf.Max(0, MiniGameLevelTable.DaysUntilOpen(level, nowMs)),
                    Stars = record.BestStars,
                    Attempts = record.Attempts,
                    // 過結束日後「新的」紅點熄掉
                    HasRedDot = !eventEnded && !record.Played && MiniGameLevelTable.IsNewToday(level, nowMs)
                });
            }
            return slots;
        }

        public static bool HasRedDot(int eventId, Dictionary<int, ThemeMiniGameLevelRecord> records, long nowMs)
        {
            // Rebuilds the whole slot list, so it applies exactly the same red-dot rule as
            // BuildSlots.
            List<ThemeMiniGameSlot> slots = BuildSlots(eventId, records, nowMs);
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].HasRedDot)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 只有「新增的星」會產出獎勵；同一組星數反覆玩不會再領。
        /// </summary>
        public static List<ThemeMiniGameCoinGrant> CalcGrants(MiniGameLevelClass level, int prevStars, int newStars)
        {
            List<ThemeMiniGameCoinGrant> grants = new List<ThemeMiniGameCoinGrant>();
            // A null level also returns an empty list.
            if (level == null || newStars <= prevStars)
            {
                return grants;
            }
            // Each step pays when the run crosses its threshold. Example: prevStars 1 to newStars
            // 3 pays TwoStars and ThreeStars but not Clear; 0 to 1 pays Clear only.
            AddGrant(grants, ThemeMiniGameCoinStep.Clear, level.CLEAR_COIN, prevStars < 1 && newStars >= 1);
            AddGrant(grants, ThemeMiniGameCoinStep.TwoStars, level.STAR2_COIN, prevStars < 2 && newStars >= 2);
            AddGrant(grants, ThemeMiniGameCoinStep.ThreeStars, level.STAR3_COIN, prevStars < 3 && newStars >= 3);
            return grants;
        }

        /// <summary>
        /// 這個活動全部關卡加起來的幣數上限（過關＋2 星＋3 星獎勵，每關各一次）。
        /// </summary>
        public static int TotalCoin(int eventId)
        {
            int total = 0;
            List<MiniGameLevelClass> levels = MiniGameLevelTable.Inst.GetByEvent(eventId);
            for (int i = 0; i < levels.Count; i++)
            {
                // Each level adds all three step amounts, which is what taking every level from 0
                // to 3 stars before the end would pay.
                total += levels[i].CLEAR_COIN + levels[i].STAR2_COIN + levels[i].STAR3_COIN;
            }
            return total;
        }

        public static ThemeMiniGameLevelRecord GetRecord(Dictionary<int, ThemeMiniGameLevelRecord> records, int levelNo)
        {
            ThemeMiniGameLevelRecord record;
            if (records == null || !records.TryGetValue(levelNo, out record) || record == null)
            {
                // The new record is not put into the dictionary, so changes to it are lost.
                return new ThemeMiniGameLevelRecord();
            }
            return record;
        }

        private static void AddGrant(List<ThemeMiniGameCoinGrant> grants, ThemeMiniGameCoinStep step, int coin, bool reached)
        {
            // Steps with zero or negative coin are left out, so a grant list holds only positive
            // amounts.
            if (reached && coin > 0)
            {
                grants.Add(new ThemeMiniGameCoinGrant { Step = step, Coin = coin });
            }
        }

    }
}
