using System.Collections.Generic;

namespace Lobby
{
    /// <summary>A titled group of reward rows, shown as a list or as tiles.</summary>
    public class SocietiesRewardPreviewSection
    {
        public string Header;
        public string Note;
        public bool AsTiles;
        public List<SocietiesRewardPreviewRow> Rows = new List<SocietiesRewardPreviewRow>();
    }
}
