using System.Collections.Generic;

namespace Lobby
{
    /// <summary>The reward total at the bottom of the preview: grade rewards plus bonus rewards.</summary>
    public class SocietiesRewardPreviewSummary
    {
        public string Head;
        /// <summary>Shown instead of the amounts when there is nothing to receive.</summary>
        public string EmptyText;
        public string GradeLabel;
        public string BonusLabel;
        public string TotalLabel;
        public List<SocietiesAwardInfo> GradeAwards = new List<SocietiesAwardInfo>();
        public List<SocietiesAwardInfo> BonusAwards = new List<SocietiesAwardInfo>();
        public List<SocietiesAwardInfo> TotalAwards = new List<SocietiesAwardInfo>();
    }
}
