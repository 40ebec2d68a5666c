namespace Utility
{
    /// <summary>Card game type codes (CacheData.GetCardGameType): none, main story, story plot, club race, and the guide's PVE room.</summary>
    public static class CardGameTypeEnum
    {
        public const int None = 0;
        public const int Story = 4;
        public const int Story41 = 41;
        public const int ClubRace = 8;
        public const int RoomPVE = 10;
    }
}
