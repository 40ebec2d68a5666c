namespace Utility
{
    /// <summary>Result codes of a player in a result packet (0 lose, 1 win, 2 tie).</summary>
    public static class ResultType
    {
        public const int Lose = 0;
        public const int Win = 1;
        public const int Tie = 2;
    }
}
