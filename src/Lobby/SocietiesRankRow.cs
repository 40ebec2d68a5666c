/*
 * Holds one leaderboard row and builds it from three row shapes: week boss player rows, week boss
 * club rows and evaluation club rows. Each factory returns null for null input and fills the rank,
 * ID, name, sub line and value text. Each sets IsMine by comparing the row's ID with the caller's
 * own ID, and an own ID of 0 never matches. Only player rows set IsPlayer and Icon, which makes
 * the item actor show an avatar instead of a club badge.
 */
using Utility.Localization;

namespace Lobby
{
    /// <summary>
    /// 經營競賽榜的列資料（單一/比分公用）
    /// 排位型態兩欄計分分數則比分型態不計分
    /// </summary>
    public class SocietiesRankRow
    {
        public int Rank;                // 名次
        public long ID;                    // 俱樂部/玩家ID

        public string Name = string.Empty;             // 名稱
        public string Sub = string.Empty;              // 副資訊（Lv99 標準已完成）
        public string Value = string.Empty;            // 末欄數值
        public int BadgeID;             // 編成隊徽簽名
        public bool IsPlayer;           // 玩家
        public bool IsMine;             // 是否為自己
        public int Icon;                // 玩家圖

        /// <summary>
        /// Ranks 1 to 3 get the gold, silver and bronze or medal treatment; zero or negative ranks
        /// get none.
        /// </summary>
        public bool HasTopBadge => Rank >= 1 && Rank <= 3;

        private const string ClubLevelFormat = "Lv{0}";
        private const string NoGrade = "-";
        private const string EvaluationSubSeparator = " · ";
        private const string TargetClearedSeparator = " · ";

        /// <summary>組本週野王挑戰玩家榜列（副標為挑戰次數）</summary>
        public static SocietiesRankRow FromWeekBossMember(SocietiesWeekBossRankRowInfo info, long myPlayerID)
        {
            if (info == null) return null;
            return new SocietiesRankRow
            {
                Rank = info.Rank,
                ID = info.PlayerID,
                Name = info.Nickname,
                Sub = LocalizationMGR.FormatNamed(RunsFormat, info.Runs),
                Value = SocietiesBossDefine.DamageText(info.RankDamage),
                BadgeID = 0,
                Icon = info.Icon,
                IsPlayer = true,
                IsMine = myPlayerID != 0 && info.PlayerID == myPlayerID,
            };
        }

        private static string RunsFormat => SocietiesBossDefine.Msg(31160, "挑戰 {0} 次");

        /// <summary>組本週野王挑戰俱樂部榜列（副標為最高關卡與標準完成）</summary>
        public static SocietiesRankRow FromWeekBossClub(SocietiesWeekBossRankRowInfo info, long myClubID)
        {
            if (info == null) return null;
            // With the fallback texts, BestLevel 12 and a cleared target give "最高 Lv12 · 已完成標準討伐".
            // BestLevel 0 with a cleared target gives only the cleared text. Neither gives an
            // empty sub, which centres the name in the row.
            string sub = info.BestLevel > 0 ? string.Format(BestLevelFormat, info.BestLevel) : string.Empty;
            if (info.TargetCleared) sub = string.IsNullOrEmpty(sub) ? TargetClearedText : sub + TargetClearedSuffix;
            return new SocietiesRankRow
            {
                Rank = info.Rank,
                ID = info.ClubID,
                Name = info.Nickname,
                Sub = sub,
                Value = SocietiesBossDefine.DamageText(info.RankDamage),
                BadgeID = info.BadgeID,
                IsPlayer = false,
                IsMine = myClubID != 0 && info.ClubID == myClubID,
            };
        }

        private static string BestLevelFormat => SocietiesBossDefine.Msg(31100, "最高 Lv{0}");
        private static string TargetClearedText => SocietiesBossDefine.Msg(31101, "已完成標準討伐");
        private static string TargetClearedSuffix => TargetClearedSeparator + TargetClearedText;

        private static string GradeFormat => SocietiesReviewDefine.Localized("31509", "評級 {0}");

        private static string ScoreFormat => SocietiesReviewDefine.Localized("31604", "{0} 分");

        /// <summary>組評鑑榜列（NetRankRow）</summary>
        public static SocietiesRankRow FromEvaluation(SocietiesEvaluationRankRowInfo info, long myClubID)
        {
            if (info == null) return null;
            // A missing grade shows "-". For example, an empty Grade at level 3 gives "評級 - · Lv3"
            // with the fallback texts.
            string grade = string.IsNullOrEmpty(info.Grade) ? NoGrade : info.Grade;
            string sub = string.Format(GradeFormat, grade) + EvaluationSubSeparator
                         + string.Format(ClubLevelFormat, info.Level);
            return new SocietiesRankRow
            {
                Rank = info.Rank,
                ID = info.ClubID,
                Name = info.Name,
                Sub = sub,
                Value = string.Format(ScoreFormat, SocietiesReviewDefine.Num(info.TotalScore)),
                BadgeID = (int)info.BadgeID,
                IsPlayer = false,
                IsMine = myClubID != 0 && info.ClubID == myClubID,
            };
        }
    }
}
