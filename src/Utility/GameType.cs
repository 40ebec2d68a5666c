namespace Utility
{
    /// <summary>Card game type codes: a real battle, the club bosses, the monster test, and local replays (file, record).</summary>
    public enum GameType
    {
        Real = 0,
        ClubDayBoss = 6,
        ClubWeekBoss = 7,
        BattleTest = 9,
        File = 10,
        Record = 11
    }
}
