namespace Utility
{
    /// <summary>Card game type codes: main story, story plot, club race.</summary>
    public enum CardGameTypeEnum
    {
        Story = 4,
        Story41 = 41,
        ClubRace = 8
    }
}
