/*
 * Holds a process-wide unread flag for the exchange; Mark sets it, Clear resets it, and
 * IsExchangeType tells which society notices count.
 */
namespace Lobby
{
    /// <summary>
    /// 社團交易所紅點：交易所未開啟時收到交易通知標記，打開交易所後清除。
    /// </summary>
    public static class SocietiesExchangeRedDot
    {
        public static bool HasUnread { get; private set; }

        /// <summary>Notices about the exchange (a trade made, created or refreshed).</summary>
        public static bool IsExchangeType(SocietiesNotifyType type)
        {
            // Only ExchangeDone, ExchangeCreate and ExchangeUpdate count; every other notice type
            // returns false.
            return type == SocietiesNotifyType.ExchangeDone
                || type == SocietiesNotifyType.ExchangeCreate
                || type == SocietiesNotifyType.ExchangeUpdate;
        }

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
