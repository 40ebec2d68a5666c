/*
 * Holds one milestone tier's data and derives its display state. StateOf checks in order, so Geted
 * wins over everything. Example: reached and not claimed gives Reached when weekCanRedeem is
 * false, and Redeemable when it is true.
 */
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>里程碑档位。</summary>
    [System.Serializable]
    public class SocietiesMilestoneInfo
    {
        public int Tier;
        public long TargetDamage;
        public bool Reached;
        public bool Geted;
        public long ClubPrizeID;
        public bool IsCompleteVariant;

        /// <summary>可领（已达成且未领取）。</summary>
        public bool Redeemable => Reached && !Geted;

        /// <summary>按领取状态与本周是否可领计算 UI 状态。</summary>
        public SocietiesMilestoneState StateOf(bool weekCanRedeem)
        {
            if (Geted) return SocietiesMilestoneState.Geted;
            if (!Reached) return SocietiesMilestoneState.NotReached;
            if (!weekCanRedeem) return SocietiesMilestoneState.Reached;
            return SocietiesMilestoneState.Redeemable;
        }
        /// <summary>本档应显示的奖品列表。</summary>
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
