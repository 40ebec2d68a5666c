namespace Utility
{
    /// <summary>BuyStatus of a gift product: 1 bought, 2 can be bought.</summary>
    public enum BuyStatus
    {
        Bought = 1,
        CanBuy = 2
    }
}
