using System;

namespace Lobby
{
    /// <summary>排名表一列的資料。</summary>
    [Serializable]
    public class SocietiesRankInfo
    {
        /// <summary>前幾名顯示名次徽章。</summary>
        public const int TopBadgeRank = 3;

        /// <summary>名次。</summary>
        public int Rank;
        /// <summary>公會號碼。</summary>
        public long ClubID;
        /// <summary>公會名稱。</summary>
        public string Name;
        /// <summary>公會徽章。</summary>
        public long BadgeID;
        /// <summary>公會等級。</summary>
        public int Level;
        /// <summary>公會目前成員數。</summary>
        public int MemberCount;
        /// <summary>公會積分。</summary>
        public long ClubScore;
        /// <summary>公會戰力。</summary>
        public long ClubPower;
        /// <summary>公會加入方式。</summary>
        public SocietiesJoinType JoinType;
        /// <summary>申請加入的積分門檻。</summary>
        public long ScoreThreshold;
        /// <summary>會長暱稱。</summary>
        public string MasterNickname;
        /// <summary>申請狀態。</summary>
        public SocietiesApplyState ApplyState;

        /// <summary>公會成員上限。</summary>
        public int MemberMax = 30;

        /// <summary>成員數顯示文字（目前/上限）。</summary>
        public string MemberLabel => $"{MemberCount}/{MemberMax}";

        /// <summary>是否為顯示徽章的前幾名。</summary>
        public bool HasTopBadge => Rank >= 1 && Rank <= TopBadgeRank;
    }
}
