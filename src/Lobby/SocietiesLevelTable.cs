/*
 * Builds the rows of the club level page, each with a level, its cumulative experience, a title, a
 * subtitle and a requirement line. Load prefers the ClubUpLvTable spec and falls back to a fixed
 * 8-level table when the spec is missing or empty. A spec row takes its title and subtitle from
 * the fallback row of the same level, or derives them from the exchange-slot and plan tables when
 * no such row exists. Localize then replaces text by message ID and rebuilds every requirement
 * line, so any text set while building only serves as the default when no localized text is found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Utility;
using Utility.Localization;

namespace Lobby
{
    /// <summary>
    /// One display row; during Localize, TitleMsgID and SubtitleMsgID replace Title and Subtitle
    /// whenever a localized text exists.
    /// </summary>
    public class SocietiesLevelInfo
    {
        public int Level;
        public long CumulativeExp;
        public string Title = string.Empty;
        public string Subtitle = string.Empty;
        public string Requirement = string.Empty;
        public int TitleMsgID;
        public int SubtitleMsgID;
    }

    public static class SocietiesLevelTable
    {
        // 備用等級表的最高等級
        public const int FallbackMaxLevel = 8;
        public const int MsgPageTitle = 658;

        private const int MsgRequireExp = 30041;
        public const int MsgMaxLevel = 30043;
        public const int MsgPageNote = 30044;
        public const int MsgPageTip = 30045;

        private const int MsgTitleBase = 30001; // 標題等級 1…8 依序 30001…30008
        private const int MsgSubtitleBase = 30021; // 簡述等級 1…8 依序 30021…30028

        private const string TxtCoreTitle = "核心功能全部開放";
        private const string TxtCoreSub = "派遣、小王、週王、社團商店與技能交換全面開放。";
        private const string TxtSlotTitle = "技能交換擴充";
        private const string TxtPlanTitle = "社團計畫擴充";
        private const string TxtSlotUp = "可花費社團經費將技能交換欄位擴充至 {0} 格。";
        private const string TxtPlanCap = "可花費社團經費將社團計畫升級至 Lv{0}。";
        private const string TxtNoUnlock = "－";
        private const string TxtRequireExp = "升級需求：社團 EXP {0}";

        public static List<SocietiesLevelInfo> Load()
        {
            var spec = ClubUpLvTable.Inst?.GetAll();
            List<SocietiesLevelInfo> rows;
            if (spec == null || spec.Count == 0)
                rows = CreateFallback();
            else
                rows = BuildFromSpec(spec);
            // Runs for both sources, so the requirement lines that Row built for the fallback
            // table are replaced here as well.
            Localize(rows);
            return rows;
        }

        static void Localize(List<SocietiesLevelInfo> rows)
        {
            if (rows == null)
                return;
            int maxLevel = MaxLevelOf(rows);
            for (int i = 0; i < rows.Count; ++i)
            {
                var r = rows[i];
                if (r == null)
                    continue;
                r.Title = Msg(r.TitleMsgID, r.Title);
                r.Subtitle = Msg(r.SubtitleMsgID, r.Subtitle);
                r.Requirement = BuildRequirement(r.Level, maxLevel, r.CumulativeExp);
            }
        }

        /// <summary>
        /// A non-positive ID or an empty lookup returns the fallback; found text has literal
        /// backslash-n sequences turned into line breaks.
        /// </summary>
        public static string Msg(int msgID, string fallback)
        {
            if (msgID <= 0)
                return fallback;
            string text = LocalizationMGR.Inst?.GetLocalizedString(msgID.ToString());
            if (string.IsNullOrEmpty(text))
                return fallback;
            return text.Replace("\\n", "\n");
        }

        /// <summary>
        /// Walks the spec in its given order; prev is just the preceding spec row and only marks
        /// the first row. Message IDs come from the spec when positive, else from the level 1 to 8
        /// defaults. Example: a level 9 row with no spec IDs gets ID 0 for both, so its derived
        /// text is kept.
        /// </summary>
        private static List<SocietiesLevelInfo> BuildFromSpec(List<ClubUpLvClass> spec)
        {
            var fallback = CreateFallback();
            var byLevel = new Dictionary<int, SocietiesLevelInfo>(fallback.Count);
            for (int i = 0; i < fallback.Count; ++i)
                byLevel[fallback[i].Level] = fallback[i];

            var result = new List<SocietiesLevelInfo>(spec.Count);
            for (int i = 0; i < spec.Count; ++i)
            {
                var cur = spec[i];
                var prev = i > 0 ? spec[i - 1] : null;
                byLevel.TryGetValue(cur.CLUB_LEVEL, out var fb);

                int titleID = cur.TITLE_MSG_ID > 0 ? cur.TITLE_MSG_ID : DefaultTitleMsgID(cur.CLUB_LEVEL);
                int subtitleID = cur.SUBTITLE_MSG_ID > 0 ? cur.SUBTITLE_MSG_ID : DefaultSubtitleMsgID(cur.CLUB_LEVEL);

                result.Add(new SocietiesLevelInfo
                {
                    Level = cur.CLUB_LEVEL,
                    CumulativeExp = cur.EXP_TOTAL,
                    TitleMsgID = titleID,
                    SubtitleMsgID = subtitleID,
                    Title = fb != null ? fb.Title : DeriveTitle(cur, prev),
                    Subtitle = fb != null ? fb.Subtitle : DeriveSubtitle(cur, prev),
                });
            }
            return result;
        }

        // 等級 1…8 對應標題 MSG_ID，超出範圍回 0
        static int DefaultTitleMsgID(int level)
        {
            if (level < 1 || level > 8)
                return 0;
            return MsgTitleBase + level - 1;
        }

        // 等級 1…8 對應簡述 MSG_ID，超出範圍回 0
        static int DefaultSubtitleMsgID(int level)
        {
            if (level < 1 || level > 8)
                return 0;
            return MsgSubtitleBase + level - 1;
        }

        /// <summary>
        /// No requirement on level 1 or on the highest level present. Example: level 3 with 70000
        /// fills the template with "70,000".
        /// </summary>
        static string BuildRequirement(int level, int maxLevel, long expTotal)
        {
            if (level <= 1)
                return string.Empty;
            if (maxLevel > 0 && level >= maxLevel)
                return string.Empty;
            return SafeFormat(Msg(MsgRequireExp, TxtRequireExp), expTotal.ToString("N0", CultureInfo.InvariantCulture));
        }

        static int MaxLevelOf(List<SocietiesLevelInfo> rows)
        {
            int max = 0;
            if (rows == null)
                return max;
            for (int i = 0; i < rows.Count; ++i)
            {
                if (rows[i] != null && rows[i].Level > max)
                    max = rows[i].Level;
            }
            return max;
        }

        // 文案佔位符數量跟表走，與 C# 的 {0} 格式不一致時會拋 FormatException；壞了就原樣輸出方便找表。
        static string SafeFormat(string format, params object[] args)
        {
            // An empty template gives empty output without attempting to format.
            if (string.IsNullOrEmpty(format))
                return string.Empty;
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                UnityEngine.Debug.LogError("[Societies] 升級需求模板的佔位符有誤，原字串照出：" + format);
                return format;
            }
        }

        /// <summary>
        /// A level counts as an exchange-slot level when ClubSettingTable returns a segment index
        /// of 0 or more for it.
        /// </summary>
        static bool IsExchangeSlotLevel(int clubLevel)
        {
            var setting = ClubSettingTable.Inst;
            if (setting == null)
                return false;
            return setting.FindExchangeSlotSegmentByClubLevel(clubLevel) >= 0;
        }

        /// <summary>
        /// Returns the plan level of the first row tied to this club level, or 0 when no row
        /// matches or the table is missing.
        /// </summary>
        static int PlanLevelUnlockedAt(int clubLevel)
        {
            var rows = ClubPlanUpLvTable.Inst?.GetAll();
            if (rows == null)
                return 0;
            for (int i = 0; i < rows.Count; ++i)
            {
                if (rows[i] != null && rows[i].CLUB_LEVEL == clubLevel)
                    return rows[i].CLUB_PLAN_LEVEL;
            }
            return 0;
        }

        /// <summary>
        /// The first spec row always gets the core title. Later rows prefer the exchange-slot
        /// title, then the plan title, then the dash placeholder.
        /// </summary>
        static string DeriveTitle(ClubUpLvClass row, ClubUpLvClass prev)
        {
            if (prev == null)
                return TxtCoreTitle;
            if (IsExchangeSlotLevel(row.CLUB_LEVEL))
                return TxtSlotTitle;
            if (PlanLevelUnlockedAt(row.CLUB_LEVEL) > 0)
                return TxtPlanTitle;
            return TxtNoUnlock;
        }

        /// <summary>
        /// Uses the same priority as DeriveTitle, placing the slot count after that segment or the
        /// unlocked plan level into the matching template.
        /// </summary>
        static string DeriveSubtitle(ClubUpLvClass row, ClubUpLvClass prev)
        {
            if (prev == null)
                return TxtCoreSub;

            var setting = ClubSettingTable.Inst;
            int slotSeg = setting != null ? setting.FindExchangeSlotSegmentByClubLevel(row.CLUB_LEVEL) : -1;
            if (slotSeg >= 0)
                return SafeFormat(TxtSlotUp, setting.GetExchangeSlotsAfter(slotSeg));

            int planLevel = PlanLevelUnlockedAt(row.CLUB_LEVEL);
            if (planLevel > 0)
                return SafeFormat(TxtPlanCap, planLevel);

            return TxtNoUnlock;
        }

        /// <summary>
        /// Fixed eight levels with cumulative EXP from 0 to 1,050,000. It is used whole when the
        /// spec is empty, and per level as the default text for spec rows.
        /// </summary>
        public static List<SocietiesLevelInfo> CreateFallback()
        {
            var rows = new List<SocietiesLevelInfo>();
            rows.Add(Row(1, 0, TxtCoreTitle, "派遣、小王、週王、社團商店與技能交換全面開放。\n技能交換初始開放 3 個欄位。"));
            rows.Add(Row(2, 20000, "解鎖社團計畫", "可花費社團經費將社團計畫升級，開放造型貨幣計畫。"));
            rows.Add(Row(3, 70000, "解鎖金幣計畫", "可花費社團經費將社團計畫升級，開放金幣計畫。"));
            rows.Add(Row(4, 150000, TxtSlotTitle, "可花費社團經費將技能交換欄位擴充至 4 格。"));
            rows.Add(Row(5, 280000, "解鎖 R 靈感碎片計畫", "可花費社團經費將社團計畫升級，開放 R 靈感碎片計畫。"));
            rows.Add(Row(6, 480000, "解鎖 SR 靈感碎片計畫", "可花費社團經費將社團計畫升級，開放 SR 靈感碎片計畫。"));
            rows.Add(Row(7, 750000, "技能交換再次擴充", "可花費社團經費將技能交換欄位擴充至 5 格。"));
            rows.Add(Row(8, 1050000, "解鎖鑽石計畫", "可花費社團經費將社團計畫升級，開放鑽石計畫。"));
            return rows;
        }

        /// <summary>
        /// The requirement here uses the untranslated template and is left empty on level 1 and on
        /// FallbackMaxLevel; Localize later rebuilds it using the actual highest level.
        /// </summary>
        static SocietiesLevelInfo Row(int level, long expTotal, string title, string subtitle)
        {
            return new SocietiesLevelInfo
            {
                Level = level,
                CumulativeExp = expTotal,
                TitleMsgID = DefaultTitleMsgID(level),
                SubtitleMsgID = DefaultSubtitleMsgID(level),
                Title = title,
                Subtitle = subtitle,
                Requirement = level > 1 && level < FallbackMaxLevel
                    ? SafeFormat(TxtRequireExp, expTotal.ToString("N0", CultureInfo.InvariantCulture))
                    : string.Empty,
            };
        }
    }
}
