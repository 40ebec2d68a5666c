/*
 * Declares the race season event codes, plus the claim, milestone, prize source, roster, round and
 * signup codes. Those codes are static classes of int constants rather than enums, so they are not
 * type-checked and any integer can be compared against them.
 */
namespace Lobby
{
    /// <summary>
    /// 飆速賽回合 / 賽季 / 獎勵 Canvas 事件類型
    /// </summary>
    public enum SocietiesRaceGroupSeasonEventType
    {
        // Canvas → 狀態機：打開/關閉 回合、賽季、獎勵 視窗
        OpenRound,
        CloseRound,
        OpenSeason,
        CloseSeason,
        OpenPrize,
        ClosePrize,

        // 狀態機 → Canvas：服務回應
        SetRoundResult,
        SetSeasonRank,
        SetPrizeInfo,
        SetPrizeGet,
        SetPrizeRecord,

        // 狀態機 → Canvas：服務失敗
        SeasonRankFailed,
        RoundResultFailed,
        PrizeRecordFailed,

        // Canvas → 狀態機：打開/關閉 賽道成員、賽道里程碑 子視窗
        OpenTrackMembers,
        OpenTrackMilestone,
        CloseTrackDetail,
        /// <summary>
        /// These codes continue the implicit numbering, so RoundResult is 17 and Error is 22.
        /// RoundResult is distinct from SetRoundResult at 6 despite the similar name.
        /// </summary>
        RoundResult,
        SeasonRank,
        Prize,
        PrizeGet,
        PrizeRecord,
        Error,
    }

    /// <summary>獎勵領取狀態</summary>
    public static class SocietiesRaceGroupClaimState
    {
        public const int NotSettled = 0;
        public const int Claimable = 1;
        public const int Claimed = 2;
        public const int NotQualified = 3;
        public const int Expired = 4;
    }

    /// <summary>里程碑狀態</summary>
    public static class SocietiesRaceGroupMilestoneState
    {
        public const int NotReached = 0;
        public const int ReachedPending = 1;
        public const int Granted = 2;
    }

    /// <summary>獎勵來源</summary>
    public static class SocietiesRaceGroupPrizeSource
    {
        /// <summary>
        /// Prize source codes start at 1, so 0 matches no source. Every other constant set here
        /// starts at 0.
        /// </summary>
        public const int RoundMilestone = 1;
        public const int RoundRank = 2;
        public const int SeasonRank = 3;
        public const int SeasonQualify = 4;
    }

    /// <summary>名冊狀態</summary>
    public static class SocietiesRaceGroupRosterState
    {
        public const int Unknown = 0;
        public const int InRoster = 1;
        public const int CanJoin = 2;
        public const int Blocked = 3;
        public const int Left = 4;
    }

    /// <summary>回合狀態</summary>
    public static class SocietiesRaceGroupRoundState
    {
        public const int NotStarted = 0;
        public const int InProgress = 1;
        public const int Settled = 2;
    }

    /// <summary>報名狀態</summary>
    public static class SocietiesRaceGroupSignupState
    {
        public const int NotOpen = 0;
        public const int Unregistered = 1;
        public const int Registered = 2;
    }
}
