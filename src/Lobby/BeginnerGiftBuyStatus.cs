namespace Lobby
{
    /// <summary>BuyStatus of a beginner gift product: not yet open, bought, can be bought.</summary>
    public enum BeginnerGiftBuyStatus
    {
        Lock = 0,
        Purchased = 1,
        CanBuy = 2
    }
}
