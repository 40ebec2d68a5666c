/*
 * Gathers shared string constants and enums that other client code refers to: string keys for
 * ticket types, data categories, plot effects and colors, and enums naming event kinds, UI
 * positions, board states and server result codes. None of these types holds state or runs logic.
 * They relate to one another only through shared value conventions. Most enums number their
 * members implicitly from zero in declaration order, so inserting a member anywhere but the end
 * renumbers every member after it. A few enums fix explicit values, and where an enum has no
 * member at 0, default(T) is a value with no name.
 */
namespace Utility
{
    /// <summary>
    /// Both values are consts, so they are copied into referencing code at compile time; changing
    /// one means rebuilding every assembly that uses it.
    /// </summary>
    public static class PassTicketType
    {
        public const string Normal = "NormalPassTicket";
        public const string Season = "SeasonPassTicket";
    }

    /// <summary>
    /// Each value is a literal key whose casing varies from entry to entry ("clubgroup" but
    /// "groupRank", "storeuser" but "storeNewbie"), so a new key's spelling cannot be inferred from
    /// its neighbours or from its constant name.
    /// </summary>
    public static class PacketTypes
    {
        public const string System = "system";
        public const string Room = "room";
        public const string User = "user";
        public const string Self = "self";
        public const string Character = "character";
        public const string Skill = "skill";
        public const string Skin = "skin";
        public const string Friend = "friend";
        public const string FriendFight = "friendFight";
        public const string Invite = "invite";
        public const string Mail = "mail";
        public const string Chat = "chat";
        /// <summary>
        /// The key is "gachapooluser", not the constant's name lowercased as with most entries
        /// here.
        /// </summary>
        public const string Gacha = "gachapooluser";
        public const string Store = "store";
        public const string StoreUser = "storeuser";
        public const string StoreNewbie = "storeNewbie";
        public const string Remark = "remark";
        public const string Ranking = "ranking";
        public const string GroupRank = "groupRank";
        public const string Achievement = "achievement";
        public const string Activity = "activity";
        public const string ClubGroup = "clubgroup";
        public const string Club = "club";
        public const string Blacklist = "blacklist";
        public const string Announcement = "announcement";
        public const string Serial = "serial";
        public const string Signin = "signin";
        public const string Binding = "binding";
        public const string Fighting = "fighting";
        public const string PassTicket = "passticket";
        public const string Daily = "daily";
        public const string Icon = "icon";
        public const string Backpack = "backpack";
        public const string Collect = "collect";
        public const string VictoryPose = "victoryPose";
        public const string MatchEffect = "matchEffect";
        public const string Title = "title";
        public const string Draw = "draw";
        public const string BattleReview = "battlereview";
        public const string Nickname = "nickname";
        public const string Result = "result";
        public const string Academy = "academy";
        public const string AccountUpLv = "accountuplv";
        public const string CardGame = "cardgame";
        public const string Mission = "mission";
        public const string Chapter = "chapter";
        public const string Emoji = "emoji";
        public const string SkillEther = "skillether";
        public const string Score = "score";
        public const string characterRank = "characterRank";
        public const string Guide = "guide";
        public const string Card = "card";
        public const string SeasonActivity = "seasonactivity";
    }

    /// <summary>
    /// No member is 0, so default(StatusMode) and an uninitialised field hold an unnamed value
    /// rather than Lock.
    /// </summary>
    public enum StatusMode
    {
        Lock = 1,
        UnLock = 2,
        LockFrozen = 3,
        LockSeal = 4,
        LockBreaking = 5,
        UnLockFrozen = 6,
        UnLockSeal = 7,
        UnLockBreaking = 8,
        Breaking = 9,
        BlowAway = 10,
        /// <summary>
        /// Values are out of sequence here: 902 sits between 10 and 12, 11 has no member, and
        /// casting 11 to StatusMode yields an unnamed value.
        /// </summary>
        BreakAndGenerateObstacles = 902,
        LockSliding = 12,
        UnLockSliding = 13,
        // Members its callers also use.
        GhostCard = 903
    }

    public enum TutorialCardMode
    {
        Tutorial = 0,
        Handbook = 1,
    }

    public static class PlotCharacterEffect
    {
        public const string Active = "active";
        public const string Dim = "dim";
        public const string In = "in";
        public const string Out = "out";
        public const string Shock = "shock";
        public const string Jump = "jump";
        public const string None = "none";
        public const string Glitch = "glitch";
    }

    /// <summary>
    /// Implicit numbering runs from TutorialStart = 0 to TableSkillBreak = 19. For example,
    /// UserSelectCard is 16, so adding a member before it would shift it to 17.
    /// </summary>
    public enum TargetMethod
    {
        TutorialStart,
        TableInit,
        TableFight,
        TableCardInfo,
        TableCardInfoPause,
        ResetTableCardInfo,
        TableCancelSelect,
        TableHit,
        TableResult,
        TableSelectCard,
        TableSkillProgres,
        TableSkillRelease,
        TableSkillWaittingRelease,
        TableUnselectCard,
        UserCancelSelect,
        UserReleaseSkill,
        UserSelectCard,
        UserUnselectCard,
        UserCancelSkill,
        TableSkillBreak
    }

    // 趣味赛结算信封里的原因码（= server TeamVsReason* 的逐值镜像；原因文案仍在 GameClient 本地化表）。
    public enum TeamVsReason
    {
        /// <summary>
        /// Unknown is the only negative member. default(TeamVsReason) is Counted (0), so an unset
        /// field reads as counted, not unknown.
        /// </summary>
        Unknown = -1, // 客户端兜底（缓存项被清 / 不合法原因码），不上送
        Counted = 0, // 计入
        NotJoined = 1, // 未选择趣味赛对战阵营（防刷封包）
        DailyLimit = 2, // 当日对战已达上限
    }

    public enum PlotEventType
    {
        ShowPlot,
        HidePlot,
        UpdateChapterCharacterList,
        UpdatePlotAwardStatus,
        UpdateAllChapterProgress,
        EnterBattleSucceeded,
        EnterBattleFailed,
        AwardClaimFailed,
        UpdatePlot,
        UpdateDay,
        SelectMainPlot,
        HideMainPlot,
        HideDailyPlot,
    }

    /// <summary>
    /// Lava is 0 and Hero is 5; Gold and Ghost are 3 and 4.
    /// </summary>
    public enum PullPinItem
    {
        Lava,
        Water,
        Stone,
        Gold,
        Ghost,
        Hero
    }


    public enum QuicklyLoginRequestEventType
    {
        DoQuicklyLoginAPI
    }

    public enum QuicklyLoginResponseEventType
    {
        OnQuicklyLoginComplete,
        OnQuicklyLoginFailed
    }

    // 趣味赛阵营（Sub.TeamVsTeam）。
    // 0=未选择、1=Red、2=White、3=Both（两阵营都打够）
    public enum TeamVsTeam
    {
        None = 0,
        Red = 1,
        White = 2,
        /// <summary>
        /// Both equals Red | White (1 | 2 = 3), although the enum has no [Flags] attribute, so
        /// bitwise tests on it are not implied by the type.
        /// </summary>
        Both = 3,
    }

    public enum ResultSpecialKind
    {
        IncreaseDamage = 0,
        Cost = 1,
        DamageTaken = 2,
        SelfHarm = 3,
        IncreaseHeal = 4,
        DecreaseHeal = 5,
        ArmorIncrease = 6,
        ArmorDecrease = 7,
        ShieldIncrease = 8,
        ShieldDecrease = 9,
        EnemyEnergy = 10,
        Energy = 11,
        Interrupt = 12,
        Control = 13,
        Dispel = 14,
        Board = 15,
        CreateCard = 16,
        Miss = 17,
        BoardCover = 18,
        /// <summary>
        /// Taunt is 19 and the next member is 21, so 20 has no name and casting it yields an
        /// unnamed value.
        /// </summary>
        Taunt = 19,
        // Members its callers also use.
        DecreaseReduction = 21,
        IncreaseReduction = 22
    }

    /// <summary>
    /// Both values are six-digit hex RGB strings with a leading '#'.
    /// </summary>
    public static class SkillInfoExpColor
    {
        public const string CanUpgradeOrMax = "#80C269";
        public const string CannotUpgrade = "#32B4FF";
    }

    public enum TiroEventType
    {
        ShowCanvas,
        HideCanvas,
        UpdateNewbieProgress,
        ClaimFailed
    }

    public enum RankLevelEventType
    {
        UserPowerUP,
        UserDownUP
    }

    /// <summary>
    /// The first four members take 0 to 3; the later block continues from CloseAllCanvas = 4 in the
    /// order listed.
    /// </summary>
    public enum RecordEventType
    {
        ResetPacket,
        ClearAllPackets,
        Quit,
        OnPlayBack,
        // Members its callers also use.
        CloseAllCanvas,
        CloseCanvasResultData,
        CloseRecord,
        CloseRecordRoom,
        FilterOff,
        GameOver,
        Hide,
        HideCanvas,
        HideRecord,
        Init,
        NextOutCam,
        OnEnterThirdParty,
        OnShowResultData,
        OnVictoryRecord,
        OvertoryCarouselShow,
        PracticeBattle,
        RestartGame,
        ShowCanvas,
        ShowRecord,
        StartReplayRecord
    }

    public enum RedPointEventType
    {
        BattlePass_RedPoint,
        Tiro_RedPoint,
        Setting_RedPoint,
        Friend_RedPoint,
        Announcement_RedPoint,
        RankingList_RedPoint,
        Lobby_RedPoint,
        Gacha_RedPoint,
        Battle_RedPoint,
        Character_RedPoint,
        Mall_RedPoint,
        FirstReserve_RedPoint,
        Activity_RedPoint,
        Mission_RedPoint,
        Mail_RedPoint,
        Achievement_RedPoint,
        TutorialBook_RedPoint,
        Club_RedPoint,
        Invite_RedPoint,
        RankPrize_RedPoint
    }

    public enum RemarkEventType
    {
        RemarkUserGet,
        RemarkCharacterGet
    }

    public enum SP1EventType
    {
        ShowCanvas,
        HideCanvas,
        Exchange,
        Refresh
    }

    public enum ScreenDirection
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// OnSequentialsPictureClicked was appended last, so it takes 3 and the earlier values stay
    /// unchanged.
    /// </summary>
    public enum SequentialsPictureEventType
    {
        DoSequentialsPicture,
        OnSequentialsPictureComplete,
        OnSequentialsPictureFailed,
        // Members its callers also use.
        OnSequentialsPictureClicked
    }

    // 序列号兑换通用反馈（Sub.SerialRedeem）
    public enum SerialRedeemEventType
    {
        /// <summary>
        /// Succeeded is member 0, so an unset SerialRedeemEventType reads as success.
        /// </summary>
        Succeeded,
        Failed
    }

    /// <summary>
    /// Paired names are distinct values, for example OpenFAQ is 1 while FAQ is 20, and
    /// BindGoogleFinish is 12 while BindGoogleSuccess is 30.
    /// </summary>
    public enum SettingEventType
    {
        OpenBindAccount,
        OpenFAQ,
        OpenLanguage,
        OpenPrivacyPolicy,
        OpenTermsOfService,
        OpenDeleteAccount,
        OpenAccountManage,
        OpenDeleteAccountTip,
        EmailVerity,
        BindEmailFinish,
        BindFacebookFinish,
        BindAppleFinish,
        BindGoogleFinish,
        BindDiscordFinish,
        OpenSerialRedeem,
        ShowSetting,
        AccountManage,
        UpdateSaveAndClear,
        SetBgm,
        SetSe,
        FAQ,
        Language,
        OpenCustomerService,
        Logout,
        TermsOfService,
        PrivacyPolicy,
        // Members its callers also use.
        BindAccountSuccess,
        BindAppleSuccess,
        BindDiscordSuccess,
        BindFacebookSuccess,
        BindGoogleSuccess
    }

    public enum SkillDemoEventType
    {
        ShowCanvas,
        HideCanvas
    }

    public enum SkillSpineEventType
    {
        Hit
    }

    public enum SkillSpriteDirection
    {
        Left = 0,
        Right = 1,
    }

    public enum SpecListRequestEventType
    {
        DoSpecListAPI
    }

    public enum SpecListResponseEventType
    {
        OnSpecListComplete,
        OnSpecListFailed
    }

    public enum SpecialBoxMode
    {
        View,
        Purchase
    }

    public enum SpineCardEventType
    {
        Hole,
        Destory,
        // Members its callers also use.
        Dissolve,
        TryHole
    }

    public enum StoreMainStatus
    {
        ShowDiamond,
        ShowGold,
        ShowDiscount
    }

    /// <summary>
    /// None is 0, so default(StoreTarget) is None.
    /// </summary>
    public enum StoreTarget
    {
        None,
        BuyGold,
        BuyDiamond,
        BuyDiscount,
        DefaultShop,
        BuyDiamondCharacter,
        BuyDiamondSkin,
        BuyDiamondRename,
        BuyDiamondExchange,
        BuyDiamondResource,
        BuyGoldTodayBook,
        BuyGoldResource,
        BuyDiscountMoth,
        BuyDiscountWeek,
        BuyDiscountResource,
        BuyDiscountCurrecy
    }

    public enum StoryChapterStatus
    {
        Locked,
        Current,
        Cleared
    }

    public enum StudentSkillEventType
    {
        Open,
        BackFromPractice,
        OpenToSkin,
        CharacterDataReady,
        SkillLevelUpResult,
        DeckUpdated,
        Close
    }

    public enum SystemInfoRequestEventType
    {
        DoSystemInfoAPI
    }

    public enum SystemInfoResponseEventType
    {
        OnSystemInfoComplete,
        OnSystemInfoFailed
    }

    public enum TableEventType
    {
        Time30s,
        TimeOutCount,
        AddAndFullDie,
        TableResult,
        TableInit,
        PlotEndResult,
        TableFinishArrived
    }

    /// <summary>
    /// None is 2, not 0, so default(TemplateEventType) is ShowCanvas rather than None.
    /// </summary>
    public enum TemplateEventType
    {
        ShowCanvas,
        HideCanvas,
        // Members its callers also use.
        None
    }

    /// <summary>
    /// Similar names are distinct values: UpdateTimeScale is 0 but Update is 31, and StopTimeScale
    /// is 1 but Stop is 28.
    /// </summary>
    public enum TimeScaleEventType
    {
        UpdateTimeScale,
        StopTimeScale,
        ResetJsonDatas,
        // Members its callers also use.
        AllFast,
        AllStop,
        BackLobby,
        BattleTimeScale,
        CharacterTimeScale,
        CurrentTimeScale,
        EmbeddedFight,
        End,
        FeverTime,
        ForceSetTimeScale,
        ForceUpdate,
        GameTimeScaleEvent,
        GlobalTimeScale,
        MapTimeScaleEvent,
        Normal,
        NormalSpeed,
        NormalTimeScale,
        PausePlayIn,
        RhythmPause,
        RhythmResume,
        SetTimeScale,
        SkillCasting,
        SkillCountdown,
        Start,
        StartTimeScale,
        Stop,
        TimeScale,
        UltimateTimeScale,
        Update
    }

    public enum TutorialLoadingEventType
    {
        SetLoadingTransition,
        ShowLoadingTransitionNickName,
        ShowTutorialGameLoading,
        ShowTutorialTransition,
        HideCanvas
    }

    public enum TutorialPart2Type
    {
        HideCanvas,
        StartTutorialStep0,
        StartTutorialStep1,
        StartTutorialStep2,
        StartTutorialNickname,
        ValidateInput,
        InputEnter,
        TutorialFinish,
        NickNameFailed
    }

    public enum TutorialSimulationEventType
    {
        LoadFinish,
        ResetTutorial,
        SendPacket,
        DropCard,
        UserSkillProgres,
        UserSkillRelease,
        UserSkillReleaseFinish,
        EnemySelectCard,
        EnemySkillProgres,
        EnemySkillRelease,
        EnemyCardInfoDelete,
        EnemySkillReleaseFinish,
        RobotAuto,
        StopTutorial,
        CardInfoUpdate,
        EndTmpShield,
        ResetTmpShield,
        HideUI,
        ShowUI
    }

    /// <summary>
    /// End (2) and Start (3) are separate values from EndWaiting (1) and StartWaiting (0).
    /// </summary>
    public enum WaitingEventType
    {
        StartWaiting,
        EndWaiting,
        // Members its callers also use.
        End,
        Start
    }

    /// <summary>
    /// Coin, CurrencyUpdated and Token take 2, 3 and 4 after the first two members.
    /// </summary>
    public enum WalletEventType
    {
        WalletUpdate,
        WalletRefresh,
        // Members its callers also use.
        Coin,
        CurrencyUpdated,
        // Members its callers also use.
        Token
    }

    public enum WatermelonItemType
    {
        Melon, // 西瓜
        Gold, // 金币
        Bomb, // 炸弹
    }

    /// <summary>
    /// None is 0, so default(NowPosition) is None. Members added at the end, from Character onward,
    /// follow ClubRaceGroupFightMatch in order.
    /// </summary>
    public enum NowPosition
    {
        None,
        Game,
        Lobby,
        Gacha,
        GachaDefault,
        GachaEvent,
        EtherWorkshop,
        GachaSpinStart,
        GachaSpinResult,
        GachaSpinRecord,
        GachaInfo,
        GachaExchange,
        GachaExchangeInput,
        CharacterList,
        CharacterListDropDown,
        CharacterInfo,
        CharacterInfoFullView,
        CharacterSkin,
        CharacterFullSkin,
        CharacterFightSkin,
        CharacterTry,
        CharacterSkillEditor,
        CharacterSkillInfo,
        Mail,
        MailDetail,
        Announcement,
        Setting,
        UserProfile,
        UserProfileIconSet,
        UserProfileEditorName,
        BattleRecord,
        Mission,
        FirstReserve,
        ShopDefault,
        ShopSkin,
        Activity,
        FriendList,
        League,
        Ranking,
        BattleSetMode,
        BattleCharacterEditor,
        BattleSkillEditor,
        Matching,
        MessageBox,
        MissionGetItem,
        MailGetItem,
        Special,
        SpecialReward,
        SpecialInstructions,
        Achievement,
        CustomerService,
        FAQ,
        PrivacyPolicy,
        TermsOfService,
        AccountManage,
        BindAccount,
        DeleteAccount,
        DeleteAccountTip,
        AccountUpLv,
        MatchFight,
        MatchLoading,
        Plot,
        PlotDetail,
        MainStory,
        MainStoryChapter,
        QualifyingFightMatch,
        FriendFightMatch,
        OverallRanking,
        BeginnerGift,
        SP1,
        Tiro,
        GetCharacter,
        ClubRaceGroupFightMatch,
        // Members its callers also use.
        Character,
        ExchangeSkillEtherCurrencyPop,
        Friend,
        GachaDetail,
        GachaResult,
        GachaResultAppearance,
        GachaResultList,
        GachaResultSkillAppearance,
        GachaSkillGacha,
        GachaSkillResult,
        Pass,
        PersonnelGacha,
        TableFinishEventPop
    }

    // 车轮战（relaybaton）传球状态，与 server Sub.RelayBatonState* 逐值镜像
    public enum RelayBatonState
    {
        Unknown = -1, // 客户端兜底（缓存项被清）
        /// <summary>
        /// Pass is declared below as an alias of this member, so both names hold 0 and compare
        /// equal, and they cannot be separate case labels in one switch. default(RelayBatonState)
        /// is also this value, not Unknown.
        /// </summary>
        Counted = 0, // 计入，出局备选角色送一枚传球
        AlreadyRanToday = 1, // 当日已有同角色次数记录，不重复计入
        DailyFull = 2, // 当日累计已满三次,
        // The result tip's name for a counted baton (a pass of the baton).
        Pass = Counted
    }
}
