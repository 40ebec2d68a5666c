/*
 * String codes for the three pass tiers: free, bought and high bought.
 */
namespace Lobby
{
    /// <summary>
    /// 通行證的等級代碼：免費、購買、高階購買
    /// </summary>
    public class PassTicketRankType
    {
        public const string PassTicketRankFree = "PassTicketRankFree";
        public const string PassTicketRankBuy = "PassTicketRankBuy";
        public const string PassTicketRankBuyHigh = "PassTicketRankBuyHigh";
    }
}
