namespace Utility
{
    /// <summary>Outcome codes of a club race group result: 1 win, 2 lose, 3 tie, 4 opponent absent, 5 opponent forfeit, 6 self forfeit.</summary>
    public static class ClubRaceGroupOutcome
    {
        /// <summary>True for the outcomes without a normal run (4, 5, 6), which get their own note.</summary>
        public static bool IsAbnormal(int outcome)
        {
            return outcome == 4 || outcome == 5 || outcome == 6;
        }
    }
}
