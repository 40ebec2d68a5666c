/*
 * Serializable data for a week-boss ranking response. The response holds the caller's own rank,
 * damage, runs and prize flags, one row per ranked player, and reward brackets, each with its own
 * award list.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>週王單次排行榜單列</summary>
    [System.Serializable]
    public class SocietiesWeekBossRankRowInfo
    {
        public int Rank;                 // 1-based
        public long PlayerID;
        public long ClubID;
        public int Icon;
        public int IconFrame;
        public int BadgeID;
        public long RankDamage;
        public int Runs;
        public long DefeatedWeekBossID;
        public int BestLevel;
        public bool TargetCleared;
        /// <summary>
        /// String fields start empty and list fields start as empty lists, so a newly constructed
        /// object holds no null there until something assigns one.
        /// </summary>
        public string Nickname = "";
        public string Account = "";
        public string AvatarUrl = "";
    }

    /// <summary>週王各區間獎勵</summary>
    [System.Serializable]
    public class SocietiesWeekBossRankRewardInfo
    {
        public int RankType;             // WeekBossRankType
        public int RankFrom;
        public int RankTo;
        public int Percent;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    /// <summary>週王單次排行榜回應</summary>
    [System.Serializable]
    public class SocietiesWeekBossRankListInfo
    {
        public int e;                                       // 0=OK
        public string ErrString = "";
        public string s = "";
        public int RankType;                                // WeekBossRankType
        public int MyRank;
        public long MyDamage;
        public int MyPercent;
        public int JoinCount;
        public bool MyQualified;
        public long UpdateTime;
        public long WeekEndTime;
        public long ServerNow;
        public long MinRuns;
        public int MyRuns;
        public bool MyTargetCleared;
        public long WeekID;
        public int WeekOffset;                              // 0 = 本週
        public bool MyPrizeGeted;
        public bool MyPrizeCanGet;

        public List<SocietiesWeekBossRankRowInfo> List = new List<SocietiesWeekBossRankRowInfo>();
        public List<SocietiesWeekBossRankRewardInfo> RewardList = new List<SocietiesWeekBossRankRewardInfo>();
    }
}
