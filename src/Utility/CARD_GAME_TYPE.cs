namespace Utility
{
    /// <summary>Card game type codes: points (score table), season and tournament (rank table).</summary>
    public static class CARD_GAME_TYPE
    {
        public const int A_MODE = 0;
        public const int S_MODE = 1;
        public const int TOURNAMENT = 5;
    }
}
