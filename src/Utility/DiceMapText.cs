/*
 * Builds the player-facing strings for the dice map event. Each text goes through FallbackText.Get
 * with a message key and three inline texts, in traditional Chinese, simplified Chinese and
 * English. Numeric placeholders are filled with string.Format after that lookup. Cell labels and
 * effect lines are derived from a cell's type and parameters. The settlement tip reads a battle
 * result to decide whether any dice notice should show at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Utility
{
    public static class DiceMapText
    {
        /// <summary>
        /// Each key is looked up together with the three inline texts in the member that uses it.
        /// </summary>
        private const string KEY_TITLE = "42201";
        private const string KEY_BANNER = "42202";
        private const string KEY_HAVE = "42205";
        private const string KEY_TODAY_BATTLE = "42206";
        private const string KEY_ROLL = "42207";
        private const string KEY_ROLL_ALL = "42208";
        private const string KEY_LAPS = "42209";
        private const string KEY_PACK = "42210";
        private const string KEY_PACK_CONFIRM = "42211";
        private const string KEY_PACK_DONE = "42212";
        private const string KEY_NO_DICE = "42213";
        private const string KEY_TIP_GAIN = "42214";
        private const string KEY_TIP_DAILY_LIMIT = "42215";
        private const string KEY_RULE = "42216";
        private const string KEY_CELL_START = "42221";
        private const string KEY_CELL_COIN = "42222";
        private const string KEY_CELL_CHEST = "42223";
        private const string KEY_CELL_FORWARD = "42224";
        private const string KEY_CELL_REROLL = "42225";
        private const string KEY_CELL_BACK = "42226";
        private const string KEY_CELL_CURRENT = "42227";
        private const string KEY_CELL_WHIRL = "42228";
        private const string KEY_FX_FORWARD = "42231";
        private const string KEY_FX_REROLL = "42232";
        private const string KEY_FX_BACK = "42233";
        private const string KEY_FX_CURRENT = "42234";
        private const string KEY_FX_WHIRL = "42235";
        private const string KEY_FX_LAP = "42236";
        private const string KEY_SKIP = "41138";
        private const string KEY_ENDED = "41366";
        private const string KEY_ROLL_FAILED = "411"; 
        private const string KEY_LOADING = "32192";  
        private const string KEY_CANCEL = "14";      
        private const string KEY_CONFIRM = "71";    

        /// <summary>
        /// A full-width space that separates the lap part and the battle part of Status.
        /// </summary>
        private const string LINE_GAP = "　";

        public static string Title
        {
            get { return FallbackText.Get(KEY_TITLE, "骰子環島大冒險", "骰子环岛大冒险", "Dice Island Adventure"); }
        }

        public static string Banner
        {
            get { return FallbackText.Get(KEY_BANNER, "打有效戰鬥拿骰子，在海島地圖上擲骰前進，繞過港口算一圈；繞到 2、6、9、16 圈都能領貝殼。", "打有效战斗拿骰子，在海岛地图上掷骰前进，绕过港口算一圈；绕到 2、6、9、16 圈都能领贝壳。", "Win dice from valid battles and roll to sail around the island. Passing the harbor counts as 1 lap. Claim Seashells at 2, 6, 9, and 16 laps."); }
        }

        public static string Loading
        {
            get { return FallbackText.Get(KEY_LOADING, "讀取中…", "加载中…", "Loading…"); }
        }

        public static string Laps(int laps)
        {
            // The lap count fills the {0} placeholder that each of the three texts carries.
            return string.Format(FallbackText.Get(KEY_LAPS, "已繞 {0} 圈", "已绕 {0} 圈", "Laps: {0}"), laps);
        }

        public static string TodayBattle(int today, int limit)
        {
            return string.Format(FallbackText.Get(KEY_TODAY_BATTLE, "今日戰鬥骰子 {0}／{1}", "今日战斗骰子 {0}／{1}", "Battle Dice Today: {0}/{1}"), today, limit);
        }

        public static string Status(int laps, int today)
        {
            // The daily limit shown is the constant 5, the same value Rule fills in; it does not
            // come from a settlement result's Limit.
            return Laps(laps) + LINE_GAP + TodayBattle(today, 5);
        }

        public static string Have(int count)
        {
            return string.Format(FallbackText.Get(KEY_HAVE, "持有骰子 {0}", "持有骰子 {0}", "Dice: {0}"), count);
        }

        public static string Roll
        {
            get { return FallbackText.Get(KEY_ROLL, "擲骰", "掷骰", "Roll"); }
        }

        public static string RollAll
        {
            get { return FallbackText.Get(KEY_ROLL_ALL, "全部擲出", "全部掷出", "Roll All"); }
        }

        public static string Skip
        {
            get { return FallbackText.Get(KEY_SKIP, "跳過", "跳过", "Skip"); }
        }

        public static string NoDice
        {
            get { return FallbackText.Get(KEY_NO_DICE, "骰子不足", "骰子不足", "Not enough dice"); }
        }

        public static string Ended
        {
            get { return FallbackText.Get(KEY_ENDED, "已結束", "已结束", "Ended"); }
        }

        public static string Pack(int price)
        {
            // The price is formatted with group separators under the invariant culture, so 12000
            // shows as 12,000 in every language.
            return string.Format(FallbackText.Get(KEY_PACK, "加骰包（{0} 鑽）", "加骰包（{0} 钻）", "Dice Pack ({0} Diamonds)"),
                price.ToString("N0", CultureInfo.InvariantCulture));
        }

        public static string PackConfirm(int price)
        {
            // Uses the same invariant price formatting as Pack; the pack size and daily purchase
            // limit are part of the text itself.
            return string.Format(FallbackText.Get(KEY_PACK_CONFIRM, "花費 {0} 鑽石購買骰子 ×5，每天限買 1 包。", "花费 {0} 钻石购买骰子 ×5，每天限买 1 包。", "Spend {0} Diamonds for 5 Dice. Limit 1 pack per day."), price.ToString("N0", CultureInfo.InvariantCulture));
        }

        public static string PackDone
        {
            get { return FallbackText.Get(KEY_PACK_DONE, "購買成功，獲得骰子 ×5", "购买成功，获得骰子 ×5", "Purchased! You got 5 Dice."); }
        }

        public static string CellLabel(DiceMapCell cell, int cellCount)
        {
            // A null cell gives an empty label instead of throwing.
            if (cell == null) return string.Empty;
            switch (cell.Type)
            {
                case DiceMapCellType.Start:
                    return FallbackText.Get(KEY_CELL_START, "港口", "港口", "Harbor");
                case DiceMapCellType.Coin:
                    // A coin cell puts its reward amount on a second line, e.g. +50.
                    return FallbackText.Get(KEY_CELL_COIN, "貝殼", "贝壳", "Seashells") + "\n+" + cell.CELL_PARAM;
                case DiceMapCellType.Chest:
                    return FallbackText.Get(KEY_CELL_CHEST, "寶箱", "宝箱", "Chest");
                case DiceMapCellType.Forward:
                    // Shows the landing index, CELL_NO + CELL_PARAM, wrapped by cellCount. For
                    // example, cell 22 with param 3 on a 24-cell map shows 1. A cellCount of 0 or
                    // less skips the modulo, which would otherwise divide by zero.
                    return FallbackText.Get(KEY_CELL_FORWARD, "順風", "顺风", "Tailwind") + "\n→" + (cellCount > 0 ? (cell.CELL_NO + cell.CELL_PARAM) % cellCount : cell.CELL_NO + cell.CELL_PARAM);
                case DiceMapCellType.Reroll:
                    return FallbackText.Get(KEY_CELL_REROLL, "再擲一次", "再掷一次", "Roll Again");
                case DiceMapCellType.Back:
                    // Clamped at 0 instead of wrapping backward past the harbor, e.g. cell 2 with
                    // param 5 shows 0.
                    return FallbackText.Get(KEY_CELL_BACK, "暗礁", "暗礁", "Reef") + "\n→" + Math.Max(0, cell.CELL_NO - cell.CELL_PARAM);
                case DiceMapCellType.Warp:
                    // A warp cell stores its destination index in CELL_PARAM, so the label shows
                    // it directly; IsWhirl only picks the name.
                    return (cell.IsWhirl ? FallbackText.Get(KEY_CELL_WHIRL, "漩渦", "漩涡", "Whirlpool") : FallbackText.Get(KEY_CELL_CURRENT, "海流", "海流", "Current")) + "\n→" + cell.CELL_PARAM;
                default:
                    // Any other type shows just the cell's own index.
                    return cell.CELL_NO.ToString();
            }
        }

        /// <summary>
        /// Only cells that move the player or grant a reroll get an effect line. Every other type,
        /// and null, gives an empty string.
        /// </summary>
        public static string Effect(DiceMapCell cell)
        {
            if (cell == null) return string.Empty;
            switch (cell.Type)
            {
                case DiceMapCellType.Forward:
                    return string.Format(FallbackText.Get(KEY_FX_FORWARD, "順風！前進 {0} 格", "顺风！前进 {0} 格", "Tailwind! Move forward {0}"), cell.CELL_PARAM);
                case DiceMapCellType.Back:
                    return string.Format(FallbackText.Get(KEY_FX_BACK, "撞上暗礁，後退 {0} 格", "撞上暗礁，后退 {0} 格", "Hit a reef! Move back {0}"), cell.CELL_PARAM);
                case DiceMapCellType.Warp:
                    // The whirlpool text and the current text both name the destination taken from
                    // CELL_PARAM.
                    return cell.IsWhirl ? string.Format(FallbackText.Get(KEY_FX_WHIRL, "捲進漩渦，被沖到第 {0} 格", "卷进漩涡，被冲到第 {0} 格", "Caught in a whirlpool! Swept to space {0}"), cell.CELL_PARAM)
                                        : string.Format(FallbackText.Get(KEY_FX_CURRENT, "被海流帶到第 {0} 格", "被海流带到第 {0} 格", "The current carries you to space {0}"), cell.CELL_PARAM);
                case DiceMapCellType.Reroll:
                    return FallbackText.Get(KEY_FX_REROLL, "再擲一次！", "再掷一次！", "Roll again!");
                default:
                    return string.Empty;
            }
        }

        public static string LapDone
        {
            get { return FallbackText.Get(KEY_FX_LAP, "繞島一圈！", "绕岛一圈！", "Lap complete!"); }
        }

        public static string Milestone(int laps)
        {
            // A milestone reuses the lap count line from Laps unchanged.
            return Laps(laps);
        }

        public static string RollFailed
        {
            get { return FallbackText.Get(KEY_ROLL_FAILED, "伺服器連線失敗，請稍後再試", "伺服器连线失败，请稍后再试", "Server connection failed, please try again later."); }
        }

        public static string Reward(string itemName, int amount)
        {
            // For example, an item name of Seashell with 1500 gives "Seashell ×1,500".
            return itemName + " ×" + amount.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false when no tip should show, leaving the title empty. lines always comes back
        /// as an empty, non-null list, since nothing here adds to it.
        /// </summary>
        public static bool BuildSettlementTip(DiceMapResult result, out string title, out List<string> lines)
        {
            title = string.Empty;
            lines = new List<string>();
            if (result == null) return false;
            switch (result.ReasonState)
            {
                case DiceMapSettleReason.Gained:
                    {
                        // A gain tip needs a positive Added count and a known today count; without
                        // either, nothing shows.
                        if (result.Added <= 0 || !result.HasTodayCount)
                        {
                            return false;
                        }
                        // The text always says one die; Added only has to be positive.
                        title = string.Format(FallbackText.Get(KEY_TIP_GAIN, "獲得骰子 ×1（今日 {0}／{1}）", "获得骰子 ×1（今日 {0}／{1}）", "Got 1 Die (Today {0}/{1})"), result.TodayCount, result.Limit);
                        return true;
                    }
                case DiceMapSettleReason.DailyLimit:
                    {
                        // Both placeholders take Limit, so the tip shows the cap as reached, e.g.
                        // 5/5, whatever TodayCount holds.
                        title = string.Format(FallbackText.Get(KEY_TIP_DAILY_LIMIT, "今日骰子已滿 {0}／{1}", "今日骰子已满 {0}／{1}", "Today's dice are maxed out ({0}/{1})"), result.Limit, result.Limit);
                        return true;
                    }
                // Every other settle reason shows no tip.
                default:
                    return false;
            }
        }

        public static string Cancel { get { return FallbackText.Get(KEY_CANCEL, "取消", "取消", "Cancel"); } }
        public static string Confirm { get { return FallbackText.Get(KEY_CONFIRM, "確定", "确定", "Confirm"); } }

        /// <summary>
        /// The {0} in the rule text gets the same fixed daily limit of 5 that Status shows, and \n
        /// breaks the text into paragraphs.
        /// </summary>
        public static string Rule
        {
            get { return string.Format(FallbackText.Get(KEY_RULE, "打有效戰鬥可以拿骰子（PvP、PvE 都算；好友對戰、中途離開不算），每天最多 {0} 顆；買加骰包或活動獎勵給的骰子另計。\n擲骰前進，往前經過或停在港口就算繞一圈。只看最後停下的那格：貝殼格得貝殼、寶箱格開寶箱、順風再往前、暗礁往後退、海流和漩渦會把你帶到別的格子，停在再擲一次格可以免費再擲 1 次。\n已繞完的圈不會被扣回。骰子到活動結束時作廢。", "打有效战斗可以拿骰子（PvP、PvE 都算；好友对战、中途离开不算），每天最多 {0} 颗；买加骰包或活动奖励给的骰子另计。\n掷骰前进，往前经过或停在港口就算绕一圈。只看最后停下的那格：贝壳格得贝壳、宝箱格开宝箱、顺风再往前、暗礁往后退、海流和漩涡会把你带到别的格子，停在再掷一次格可以免费再掷 1 次。\n已绕完的圈不会被扣回。骰子到活动结束时作废。", "Valid battles give you dice (PvP and PvE both count; friend matches and leaving early don't), up to {0} per day. Dice from Dice Packs or event rewards don't count toward this limit.\nRoll to sail forward. Passing or landing on the harbor counts as 1 lap. Only the space you stop on counts: Seashell spaces give Seashells, Chest spaces open a chest, Tailwind pushes you forward, Reefs push you back, and Currents and Whirlpools carry you to another space. Stop on a Roll Again space to roll once more for free.\nLaps you've completed are never taken away. Dice expire when the event ends."),
                5); }
        }
    }
}
