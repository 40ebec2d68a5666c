namespace Utility
{
    /// <summary>Shared code sets.</summary>
    public static class CommonEnumType
    {
        /// <summary>Card game type codes of the club bosses (CacheData.GetCardGameType).</summary>
        public enum CARD_GAME_TYPE
        {
            CLUB_BOSS = 6,
            WEEK_BOSS = 7
        }
    }
}
