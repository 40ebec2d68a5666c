/*
 * Unread message count from one player, keyed by PlayerID.
 */
namespace Utility
{
    /// <summary>
    /// 與一位玩家的未讀訊息數。
    /// </summary>
    [System.Serializable]
    public class ChatUnreadItem
    {
        public int PlayerID;
        public int UnreadCount;
    }
}
