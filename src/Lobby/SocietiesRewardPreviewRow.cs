using System.Collections.Generic;

namespace Lobby
{
    /// <summary>One reward row: a rank, range, grade or bonus, its texts and its awards.</summary>
    public class SocietiesRewardPreviewRow
    {
        public SocietiesRewardPreviewRowStyle Style;
        public int Rank;
        public string Badge;
        public string Label;
        public string Title;
        public string Sub;
        public string Value;
        /// <summary>True on the row the player's club stands on.</summary>
        public bool IsMine;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
