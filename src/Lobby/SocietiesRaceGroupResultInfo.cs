/*
 * Serializable data shapes for the race-group season screens: one round's settlement, the season
 * ranking and board, the prize status with milestones, round claims and season prize tiers, the
 * prize record list, and the reply to a prize claim. The five top-level reply classes are the
 * payloads that SocietiesRaceGroupSeasonEvent carries, and SocietiesRaceGroupSeasonDefine turns
 * their rows into display text. String fields start empty and lists start as new empty lists,
 * though that formatting code still checks lists and entries for null before reading them.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    // 一輪結算結果快照
    [Serializable]
    public class SocietiesRaceGroupRoundResultInfo
    {
        public int e;
        public long SeasonID;
        public int Round;
        public bool IsFinal;
        public bool IsAbsent;
        public int MyRank;
        public int MyPoint;
        public long MyRoundM;
        public int MyValidRuns;
        public bool Qualified;
        public int MyRosterState;
        public string ErrString = "";
        public string s = "";
        /// <summary>
        /// Each entry is one club row of the group; SocietiesRaceGroupSeasonDefine.UnitRow renders
        /// it and shows a dash when its Rank is zero or below.
        /// </summary>
        public List<SocietiesRaceGroupResultUnit> List = new List<SocietiesRaceGroupResultUnit>();
        /// <summary>
        /// Earlier rounds of this season, each rendered by SocietiesRaceGroupSeasonDefine.RoundRow.
        /// </summary>
        public List<SocietiesRaceGroupRoundBrief> PrevRounds = new List<SocietiesRaceGroupRoundBrief>();
    }

    // 結算名單單位（SocietiesRaceGroupUnit + 積分）
    [Serializable]
    public class SocietiesRaceGroupResultUnit : SocietiesRaceGroupUnit
    {
    }

    // 本季前幾輪的簡要成績
    [Serializable]
    public class SocietiesRaceGroupRoundBrief
    {
        /// <summary>
        /// IsUnregistered compares this against the round the club joined from, but only within the
        /// same season.
        /// </summary>
        public int Round;
        public int Rank;
        public int Point;
        public long RoundM;
        /// <summary>
        /// When true, RankText shows the absent tag instead of Rank, and RoundRow prints 0 points
        /// and 0 meters whatever Point and RoundM hold.
        /// </summary>
        public bool IsAbsent;
    }

    // 賽季排名
    [Serializable]
    public class SocietiesRaceGroupSeasonRankInfo
    {
        public int e;
        public long SeasonID;
        /// <summary>
        /// When neither TotalPoint nor SeasonRank is above zero, SummaryEmptyNote picks a
        /// not-joined or not-settled note in place of these numbers.
        /// </summary>
        public int TotalPoint;
        public int SeasonRank;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesRaceGroupSeasonRound> Rounds = new List<SocietiesRaceGroupSeasonRound>();
        public List<SocietiesRaceGroupBoardRow> Board = new List<SocietiesRaceGroupBoardRow>();
    }

    /// <summary>
    /// A brief row plus a round State: IsPastUnregistered treats State 0 as a candidate for
    /// unregistered, and SummaryEmptyNote looks for State equal to
    /// SocietiesRaceGroupRoundState.Settled.
    /// </summary>
    [Serializable]
    public class SocietiesRaceGroupSeasonRound : SocietiesRaceGroupRoundBrief
    {
        public int State;
    }

    // 賽季總榜一列
    [Serializable]
    public class SocietiesRaceGroupBoardRow
    {
        public long ClubID;
        public string Name = "";
        public int Badge;
        public List<int> RoundPoints = new List<int>();
        public int TotalPoint;
        public int Rank;
        public bool IsMine;
    }

    // 社團競速獎勵資訊
    [Serializable]
    public class SocietiesRaceGroupPrizeInfo
    {
        public int e;
        public long SeasonID;
        public int Round;
        public int MyValidRuns;
        public int QualNeed;
        public int RunPrizeCount;
        public bool SeasonQualified;
        public bool SeasonClubLocked;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesRaceGroupMilestone> Milestones = new List<SocietiesRaceGroupMilestone>();
        public List<SocietiesRaceGroupRoundClaim> RoundClaims = new List<SocietiesRaceGroupRoundClaim>();
        public List<bool> QualRounds = new List<bool>();
        public string SeasonClubName = "";
        public List<SocietiesRaceGroupSeasonPrize> SeasonPrizes = new List<SocietiesRaceGroupSeasonPrize>();
    }

    [Serializable]
    public class SocietiesRaceGroupMilestone
    {
        public long M;
        public int State;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    [Serializable]
    public class SocietiesRaceGroupRoundClaim
    {
        public int Round;
        public int State;
        public string ClaimKey = "";
    }

    [Serializable]
    public class SocietiesRaceGroupSeasonPrize
    {
        public int RankStart;
        public int RankEnd;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    // 社團競速獎勵紀錄
    [Serializable]
    public class SocietiesRaceGroupPrizeRecordInfo
    {
        public int e;
        public long SeasonID;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesRaceGroupPrizeRecord> Records = new List<SocietiesRaceGroupPrizeRecord>();
    }

    [Serializable]
    public class SocietiesRaceGroupPrizeRecord
    {
        public long SeasonID;
        public int Round;
        public long PrizeID;
        public long ClubID;
        public string Source = "";
        public string State = "";
    }

    // 領獎回應
    [Serializable]
    public class SocietiesRaceGroupPrizeGetInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
