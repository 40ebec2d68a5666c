namespace Utility
{
    /// <summary>How a gacha spin result is shown.</summary>
    public enum GachaShowType
    {
        GachaPanel = 0
    }
}
