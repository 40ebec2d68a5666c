namespace Utility
{
    /// <summary>Card game type codes of a normal battle and the story battles.</summary>
    public enum NowCardGameType
    {
        Normal = 0,
        Story = 4,
        StoryTest = 41
    }
}
