namespace QUAMEDOR
{
    /// <summary>能量條補間播放階段</summary>
    public enum EnergyBarTweenPlayerType
    {
        Start,
        Complete,
        TotalComplete,
    }

    /// <summary>戰鬥提示動畫名稱</summary>
    public static class FightTipItemAnimationName
    {
        public const string Animation = "animation";
    }

    /// <summary>戰鬥提示位置</summary>
    public enum FightTipItemType
    {
        None,
        Top,
        Bottom,
        Left,
        Right,
    }

    /// <summary>戰鬥事件類型</summary>
    public enum GameEventType
    {
        RecordSendPacket,
        UserReady,
        UserSelectCard,
        UserUnselectCard,
        UserSelectCardError,
        UserCancelSelect,
        UserReleaseSkill,
        UserReset,
        UserGiveup,
        TableInit,
        TableFight,
        TableCardInfo,
        TableCardInfoPause,
        TableAddPower,
        TableBoardstate,
        TableHit,
        TablePosState,
        TableFrozen,
        TableBuff,
        TableResult,
        TableSkillProgres,
        TableSkillRelease,
        TableSkillBreak,
        TableCancelSelect,
        TableSelectCard,
        TableUnselectCard,
        TableSkillWaittingRelease,
        QuitRoom,
        FightTip,
        ResetCardPool,
        TableOverTime,
        UserEmoji,
        ResultButtonShow,
        ResultFractionDone,
        /// <summary>
        /// UserGiveupFailed (34) and UserEmojiFailed (35) sit at the end, so all earlier members
        /// keep their numbers.
        /// </summary>
        UserGiveupFailed,
        UserEmojiFailed,
        // Members its callers also use. One meaning under three names: a packet handed to the packet handlers
        // (the replay raises ReceivePacket; the game and base-service handlers hear the other two).
        Base64PacketReady,
        ReceivePacket = Base64PacketReady,
        ReceivedMessage = Base64PacketReady
    }

    /// <summary>離開房間後的去向</summary>
    public enum QuitRoomType
    {
        /// <summary>
        /// Null is an ordinary member with value 0, the default for an unset destination, not a
        /// null reference.
        /// </summary>
        Null,
        ChallengeAgain,
        RoleUp,
        SkillUp,
        Recruit,
        // Members its callers also use.
        Dissolve,
        Kick,
        None
    }

    /// <summary>技能中斷原因</summary>
    public static class SkillBreakType
    {
        /// <summary>
        /// Each string equals its member name, so nameof(SkillBreakType.HitBreak) gives the same
        /// text as the constant.
        /// </summary>
        public const string HitBreak = "HitBreak";
        public const string BrokenBreak = "BrokenBreak";
        public const string UserCancel = "UserCancel";
    }
}
