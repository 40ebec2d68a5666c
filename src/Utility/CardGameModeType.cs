namespace Utility
{
    /// <summary>Card game type codes as the mode screens name them (compared with int match types).</summary>
    public static class CardGameModeType
    {
        public const int POINTS = 0;
        public const int RANKING_4 = 1;
        public const int RANKING_10 = 5;
        public const int DuelCode30 = 0;
        public const int DuelCode10 = 5;
        public const int PveActivity = 4;
        public const int PveActivityHalf6 = 41;
        public const int ClubPractice = 6;
        public const int ClubPracticeBoss = 7;
    }
}
