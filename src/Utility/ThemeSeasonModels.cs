/*
 * Plain data holders for season event replies: per-mission progress, milestone point totals, the
 * event reply that maps mission IDs to progress, and the claim reply with its reward text.
 */
using System.Collections.Generic;

namespace Utility
{
    public class SeasonMissionProgress
    {
        public int Progress;
        public int TodayCount;
        public bool Claimed;
    }

    public class ThemeMilestoneProgress
    {
        public int MyPoint;
        public int TodayPoint;
        public int ClubPoint;
        public int ClubTarget;

        public int EffectiveMembers;

        public Dictionary<int, int> SourceToday = new Dictionary<int, int>();

        public int ClubPercent
        {
            get
            {
                // A target of 0 or less gives 0, which avoids dividing by zero. The multiply is
                // done in long so it cannot overflow int, and the result is truncated and capped,
                // so 450 of 1000 gives 45 and 1500 of 1000 gives 100.
                if (ClubTarget <= 0)
                    return 0;
                return System.Math.Min(100, (int)(ClubPoint * 100L / ClubTarget));
            }
        }
    }

    public class ThemeSeasonEventReply
    {
        public bool Ok;
        public string Error;
        public bool IsClubMember;
        public ThemeMilestoneProgress Milestone;
        /// <summary>
        /// Keyed by mission ID; GetProgress reads from it and uses zeroed progress for any ID that
        /// is missing.
        /// </summary>
        public Dictionary<int, SeasonMissionProgress> Missions = new Dictionary<int, SeasonMissionProgress>();
    }

    public class ThemeSeasonClaimReply
    {
        public bool Ok;
        public string Error;
        public string RewardText;
    }
}
