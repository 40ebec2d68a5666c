/*
 * Holds a single process-wide unread flag for society chat; Mark sets it, Clear resets it, and no
 * count is kept.
 */
namespace Lobby
{
    /// <summary>
    /// 社團聊天紅點：聊天頁未開啟時收到新訊息標記，打開聊天頁簽後清除。
    /// </summary>
    public static class SocietiesChatRedDot
    {
        public static bool HasUnread { get; private set; }

        public static void Mark()
        {
            HasUnread = true;
        }

        public static void Clear()
        {
            HasUnread = false;
        }
    }
}
