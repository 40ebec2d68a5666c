/*
 * Holds serializable reply shapes for four kinds of weekly prize record, each carrying e, s,
 * ErrString and a Records list, plus helpers that turn a reply into the week IDs still claimable.
 * Every helper skips null rows, week IDs of zero or less and the current week. It keeps weeks
 * whose record has IsDone set and IsGeted clear, and returns them sorted ascending by an in-place
 * insertion sort. CurrentWeekID reads the cached week boss info and gives 0 without it; since
 * non-positive weeks are already skipped, passing 0 excludes no week.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    [Serializable]
    public class SocietiesWeekBossPrizeRecordInfo
    {
        public int e;
        public string s = "";
        public string ErrString = "";
        public List<SocietiesWeekBossPrizePast> Records = new List<SocietiesWeekBossPrizePast>();
    }

    [Serializable]
    public class SocietiesRankPrizeRecord
    {
        public long WeekID;
        public long ClubID;
        public int Rank;
        public long PrizeID;
        public bool IsDone;
        public bool IsGeted;
    }

    [Serializable]
    public class SocietiesRankPrizeRecordInfo
    {
        public int e;
        public string s = "";
        public string ErrString = "";
        public List<SocietiesRankPrizeRecord> Records = new List<SocietiesRankPrizeRecord>();
    }

    [Serializable]
    public class SocietiesPlanPrizeRecord
    {
        public long WeekID;
        public long PlanPrizeID;
        public bool IsDone;
        public bool IsGeted;
    }

    [Serializable]
    public class SocietiesPlanPrizeRecordInfo
    {
        public int e;
        public string s = "";
        public string ErrString = "";
        public List<SocietiesPlanPrizeRecord> Records = new List<SocietiesPlanPrizeRecord>();
    }

    [Serializable]
    public class SocietiesEvaluationPrizeRecord
    {
        public long WeekID;
        public long ClubID;
        public int Rank;
        public int ClubTotal;
        public int Percent;
        public string Grade = "";
        public long GradePrizeID;
        public long RankPrizeID;
        public bool IsDone;
        public bool IsGeted;
    }

    [Serializable]
    public class SocietiesEvaluationPrizeRecordInfo
    {
        public int e;
        public string s = "";
        public string ErrString = "";
        public List<SocietiesEvaluationPrizeRecord> Records = new List<SocietiesEvaluationPrizeRecord>();
    }

    // Prize-record helpers. Claim rule: IsDone && !IsGeted && WeekID != current WeekID.
    // Result weeks are sorted ascending.
    public static class SocietiesPrizeRecordDefine
    {
        public static List<long> ClaimableMilestoneWeeks(SocietiesWeekBossPrizeRecordInfo record, long currentWeekID)
        {
            List<long> weeks = new List<long>();
            if (record == null || record.Records == null) return weeks;
            for (int i = 0; i < record.Records.Count; i++)
            {
                SocietiesWeekBossPrizePast row = record.Records[i];
                // Rows with a null List are skipped as well.
                if (row == null || row.WeekID <= 0 || row.WeekID == currentWeekID || row.List == null) continue;
                for (int j = 0; j < row.List.Count; j++)
                {
                    SocietiesWeekBossPrizeItem item = row.List[j];
                    // A week qualifies if any one item in its List is done and not IsGeted; the
                    // break adds each row's week at most once.
                    if (item != null && item.IsDone && !item.IsGeted)
                    {
                        weeks.Add(row.WeekID);
                        break;
                    }
                }
            }
            SortAscending(weeks);
            return weeks;
        }

        public static List<long> ClaimableRankWeeks(SocietiesRankPrizeRecordInfo record, long currentWeekID)
        {
            List<long> weeks = new List<long>();
            if (record == null || record.Records == null) return weeks;
            for (int i = 0; i < record.Records.Count; i++)
            {
                SocietiesRankPrizeRecord row = record.Records[i];
                if (row == null || row.WeekID <= 0 || row.WeekID == currentWeekID) continue;
                // Contains keeps each week once even when several rows share the same WeekID.
                if (row.IsDone && !row.IsGeted && !weeks.Contains(row.WeekID)) weeks.Add(row.WeekID);
            }
            SortAscending(weeks);
            return weeks;
        }

        public static List<long> ClaimablePlanWeeks(SocietiesPlanPrizeRecordInfo record, long currentWeekID)
        {
            List<long> weeks = new List<long>();
            if (record == null || record.Records == null) return weeks;
            for (int i = 0; i < record.Records.Count; i++)
            {
                SocietiesPlanPrizeRecord row = record.Records[i];
                if (row == null || row.WeekID <= 0 || row.WeekID == currentWeekID) continue;
                // Same rule as the rank records: one entry per qualifying week.
                if (row.IsDone && !row.IsGeted && !weeks.Contains(row.WeekID)) weeks.Add(row.WeekID);
            }
            SortAscending(weeks);
            return weeks;
        }

        public static List<long> ClaimableEvaluationWeeks(SocietiesEvaluationPrizeRecordInfo record, long currentWeekID)
        {
            List<long> weeks = new List<long>();
            if (record == null || record.Records == null) return weeks;
            for (int i = 0; i < record.Records.Count; i++)
            {
                SocietiesEvaluationPrizeRecord row = record.Records[i];
                if (row == null || row.WeekID <= 0 || row.WeekID == currentWeekID) continue;
                // Same rule again; Grade, Rank and the prize IDs play no part in claimability.
                if (row.IsDone && !row.IsGeted && !weeks.Contains(row.WeekID)) weeks.Add(row.WeekID);
            }
            SortAscending(weeks);
            return weeks;
        }

        public static long CurrentWeekID()
        {
            SocietiesWeekBossInfo info = SocietiesCache.WeekBoss;
            // Passing this as currentWeekID keeps the running week out of the results.
            return info != null ? info.WeekID : 0L;
        }

        private static void SortAscending(List<long> weeks)
        {
            // Insertion sort in place: [5, 3, 4] becomes [3, 5, 4] after the first pass and [3, 4,
            // 5] after the second.
            for (int i = 1; i < weeks.Count; i++)
            {
                long value = weeks[i];
                int j = i - 1;
                while (j >= 0 && weeks[j] > value)
                {
                    weeks[j + 1] = weeks[j];
                    j--;
                }
                weeks[j + 1] = value;
            }
        }
    }
}
