namespace Utility
{
    /// <summary>One mission row of the newbie (Tiro) window: its table data, progress and state.</summary>
    public class TiroFrameItemInfo
    {
        public int index;
        public string content;
        public string itemName;
        public int currentQuantity;
        public int achievedQuantity;
        public int rewardQuantity;
        public int missionId;
        public int prizeId;
        public string navigationInterface;
        public bool isGeted;
        public bool isLock;
    }
}
