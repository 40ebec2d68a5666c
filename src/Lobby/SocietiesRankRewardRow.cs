/*
 * Builds reward-tier rows from tier info. From fills the tier and award text through the define
 * helpers and sets IsMine through IsHit. Percent tiers compare the player's percent against the
 * tier's cap. Rank tiers check the rank range, and open-ended tiers have no upper bound.
 */
namespace Lobby
{
    /// <summary>
    /// 經營競賽獎勵排名榜的列資料
    /// </summary>
    public class SocietiesRankRewardRow
    {
        public string Tier = string.Empty;      // 排名區間文字
        public string Award = string.Empty;     // 獎勵文字
        public bool IsMine;                     // 自己是否落在此區間

        private const int PercentRankType = 2;  // 百分比排名區間

        /// <summary>組獎勵區間列</summary>
        public static SocietiesRankRewardRow From(SocietiesWeekBossRankRewardInfo info, int myRank, int myPercent)
        {
            if (info == null) return null;
            return new SocietiesRankRewardRow
            {
                Tier = SocietiesWeekBossRankDefine.TierText(info),
                Award = SocietiesAwardInfo.Label(info.Awards),
                IsMine = IsHit(info, myRank, myPercent),
            };
        }

        /// <summary>自己的名次/百分比是否落在此區間</summary>
        private static bool IsHit(SocietiesWeekBossRankRewardInfo info, int myRank, int myPercent)
        {
            // A rank of zero or less counts as unranked, so no tier matches, percent tiers
            // included.
            if (myRank <= 0) return false;
            if (info.RankType == PercentRankType)
                return myPercent > 0 && info.Percent > 0 && myPercent <= info.Percent;
            if (SocietiesWeekBossRankDefine.IsOpenEndTier(info))
                return myRank >= info.RankFrom;
            // For example, RankFrom 4 and RankTo 10 match ranks 4 to 10 inclusive.
            return myRank >= info.RankFrom && myRank <= info.RankTo;
        }
    }
}
