/*
 * Turns ClubPrizes table groups into preview data. RankRows makes one row per table entry with its
 * rank badge, a mine flag and the awards from its prize setting. BuildRank shows a single list of
 * rank rows. BuildEvaluation adds grade tiles and rank bonus rows, then sums the player's grade
 * and bonus awards into a total. Every award list comes from AwardsOf, which resolves the row's
 * PRIZE_ID through PrizeTable.
 */
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>Builds the society reward previews from the ClubPrizes table: week boss rank rewards, and evaluation grade plus rank bonus rewards.</summary>
    public static class SocietiesRewardPreviewDefine
    {
        private const string TxtRankTitle = "週王排名獎勵";
        private const string TxtLastWeek = "上週結算";
        private const string TxtThisWeek = "本週預覽";
        private const string TxtEvalTitle = "社團評價獎勵";
        private const string TxtMyRank = "本社排名";
        private const string TxtNoRank = "未上榜";
        private const string TxtGradeHeader = "評價獎勵";
        private const string TxtBonusHeader = "排名加成";
        private const string TxtSummaryHead = "預計可得";
        private const string TxtNothing = "暫無獎勵";
        private static readonly string[] Grades = { "D", "C", "B", "A", "S" };

        public static SocietiesRewardPreviewData BuildRank(int myRank, bool isPreviousWeek)
        {
            // False asks for Medal or Range styles instead of Bonus.
            var rows = RankRows(ClubPrizeTable.GroupRank, myRank, false);
            // When the club is unranked, or no range holds the rank, mine is null and the current
            // awards are empty. Otherwise Current shares the row's own award list.
            var mine = rows.Find(r => r.IsMine);
            return new SocietiesRewardPreviewData
            {
                Title = TxtRankTitle,
                SubTitle = isPreviousWeek ? TxtLastWeek : TxtThisWeek,
                Current = new SocietiesRewardPreviewCurrent
                {
                    Head = TxtMyRank,
                    Line1 = RankText(myRank),
                    Awards = mine != null ? mine.Awards : new List<SocietiesAwardInfo>()
                },
                Sections = { new SocietiesRewardPreviewSection { Rows = rows } }
            };
        }

        public static SocietiesRewardPreviewData BuildEvaluation(string grade, int myRank, int clubTotal)
        {
            var gradeRows = new List<SocietiesRewardPreviewRow>();
            // One tile is made per evaluation row, in the order the table returns them.
            foreach (ClubPrizeClass row in ClubPrizeTable.Inst.FindByGroup(ClubPrizeTable.GroupEval))
            {
                // A TIER from 1 to 5 maps to a letter, so 1 gives D and 5 gives S. A TIER outside
                // that range, such as 6, shows as the number itself.
                string badge = row.TIER >= 1 && row.TIER <= Grades.Length ? Grades[row.TIER - 1] : row.TIER.ToString();
                // The match ignores case, so grade "a" marks the A tile; a null or empty grade
                // marks no tile.
                gradeRows.Add(new SocietiesRewardPreviewRow
                {
                    Style = SocietiesRewardPreviewRowStyle.Grade,
                    Badge = badge,
                    IsMine = string.Equals(badge, grade, System.StringComparison.OrdinalIgnoreCase),
                    Awards = AwardsOf(row)
                });
            }
            var bonusRows = RankRows(ClubPrizeTable.GroupEvalRank, myRank, true);
            // Only the first matching row counts. Its award list is shared with the summary, not
            // copied.
            var gradeAwards = gradeRows.Find(r => r.IsMine)?.Awards ?? new List<SocietiesAwardInfo>();
            var bonusAwards = bonusRows.Find(r => r.IsMine)?.Awards ?? new List<SocietiesAwardInfo>();
            var total = new List<SocietiesAwardInfo>();
            // Grade and bonus awards are merged by type and target. For example, 100 of an item
            // from the grade plus 50 of the same item from the bonus give one total entry of 150.
            foreach (var award in gradeAwards) Add(total, award);
            foreach (var award in bonusAwards) Add(total, award);
            // A subtitle for rank 3 among 20 clubs reads 第 3 名 / 20. When clubTotal is 0 or less,
            // only the rank text is shown.
            return new SocietiesRewardPreviewData
            {
                Title = TxtEvalTitle,
                SubTitle = clubTotal > 0 ? $"{RankText(myRank)} / {clubTotal}" : RankText(myRank),
                Summary = new SocietiesRewardPreviewSummary
                {
                    Head = TxtSummaryHead,
                    EmptyText = total.Count == 0 ? TxtNothing : string.Empty,
                    GradeLabel = string.IsNullOrEmpty(grade) ? TxtGradeHeader : $"{TxtGradeHeader} {grade}",
                    BonusLabel = TxtBonusHeader,
                    TotalLabel = TxtSummaryHead,
                    GradeAwards = gradeAwards,
                    BonusAwards = bonusAwards,
                    TotalAwards = total
                },
                Sections =
                {
                    new SocietiesRewardPreviewSection { Header = TxtGradeHeader, AsTiles = true, Rows = gradeRows },
                    new SocietiesRewardPreviewSection { Header = TxtBonusHeader, Rows = bonusRows }
                }
            };
        }

        private static List<SocietiesRewardPreviewRow> RankRows(string group, int myRank, bool bonus)
        {
            var rows = new List<SocietiesRewardPreviewRow>();
            foreach (ClubPrizeClass row in ClubPrizeTable.Inst.FindByGroup(group))
            {
                // A row covers a single rank when RANK_FROM equals RANK_TO, such as 1 to 1, and a
                // range otherwise, such as 4 to 10.
                bool single = row.RANK_FROM == row.RANK_TO;
                // Bonus rows always take the Bonus style. Otherwise ranks 1 to 3 on their own
                // become medals and everything else is a range, so a 1 to 1 row shows badge 1 and
                // a 4 to 10 row shows 4-10. A rank of 0 or below never marks a row as mine.
                rows.Add(new SocietiesRewardPreviewRow
                {
                    Style = bonus ? SocietiesRewardPreviewRowStyle.Bonus
                        : single && row.RANK_FROM <= 3 ? SocietiesRewardPreviewRowStyle.Medal : SocietiesRewardPreviewRowStyle.Range,
                    Rank = row.RANK_FROM,
                    Badge = single ? row.RANK_FROM.ToString() : $"{row.RANK_FROM}-{row.RANK_TO}",
                    IsMine = myRank > 0 && myRank >= row.RANK_FROM && myRank <= row.RANK_TO,
                    Awards = AwardsOf(row)
                });
            }
            return rows;
        }

        /// <summary>
        /// Any rank of 0 or below is shown as not ranked.
        /// </summary>
        private static string RankText(int rank) => rank > 0 ? $"第 {rank} 名" : TxtNoRank;

        private static List<SocietiesAwardInfo> AwardsOf(ClubPrizeClass row)
        {
            var result = new List<SocietiesAwardInfo>();
            // A PRIZE_ID of 0 or below, or a missing PrizeTable instance, gives an empty list.
            var prize = row != null && row.PRIZE_ID > 0 ? PrizeTable.Inst?.FindDataByID(row.PRIZE_ID) : null;
            if (prize?.PRIZE_SETTING == null) return result;
            foreach (var item in prize.PRIZE_SETTING)
                if (item != null)
                    result.Add(new SocietiesAwardInfo { PrizeType = item.PRIZE_TYPE, TargetID = item.TARGET_ID, Amount = item.QUANTITY });
            return result;
        }

        private static void Add(List<SocietiesAwardInfo> total, SocietiesAwardInfo award)
        {
            // Entries are keyed on PrizeType plus TargetID. A new key is stored as a copy, so
            // adding to it later leaves the source lists untouched.
            var same = total.Find(a => a.PrizeType == award.PrizeType && a.TargetID == award.TargetID);
            if (same != null) same.Amount += award.Amount;
            else total.Add(new SocietiesAwardInfo { PrizeType = award.PrizeType, TargetID = award.TargetID, Amount = award.Amount });
        }
    }
}
