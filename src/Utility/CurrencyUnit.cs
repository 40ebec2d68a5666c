namespace Utility
{
    /// <summary>Units CurrencyConverter can write an amount in.</summary>
    public enum CurrencyUnit
    {
        ManWan
    }
}
