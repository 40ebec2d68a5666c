namespace Utility
{
    /// <summary>Type codes grouped by kind.</summary>
    public static class TypeID
    {
        /// <summary>Card game types of the match rooms (the codes RoomGameType gives them).</summary>
        public enum CardGameType
        {
            Room = RoomGameType.QualifyingRound,
            ChineseRoom = RoomGameType.GroupMatch,
        }
    }
}
