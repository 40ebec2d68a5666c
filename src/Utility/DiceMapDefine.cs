/*
 * Constants and string-to-enum mappings for the dice-map event, plus a lookup for the event row of
 * the current season. Cell types and move types each come from one dictionary that serves both
 * directions: the `...Of` methods look a string up, and the `...String` methods scan the same
 * dictionary for the key. So a name added to a dictionary is recognised both ways. Strings that
 * are not in a table fall back: cells to Unknown, moves to Walk, settle reasons to Unknown.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    // 環島活動的常數。Client 端不該推導這些規則,只是照著用來驅動 UI。
    public static class DiceMapDefine
    {
        /// <summary>
        /// FindCurrentEvent compares each event row's TEMPLATE_TYPE to this value exactly.
        /// </summary>
        public const string TemplateType = "DICE_MAP";       // season_event.TEMPLATE_TYPE

        // season_event.CONDITION 的環島圈數條件 (DiceMapDefine.ConditionLaps)。
        public const string ConditionLaps = "環島圈數";

        /// <summary>
        /// DiceMapInfo.IsTodayFull compares against this value. DiceMapResult.Limit also falls back
        /// to it when the reply's TodayLimit is zero or negative.
        /// </summary>
        public const int DailyBattleLimit = 5;  // 每日戰鬥取得骰子的上限
        /// <summary>
        /// DiceMapFakeServer.BuyPack adds this many dice to DiceCount.
        /// </summary>
        public const int PackDice = 5;           // 骰子禮包一次給幾顆

        // 一次拋擲最多連鎖幾次移動格。
        public const int MaxHops = 5;

        public const float StepTime = 0.22f;      // 一步走時
        public const float WarpTime = 0.9f;       // 瞬閃: 消失 -> 空移 -> 落下
        public const float DiceSpinTime = 0.6f;   // 骰子轉到落定時
        public const float EffectHoldTime = 0.55f; // 結算提示停留

        public const float FastRollTime = 0.3f;   // 連擲最短一次停留
        public const float FastTotalLimit = 5f;   // 「快速擲完」最晚多久收場

        // ---- 格子型別 (CELL_TYPE) --------------------
        static readonly Dictionary<string, DiceMapCellType> CellTypeByName = new Dictionary<string, DiceMapCellType>
        {
            { "START", DiceMapCellType.Start },
            { "COIN", DiceMapCellType.Coin },
            { "CHEST", DiceMapCellType.Chest },
            { "FORWARD", DiceMapCellType.Forward },
            { "REROLL", DiceMapCellType.Reroll },
            { "BACK", DiceMapCellType.Back },
            { "WARP", DiceMapCellType.Warp }
        };

        // CELL_ICON = "WHIRL" 為漩渦,其餘字串為格占物資產名。
        public const string IconWhirl = "WHIRL";

        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so "coin" maps to Unknown.
        /// </summary>
        public static DiceMapCellType CellTypeOf(string type)
        {
            // The null check matters because Dictionary.TryGetValue throws on a null key.
            return type != null && CellTypeByName.TryGetValue(type, out var t) ? t : DiceMapCellType.Unknown;
        }

        /// <summary>
        /// Values with no entry, such as Unknown, fall through the scan.
        /// </summary>
        public static string CellTypeString(DiceMapCellType type)
        {
            // This is a linear scan over seven entries and returns the key of the first matching
            // value.
            foreach (var kv in CellTypeByName)
                if (kv.Value == type) return kv.Key;
            return string.Empty;
        }

        // ---- 移動 (move_type) -----------------------------------------
        static readonly Dictionary<string, DiceMapMove> MoveByName = new Dictionary<string, DiceMapMove>
        {
            { "WALK", DiceMapMove.Walk },
            { "BACK", DiceMapMove.Back },
            { "WARP", DiceMapMove.Warp }
        };

        /// <summary>
        /// Null or unrecognised move strings play as an ordinary walk, never as an error value.
        /// </summary>
        public static DiceMapMove MoveOf(string move)
        {
            return move != null && MoveByName.TryGetValue(move, out var m) ? m : DiceMapMove.Walk;
        }

        /// <summary>
        /// Enum values missing from the table come back as "WALK", which mirrors the fallback in
        /// MoveOf.
        /// </summary>
        public static string MoveString(DiceMapMove move)
        {
            foreach (var kv in MoveByName)
                if (kv.Value == move) return kv.Key;
            return "WALK";
        }

        // 這種格子會觸發接下來的移動。
        public static bool IsMoveCell(DiceMapCellType type)
        {
            // Reroll and Chest are not move cells. DiceMapFakeServer's hop loop uses this test to
            // decide whether landing on a cell moves the piece again.
            return type == DiceMapCellType.Forward
                || type == DiceMapCellType.Back
                || type == DiceMapCellType.Warp;
        }

        // ---- 結算原因 -------------
        // UI 只用來決定文案,數值一律讀 Added，不可把上限換算成運氣骰數。
        private const string SETTLE_GAINED = "GAINED"; // 正常增加骰子
        /// <summary>
        /// The UI picks its text from the reason. The dice count itself always comes from Added or
        /// After.
        /// </summary>
        private const string SETTLE_DAILY_LIMIT = "DAILY_LIMIT"; // 已達每日上限

        /// <summary>
        /// A null or unrecognised string reaches the default branch and yields Unknown.
        /// </summary>
        public static DiceMapSettleReason SettleReasonOf(string reason)
        {
            switch (reason)
            {
                case SETTLE_GAINED: return DiceMapSettleReason.Gained;
                case SETTLE_DAILY_LIMIT: return DiceMapSettleReason.DailyLimit;
                default: return DiceMapSettleReason.Unknown;
            }
        }

        /// <summary>
        /// Unknown maps to an empty string, so an unrecognised reason is not turned back into its
        /// original text.
        /// </summary>
        public static string SettleReasonString(DiceMapSettleReason reason)
        {
            switch (reason)
            {
                case DiceMapSettleReason.Gained: return SETTLE_GAINED;
                case DiceMapSettleReason.DailyLimit: return SETTLE_DAILY_LIMIT;
                default: return string.Empty;
            }
        }

        // ---- 活動查找 ---------------------------------------------------
        // 取目前賽季中第一筆本類型的活動。
        public static SeasonEventClass FindCurrentEvent()
        {
            // With no current season there is nothing to search, and the method returns null.
            var season = Singleton<SeasonTable>.Inst.GetCurrent();
            if (season == null) return null;
            // List.Find returns the first row, in table order, whose template matches, or null if
            // none does.
            return Singleton<SeasonEventTable>.Inst
                .FindBySeason(season.SEASON_ID)
                .Find(row => row.TEMPLATE_TYPE == TemplateType);
        }

    }
}
