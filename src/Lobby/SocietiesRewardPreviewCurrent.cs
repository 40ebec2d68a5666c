using System.Collections.Generic;

namespace Lobby
{
    /// <summary>The player's current standing at the top of the reward preview.</summary>
    public class SocietiesRewardPreviewCurrent
    {
        public string Head;
        public string Line1;
        public string Line2;
        public string Line3;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
