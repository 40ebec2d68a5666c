using System;

namespace Utility
{
    /// <summary>The local player's club race group result of one run, read from the table finish packet.</summary>
    [Serializable]
    public class ClubRaceGroupResult
    {
        public long ResultID;
        /// <summary>See ClubRaceGroupOutcome.</summary>
        public int Outcome;
        public int Pace;
        public long MatchM;
        public long ContribDelta;
        public long RoundNetBefore;
        public long RoundNetAfter;
        public long RoundContribAfter;
        public long ClubRoundM;
        public int ClubRankBefore;
        public int ClubRankAfter;
        public int MedalAdd;
        public int RunsLeft;
        public bool RunRefunded;
        public bool IsValid;

        public bool IsRankChanged => ClubRankBefore != ClubRankAfter;
    }
}
