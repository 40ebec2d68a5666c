using System.Collections.Generic;

namespace Lobby
{
    /// <summary>What the society reward preview shows: titles, the player's current standing, the reward sections and a summary.</summary>
    public class SocietiesRewardPreviewData
    {
        public string Title;
        public string SubTitle;
        public string Footer;
        public string FooterSub;
        /// <summary>Text shown when the footer is tapped; empty when it is not tappable.</summary>
        public string FooterTip;
        public bool FitHeight;
        public SocietiesRewardPreviewCurrent Current;
        public SocietiesRewardPreviewSummary Summary;
        public List<SocietiesRewardPreviewSection> Sections = new List<SocietiesRewardPreviewSection>();
    }
}
