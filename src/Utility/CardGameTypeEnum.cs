namespace Utility
{
    /// <summary>Card game type codes (CacheData.GetCardGameType): none, main story, story plot, club race, and the guide's PVE room
    /// (a main-story stage like the map's, type 4 as LevelInfoActor sets it and as CanvasGuide.ShouldDeferBattleGetCharacter
    /// compares it for the map's battles at guide point 8338).</summary>
    public static class CardGameTypeEnum
    {
        public const int None = 0;
        public const int Story = 4;
        public const int Story41 = 41;
        public const int ClubRace = 8;
        public const int RoomPVE = 4;
    }
}
