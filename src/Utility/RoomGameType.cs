namespace Utility
{
    /// <summary>Card game type codes of the match rooms.</summary>
    public enum RoomGameType
    {
        QualifyingRound = 5,
        GroupMatch = 5,
        ClubRaceGroup = 8
    }
}
