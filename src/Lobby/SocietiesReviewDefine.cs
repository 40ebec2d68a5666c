/*
 * Defines the data shapes of the club review screen and the static helpers that turn them into
 * display text. SocietiesReviewEvent broadcasts a type with optional info and snapshot through
 * EventMGR, reusing one static instance. SocietiesReviewDefine finds items by Item number and sums
 * the item pairs listed in Groups. It formats scores with Num or NumGrouped and tiers with
 * TierName. BuildRows turns an item list into display rows, merging each complete pair into one
 * row and giving every other item its own row. Localized falls back to built-in text when a lookup
 * returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility.Localization;

namespace Lobby
{
    public struct SocietiesReviewEvent
    {
        public SocietiesReviewEventType Type;
        public SocietiesMyInfo MyInfo;
        public SocietiesReviewListInfo Snapshot;

        private static SocietiesReviewEvent _event;

        /// <summary>
        /// Reuses one static instance for every trigger. Omitted arguments are stored as null, so a
        /// listener sees null MyInfo or Snapshot for events sent without them.
        /// </summary>
        public static void Trigger(SocietiesReviewEventType type, SocietiesMyInfo myInfo = null, SocietiesReviewListInfo snapshot = null)
        {
            _event.Type = type;
            _event.MyInfo = myInfo;
            _event.Snapshot = snapshot;
            Utility.Event.EventMGR.SendNotify(_event);
        }
    }

    /// <summary>
    /// 社團評鑑清單資料：本週、上週與其餘週期。
    /// </summary>
    [Serializable]
    public class SocietiesReviewListInfo
    {
        public SocietiesReviewInfo This = new SocietiesReviewInfo();                                // 本週
        public SocietiesReviewInfo Last = new SocietiesReviewInfo();                                // 上週
        /// <summary>
        /// Read in order C, B, A, S by TierThresholdText. Entries beyond the fourth are ignored
        /// there.
        /// </summary>
        public List<double> TierScore = new List<double>();                                         // 等級區間分數線：C / B / A / S
        public List<SocietiesReviewWeekExtra> Weeks = new List<SocietiesReviewWeekExtra>();         // 其餘週期
        public string ErrString = "";
        public string s = "";
        public int e = 0;                                                                           // error code
        public int LastPercent = 0;                                                                 // 上週獎勵 %（50000 = 500.00%）
        public long MemberDays;             // 總有效社員天數
        public int MyActiveDays;            // 本人連續活躍天數
        public bool MyActiveToday;          // 本人今天是否已活躍
        public bool MyQualified;
        public bool MyExchangedThisWeek;    // 本人本週是否已完成技能交換
        public long WeekEndTime;            // 本週結束 unix time
        public long ServerNow;              // 取得資料當下的 server time
    }

    /// <summary>週期統計數值。</summary>
    [Serializable]
    public class SocietiesReviewStats
    {
        /// <summary>總經驗</summary>
        public long Exp;
        public long ConstructionCost;   // 建設量
        public long MemberDays;         // 總有效社員天數
        public long ActiveMemberDays;   // 活躍社員的累積天數
        public long ActiveMembers;      // 活躍社員數
        public long ExchangeMembers;    // 技能交換人數
        public long ExchangeCount;      // 技能交換成功量
    }

    /// <summary>其餘週期的社團狀態（排名 / 領獎 / 統計）。</summary>
    [Serializable]
    public class SocietiesReviewWeekExtra
    {
        public long WeekKey;            // ymd
        public bool IsFinal;            // 週末定案後的歷史快照
        public int Rank;                // 排名（名次）
        public int ClubTotal;           // 參與排名的社團數
        public bool Claimed;            // 獎勵是否已領
        public bool HasMemberDays;      // Stats.MemberDays 是否可信
        public SocietiesReviewStats Stats = new SocietiesReviewStats();

        /// <summary>
        /// Empty unless both Rank and ClubTotal are positive; for example, Rank 3 and ClubTotal 20
        /// give "3 / 20".
        /// </summary>
        public string RankText => Rank > 0 && ClubTotal > 0 ? $"{Rank} / {ClubTotal}" : string.Empty;
    }

    [Serializable]
    public class SocietiesReviewInfo
    {
        public long WeekKey = 0;                                                            // ymd
        public double ScoreTotal = 0d;                                                      // 累計積分總數
        public int Tier = 0;                                                                // 0 D / 1 C / 2 B / 3 A / 4 S
        public string Grade = "";                                                           // 等級字樣（空則依 Tier 顯示）
        public List<SocietiesReviewItemInfo> Items = new List<SocietiesReviewItemInfo>();   // Item1=等級進度 / 2=永久建設 / 3=活躍率 / 4=活躍規模 / 5=技能交換參與人數 / 6=成功交換量
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();            // 獎勵
        public List<SocietiesAwardInfo> PercentBonus = new List<SocietiesAwardInfo>();      // % 獎勵
    }

    [Serializable]
    public class SocietiesReviewItemInfo
    {
        public int Item = 0;                                                                // 1 等級進度 / 2 永久建設進度 / 3 活躍率 / 4 活躍規模 / 5 技能交換參與人數 / 6 成功交換量
        public double Score = 0d;                                                           // 積分
        public double ScoreMax = 0d;                                                        // 積分上限
        public double RawNow = 0d;                                                          // 原始值
        public double RawMax = 0d;                                                          // 原始值上限
    }

    /// <summary>
    /// 評鑑清單的一列顯示資料。
    /// </summary>
    public class SocietiesReviewRow
    {
        public double Score = 0d;                               // 實際積分
        public double ScoreMax = 0d;                            // 上限

        /// <summary>
        /// The maximum is appended only when positive; for example, Label "X" with ScoreMax 40
        /// gives "X 40".
        /// </summary>
        public string TitleText => ScoreMax > 0d ? Label + " " + SocietiesReviewDefine.Num(ScoreMax) : Label;
        public string ScoreText => SocietiesReviewDefine.Num(Score);
        /// <summary>
        /// Clamped to 0..1 for fill bars, and a zero or negative max gives 0 instead of dividing.
        /// Example: Score 30 with ScoreMax 40 gives 0.75.
        /// </summary>
        public float Rate => ScoreMax > 0d ? UnityEngine.Mathf.Clamp01((float)(Score / ScoreMax)) : 0f;

        public string Label = string.Empty;
        public string Desc = string.Empty;
    }

    /// <summary>
    /// 社團評鑑項目定義與顯示格式。
    /// 6 個項目兩兩成組：社團發展（Item1+2）／社團活躍（Item3+4）／社團互助（Item5+6）。
    /// </summary>
    public static class SocietiesReviewDefine
    {
        public const int ItemCount = 6;                         // 固定 6 項
        public const int TierScoreCount = 4;                    // 區間分數線：C / B / A / S
        /// <summary>
        /// Divisor in PercentText.
        /// </summary>
        public const int PercentBase = 10000;                   // 百分比基數

        private const string RawFormat = "{0} / {1}";

        /// <summary>
        /// 項目組別：標題、兩個項目與說明格式。
        /// </summary>
        public static readonly List<Group> Groups = new List<Group>
        {
            new Group { LabelID = "31611", LabelFallback = "社團發展", ItemA = 1, ItemB = 2, DescID = "31620", DescFallback = "升級與擴充" },
            new Group { LabelID = "31612", LabelFallback = "社團活躍", ItemA = 3, ItemB = 4, DescID = "31621", DescFallback = "社員活躍" },
            new Group { LabelID = "31613", LabelFallback = "社團互助", ItemA = 5, ItemB = 6, DescID = "31622", DescFallback = "參與交換" },
        };

        /// <summary>
        /// 取在地化字串；查無時回傳 fallback。
        /// </summary>
        public static string Localized(string messageID, string fallback)
        {
            // An empty id skips the lookup and returns the fallback directly.
            if (string.IsNullOrEmpty(messageID)) return fallback;
            string value = LocalizationMGR.Inst.GetLocalizedString(messageID);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// 依 Item 編號找項目（無則 null）。
        /// </summary>
        public static SocietiesReviewItemInfo Find(List<SocietiesReviewItemInfo> items, int item)
        {
            // The first match wins and null entries are skipped, so later duplicates of an Item
            // number are never returned.
            if (items == null) return null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null && items[i].Item == item) return items[i];
            }
            return null;
        }

        /// <summary>
        /// 組別積分：ItemA.Score + ItemB.Score。
        /// </summary>
        public static double GroupScore(List<SocietiesReviewItemInfo> items, Group group)
        {
            // A missing item adds 0, so a half-present group scores only the item that is present.
            if (group == null) return 0d;
            double score = 0d;
            SocietiesReviewItemInfo a = Find(items, group.ItemA);
            SocietiesReviewItemInfo b = Find(items, group.ItemB);
            if (a != null) score += a.Score;
            if (b != null) score += b.Score;
            return score;
        }

        /// <summary>
        /// 組別上限：ItemA.ScoreMax + ItemB.ScoreMax。
        /// </summary>
        public static double GroupMax(List<SocietiesReviewItemInfo> items, Group group)
        {
            if (group == null) return 0d;
            double max = 0d;
            SocietiesReviewItemInfo a = Find(items, group.ItemA);
            SocietiesReviewItemInfo b = Find(items, group.ItemB);
            if (a != null) max += a.ScoreMax;
            if (b != null) max += b.ScoreMax;
            return max;
        }

        /// <summary>
        /// 組別進度：Clamp01(GroupScore / GroupMax)。
        /// </summary>
        public static float GroupRate(List<SocietiesReviewItemInfo> items, Group group)
        {
            double max = GroupMax(items, group);
            // A zero or negative total max, for example when both items are missing, yields 0.
            // Example: scores 15 + 25 over maxes 20 + 30 give 40 / 50 = 0.8.
            if (max <= 0d) return 0f;
            return UnityEngine.Mathf.Clamp01((float)(GroupScore(items, group) / max));
        }

        /// <summary>
        /// 組別說明；任一項目缺漏時回傳空字串。
        /// </summary>
        public static string GroupDesc(List<SocietiesReviewItemInfo> items, Group group)
        {
            if (group == null) return string.Empty;
            SocietiesReviewItemInfo a = Find(items, group.ItemA);
            SocietiesReviewItemInfo b = Find(items, group.ItemB);
            if (a == null || b == null) return string.Empty;
            // {0} receives ItemA's max and {1} receives ItemB's max, both formatted by Num.
            return string.Format(group.DescFormat, Num(a.ScoreMax), Num(b.ScoreMax));
        }

        /// <summary>
        /// 等級字樣：優先採用 Grade，否則依 Tier。
        /// </summary>
        public static string GradeText(SocietiesReviewInfo info)
        {
            // A null info shows "-", the same text as an out-of-range tier.
            if (info == null) return TierName(-1);
            if (!string.IsNullOrEmpty(info.Grade)) return info.Grade;
            return TierName(info.Tier);
        }

        /// <summary>Tier 對應的等級字樣</summary>
        public static string TierName(int tier)
        {
            switch (tier)
            {
                case 0: return "D";
                case 1: return "C";
                case 2: return "B";
                case 3: return "A";
                case 4: return "S";
                default: return "-";
            }
        }

        /// <summary>
        /// 等級區間分數線文字（C / B / A / S）。
        /// </summary>
        public static string TierThresholdText(List<double> tierScore)
        {
            if (tierScore == null || tierScore.Count == 0) return string.Empty;
            string[] names = { "C", "B", "A", "S" };
            string result = string.Empty;
            // Stops at the shorter of the two lists. Example: [100, 200] gives "C 100／B 200".
            for (int i = 0; i < tierScore.Count && i < names.Length; i++)
            {
                if (result.Length > 0) result += "／";
                result += names[i] + " " + Num(tierScore[i]);
            }
            return result;
        }

        /// <summary>
        /// 獎勵百分比文字（50000 = 500%）。
        /// </summary>
        public static string PercentText(int percent)
        {
            // Non-positive input gives empty text. The value is percent * 100 / 10000 with at most
            // one decimal: 50000 gives "500" and 12350 gives "123.5".
            if (percent <= 0) return string.Empty;
            return (percent * 100f / PercentBase).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 本週尚未開始統計的提示。
        /// </summary>
        public static string NotStartedText()
        {
            return Localized("31623", "本週尚未開始統計");
        }

        public static string Num(double value)
        {
            // Values within 0.005 of a whole number print as an integer, and all others print with
            // two decimals. Example: 12.001 gives "12", and 12.5 gives "12.50".
            return Math.Abs(value - Math.Round(value)) < 0.005
                ? Math.Round(value).ToString("0")
                : value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 全部項目的上限合計。
        /// </summary>
        public static double TotalMax(List<SocietiesReviewItemInfo> items)
        {
            // Null entries are skipped. Every other entry's ScoreMax is added, including
            // duplicates of the same Item number.
            if (items == null) return 0d;
            double max = 0d;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] != null) max += items[i].ScoreMax;
            }
            return max;
        }

        /// <summary>
        /// 帶千分位的數字：整數不帶小數，否則取兩位小數。
        /// </summary>
        public static string NumGrouped(double value)
        {
            // Same integer test as Num, with thousands separators. Example: 1234567 gives
            // "1,234,567", and 1234.5 gives "1,234.50".
            return Math.Abs(value - Math.Round(value)) < 0.005
                ? Math.Round(value).ToString("#,0", CultureInfo.InvariantCulture)
                : value.ToString("#,0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// <c>WeekKey == 0</c> 視為該週無資料。
        /// </summary>
        public static bool HasData(SocietiesReviewInfo info)
        {
            return info != null && info.WeekKey != 0;
        }

        /// <summary>
        /// 項目名稱。
        /// </summary>
        public static string ItemName(int item)
        {
            // An unknown item number gets an empty label.
            switch (item)
            {
                case 1: return Localized("31614", "等級進度");
                case 2: return Localized("31615", "永久建設進度");
                case 3: return Localized("31616", "活躍率");
                case 4: return Localized("31617", "活躍規模");
                case 5: return Localized("31618", "技能交換參與人數");
                case 6: return Localized("31619", "成功交換量");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// 建立顯示列：成組的項目合併為一列，其餘項目各自一列。
        /// </summary>
        public static List<SocietiesReviewRow> BuildRows(List<SocietiesReviewItemInfo> items)
        {
            List<SocietiesReviewRow> rows = new List<SocietiesReviewRow>();
            // Null or empty input returns an empty list, never null.
            if (items == null || items.Count == 0) return rows;
            HashSet<int> grouped = new HashSet<int>();
            for (int g = 0; g < Groups.Count; g++)
            {
                Group group = Groups[g];
                SocietiesReviewItemInfo a = Find(items, group.ItemA);
                SocietiesReviewItemInfo b = Find(items, group.ItemB);
                if (a == null || b == null) continue;   // 任一缺漏時不合併，項目各自成列
                grouped.Add(group.ItemA);
                grouped.Add(group.ItemB);
                // A merged row sums both scores and both maxes, and its description shows the two
                // maxes.
                rows.Add(new SocietiesReviewRow { Label = group.Label, Score = a.Score + b.Score, ScoreMax = a.ScoreMax + b.ScoreMax, Desc = string.Format(group.DescFormat, Num(a.ScoreMax), Num(b.ScoreMax)) });
            }
            // A second pass keeps input order for the leftover items: numbers outside the groups
            // and members of incomplete pairs. Example: items 1, 2 and 3 give one merged row for
            // 1+2, then item 3 alone because 4 is missing. Duplicates of merged numbers are
            // skipped.
            for (int i = 0; i < items.Count; i++)
            {
                SocietiesReviewItemInfo it = items[i];
                if (it == null || grouped.Contains(it.Item)) continue;
                // The description shows "now / max" only when RawMax is positive.
                rows.Add(new SocietiesReviewRow { Label = ItemName(it.Item), Score = it.Score, ScoreMax = it.ScoreMax, Desc = it.RawMax > 0d ? string.Format(RawFormat, Num(it.RawNow), Num(it.RawMax)) : string.Empty });
            }
            return rows;
        }

        public static void WarnIfRowsMismatch(List<SocietiesReviewRow> rows, double scoreTotal)
        {
        }

        /// <summary>
        /// 項目組別。
        /// </summary>
        public class Group
        {
            public string LabelID;                              // 標題 MessageID
            public string LabelFallback;                        // 標題 fallback
            public int ItemA;                                   // 第一項目 Item 值
            public int ItemB;                                   // 第二項目 Item 值
            public string DescID;                               // 說明格式 MessageID（{0} ItemA ScoreMax / {1} ItemB ScoreMax）
            public string DescFallback;                         // 說明 fallback

            /// <summary>
            /// Label and DescFormat are looked up again on every read, so they follow the current
            /// language.
            /// </summary>
            public string Label => Localized(LabelID, LabelFallback);
            public string DescFormat => Localized(DescID, DescFallback);
        }
    }
}
