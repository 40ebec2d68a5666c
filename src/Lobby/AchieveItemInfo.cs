namespace Lobby
{
    /// <summary>One row of an achievement list: its mission, progress and state.</summary>
    public class AchieveItemInfo
    {
        public int index;
        public string category;
        public string content;
        public string itemName;
        public int currentQuantity;
        public int achievedQuantity;
        public int missionId;
        /// <summary>Mission id to claim with (missionId may be a character or group id).</summary>
        public int realMissionId;
        public bool isGeted;
        public bool isLock;
    }
}
