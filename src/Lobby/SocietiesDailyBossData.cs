/*
 * Holds the server's daily boss data, one record per boss run. The run counts and lookups are
 * computed from the records. A record counts as joined when its StartTime is nonzero. Free runs
 * left is the cap minus joined records, never below zero. The cap is the larger of the club
 * setting and MinarDailyFree.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lobby
{

    [Serializable]
    public class SocietiesDailyBossInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesDailyBossRecord> List = new List<SocietiesDailyBossRecord>();

        /// <summary>當日已參與筆數</summary>
        public int RunsUsed
        {
            get
            {
                // A null list counts as zero runs.
                if (List == null) return 0;

                var count = 0;
                for (int i = 0; i < List.Count; i++)
                {
                    // Each joined record counts once, so two runs against the same boss count as
                    // two.
                    if (List[i] != null && List[i].Joined) count++;
                }
                return count;
            }
        }

        public bool JoinedToday => RunsUsed > 0;

        /// <summary>
        /// True while joined records are fewer than the free cap.
        /// </summary>
        public bool HasRuns => FreeRunsLeft > 0;

        /// <summary>當日剩餘免費次數</summary>
        public int FreeRunsLeft => Math.Max(0, FreeRunsMax - RunsUsed);

        /// <summary>當日免費次數上限：社團設定與 MinarDailyFree 取大者</summary>
        public int FreeRunsMax => Math.Max(Utility.Singleton.Singleton<Utility.ClubSettingTable>.Inst?.Setting?.MINOR_DAILY_FREE ?? 0, MinarDailyFree);

        /// <summary>
        /// Used in FreeRunsMax; the result is this value when the club setting is missing or
        /// smaller.
        /// </summary>
        public int MinarDailyFree;

        /// <summary>
        /// Example: cap 3 with one joined record gives "2/3".
        /// </summary>
        public string RunsLabel => $"{FreeRunsLeft}/{FreeRunsMax}";  // 今日可免費 X/Y

        public long DailyResetTime;

        public bool IsBossJoined(long bossID)
        {
            var record = FindRecord(bossID);
            return record != null && record.Joined;
        }

        /// <summary>同 Boss 中 StartTime 最新的記錄</summary>
        public SocietiesDailyBossRecord FindRecord(long bossID)
        {
            if (List == null) return null;

            SocietiesDailyBossRecord latest = null;
            for (int i = 0; i < List.Count; i++)
            {
                var record = List[i];
                if (record == null || record.DayBossID != bossID) continue;
                // The later StartTime wins; on equal times, the earlier record in the list is
                // kept.
                if (latest == null || record.StartTime > latest.StartTime) latest = record;
            }
            return latest;
        }

        /// <summary>同 Boss 的所有記錄</summary>
        public List<SocietiesDailyBossRecord> FindRecords(long bossID)
        {
            var results = new List<SocietiesDailyBossRecord>();
            if (List == null) return results;

            for (int i = 0; i < List.Count; i++)
            {
                if (List[i] != null && List[i].DayBossID == bossID)
                    results.Add(List[i]);
            }
            return results;
        }

        /// <summary>
        /// True whenever the list has any record, joined or not.
        /// </summary>
        public bool IsOpen => List != null && List.Count > 0;
    }
    [Serializable]
    public class SocietiesDailyBossRecord
    {
        public long DayBossID;                              // ID
        public long StartTime;  // 0 = 未挑戰
        /// <summary>
        /// Any nonzero StartTime counts as joined.
        /// </summary>
        public bool Joined => StartTime != 0;               // 記錄是否已挑戰
        public bool HasGrade => !string.IsNullOrEmpty(Grade);

        public string Grade = string.Empty;                 // 評級成績
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();

        public bool HasAwards => Awards != null && Awards.Count > 0;
    }
}
