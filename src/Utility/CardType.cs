namespace Utility
{
    /// <summary>Card game type codes (CacheData.GetCardGameType) that the result screens tell apart.</summary>
    public enum CardType
    {
        Normal = 0,
        Qualifying = 2,
        Story = 4,
        StoryGuildBoss = 6
    }
}
