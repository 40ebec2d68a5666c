/*
 * 事件接口
 */


using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Utility {
    /// <summary> 去哪裡 </summary>
    public static class NavigationInterface {
        /// <summary>
        /// Plain string constants, so they can be compared with == or used as case labels in a
        /// switch on a string; the match is exact and case-sensitive, so "Main_Map" does not equal
        /// "main_map".
        /// </summary>
        public const string Main_Map = "Main_Map";
        public const string Char_List = "Char_List";
        public const string Gacha = "Gacha";
        public const string Battle = "Battle";
        public const string Char_Skill = "Char_Skill";
        public const string Shop = "Shop";
        public const string Season_Home = "Season_Home";
        public const string Season_Event = "Season_Event";
        public const string Club_DayBoss = "Club_DayBoss";
        public const string Club_WeekBoss = "Club_WeekBoss";
        public const string Club_Dispatch = "Club_Dispatch";
        public const string Rank_Season = "Rank_Season";
        public const string Pass = "Pass";
        public const string Club_RaceShop = "Club_RaceShop";
    }

    /// <summary>
    /// Values run by position from None = 0 through Plot 1, MainBattle 2 and Gacha 3 up to Record
    /// 16 and ModeType 17. None is also what an unassigned field of this type holds, and inserting
    /// a member before ModeType renumbers every member after it.
    /// </summary>
    public enum LockSystemActorType {
        None
        , Plot      //劇情
        , MainBattle   //主線, 關卡
        , Gacha     //抽卡
        , Character //角色
        , Mall      //商城
        , Battle    //挑戰菜單
        , BattlePass  //通行證
        , FirstReserve //新手禮包
        , Tiro      //入隊教學
        , AccountUpLv //帳號升級
        , Announcement//公告
        , Mail      //信箱
        , Friends   //好友
        , Ranking   //排行榜
        , Achievement//成就
        , Record      //戰績
        , ModeType    //模式
    }

    /// <summary> 音樂狀態列表 </summary>
    public enum AudioSoundStateType {
        /// <summary> 遊戲中背景音樂 </summary>
        GameMusic
        /// <summary> 遊戲中音效 </summary>
        , GameEffect
        /// <summary> 大廳背景音樂 </summary>
        , LobbyMusic
        /// <summary> 大廳按鈕音效 </summary>
        , LobbyEffect
    }

    // Event面板列表
    public enum ActionEventType { }

    /// <summary> 遊戲載入進度 </summary>
    public enum LaunchPhase {
        /// <summary>
        /// Base 0, Login 1, Lobby 2, Character 3, Game 4. GameStateType starts with LuaLauncher, so
        /// its Login is 2. An int cast between the two enums maps by position, not by name:
        /// LaunchPhase.Login cast to GameStateType gives Launch.
        /// </summary>
        Base,
        Login,
        Lobby,
        Character,
        Game,
    }

    /// <summary>
    /// 啟動事件
    /// </summary>
    public enum LaunchEventType {
        /// <summary>
        /// The first thirteen members repeat ActionType's names in the same order, so
        /// StartSetLanguage through LoadAndInstantiate share the values 0 to 12 with it.
        /// ShowDefaultLanguageSelect is 13 and has no ActionType counterpart, so the two stay
        /// aligned only while new members go at the end of both.
        /// </summary>
        StartSetLanguage,
        SetLanguageFinish,
        LaunchFinish,
        StartLoadBaseAddressable,
        StartLoadLoginAddressable,
        StartLoadLobbyAddressable,
        StartLoadGameAddressable,
        LoadAddressableFinish,
        LoadBGMFinish,
        LaunchFailed,
        AddressablesService,
        HotFixService,
        LoadAndInstantiate,
        // Members its callers also use.
        ShowDefaultLanguageSelect
    }

    /// <summary>
    /// 啟動載入圖層事件
    /// </summary>
    public enum LaunchLoadingEventType {
        /// <summary>
        /// OpenLogo 0, ShowCanvas 1, HideCanvas 2, DownloadTip 3, SetProgressbar 4, SetLoadingSize
        /// 5. The same names recur in CavLoadingEventType with other values (ShowCanvas 0,
        /// DownloadTip 13), so members are only comparable within one enum type.
        /// </summary>
        OpenLogo,
        ShowCanvas, HideCanvas,
        DownloadTip,
        SetProgressbar,
        SetLoadingSize,
    }

    /// <summary>
    /// 新手教學事件
    /// </summary>
    public enum BaseTutorialType {
        /// <summary>
        /// HideCanvas is 0, the value any unassigned BaseTutorialType holds. The Progres spellings
        /// are the actual member names and must be written exactly so.
        /// </summary>
        HideCanvas,
        StartBaseTutorial, StartBattleTutorial, StartBattleFinishTutorial, StartTrio,
        BattleTutorialSkillRelease, BattleTutorialSkillProgresStop, BattleTutorialSkillProgresReplay,
        BattleTutorialSkillProgresClose, BattleTutorialSkillEnergyBarFlashing, BattleTutorialLongPress,
        ValidateInput, InputEnter,NickNameShowCanvas, NickNameHideCanvas,
    }

    /// <summary>
    /// 登入畫面事件
    /// </summary>
    public enum LoginCanvasEventType {
        /// <summary>
        /// Here HideCanvas is 0 and ShowCanvas 1, the reverse of CavLoadingEventType and
        /// AuthLoadingEventType, where ShowCanvas is 0 and HideCanvas 1.
        /// </summary>
        HideCanvas, ShowCanvas,
    }

    /// <summary>
    /// 登入轉場圖層事件
    /// </summary>
    public enum CavLoadingEventType {
        /// <summary>
        /// Values follow declaration order across the wrapped lines: SetLoadingTransition 2,
        /// SetProgressbar 5, LoadingFinish 7, EnterLobby 10, OpenLogo 14 and LoginHideCanvas 17.
        /// </summary>
        ShowCanvas, HideCanvas,
        SetLoadingTransition,
        ShowLoadingTransition, ShowLoadingTransitionNickName,
        SetProgressbar,
        SetLoadingSize,
        LoadingFinish,
        ShowTip,
        ShowTutorialGameLoading, 
        EnterLobby, EnterGame,OpenInit, DownloadTip, 
        OpenLogo, ShowLoop, HideLoop, LoginHideCanvas
    }

    /// <summary>
    /// 大廳專屬轉場圖層事件
    /// </summary>
    public enum AuthLoadingEventType {
        /// <summary>
        /// Shares several names with CavLoadingEventType but not their values. LoginHideCanvas is 2
        /// here against 17 there, EnterLobby 3 against 10, and ShowTip 7 against 8.
        /// </summary>
        ShowCanvas, HideCanvas,
        LoginHideCanvas, EnterLobby, EnterGame, SetProgressbar, SetLoadingSize, ShowTip
    }

    /// <summary>
    /// 抽卡系統事件
    /// </summary>
    public enum GachaEventType {
        /// <summary>
        /// GachaUserSpin is appended last and is 27, which leaves SpinResult 0 through
        /// OnCloseEtherWorkshop 26 unchanged. Inserting a member in the middle would instead shift
        /// every later value wherever one is kept as a number.
        /// </summary>
        SpinResult, AnimationStep1, FinishStep1, AnimationStep2, BookAnimationFinish,
        FinishStep2, ResultDetail, ResultFinish, OnTouch, OnInformation, OnBookFinish,
        OnOpenExchange, OnCloseExchange, ExchangeList, ExchangeUse, RebuildExchange,
        OnExchangeTarget, OnPrizeUpdate, OnExchangeSwitchMain, OnReconnect, SpinInfo,
        SpinAgain, ResultReadyClose, OpenEtherWorkshop, OnPoolsUpdate, OnPoolInfoUpdate,OnCloseEtherWorkshop,
        // Members its callers also use.
        GachaUserSpin
    }

    /// <summary>
    /// 以太工坊事件
    /// </summary>
    public enum EtherWorkshopEventType {
        /// <summary>
        /// Members run from ShowCanvas 0 to DecompositionSkillCount 5. DecompositionRequest is
        /// declared by name as that member, so it stays equal to it even if members are added
        /// before it. Because the two are the same constant, one switch cannot list both as case
        /// labels.
        /// </summary>
        ShowCanvas, UpdateEtherAmount, DecompositionCharacterSelect, DecompositionSkillSelect,
        DecompositionSkillUnselect, DecompositionSkillCount, DecompositionFinish, DecompositionFail,
        ExchangeCharacterSelect, ExchangeSkill, ExchangeItem, ExchangeGold, DecompositionWarning, ReloadExchangeSkill, ReloadExchangeItem,
        ReloadExchangeGold, ReloadSkillList, Unwarning, OpenInfo, DecompositionSetCount, DecompositionConfirm
        , SkillDecompositionConfirm,DecompositionWarningConfirm, ShowSkillExchangeView, ShowGoldExchangeView, GoldExchangeConfirm
        , RefreshSkillCurrency, ExchangeFail, RewardShowSkipped, ExchangeListFail,
        // Members its callers also use.
        DecompositionSkillUnSelect,
        /// <summary>
        /// This member is 31 and DecompositionSkillUnSelect just above it is 30. The UnSelect
        /// spelling is a separate member from DecompositionSkillUnselect (4), so code handling one
        /// value does not see the other.
        /// </summary>
        UpdateSelectEtherSkill,
        // The decomposition dialog raises the count the workshop and its skill cells hear as DecompositionSkillCount
        // (the form the ether guide raises).
        DecompositionRequest = DecompositionSkillCount
    }


    /// <summary>
    /// 大廳圖層事件
    /// </summary>
    public enum LobbyCanvasEventType {
        /// <summary>
        /// HideCanvas 0 and ShowCanvas 1, then the Clone members from CloneSetting 2 to
        /// ClonePrivacyPolicy 10.
        /// </summary>
        HideCanvas, ShowCanvas, CloneSetting, CloneAnnouncement, CloneRank,
        CloneAccountManage, CloneDeleteAccount, CloneFAQ, CloneLanguage, CloneTermsOfService, ClonePrivacyPolicy
    }

    /// <summary>
    /// 大廳事件
    /// </summary>
    public enum LobbyEventType {
        /// <summary>
        /// LobbyEventType has its own HideCanvas and ShowCanvas far down the list. Their values are
        /// unrelated to LobbyCanvasEventType's 0 and 1.
        /// </summary>
        KickOut, GoTo, OpenStore, OpenMainStory, HideLobbyBottom, ShowLobbyBottom, OpenCharaterInfo,
        OpenCharaterInfoToTry, OpenCharaterInfoToSkin, LobbyOpenCharaterInfo, SpinRecord, ShowLobby,
        HideLobby, UpdateIcon, UpdateNickName, DeleteAccountTip, OnCloseSetFavoriteCharacter,
        GetCharacterList, HideFirstReserve, GetCardGameList, LobbyMoveIn, LobbyMoveOut, ClickCharacterGoToList,
        ClickCharacterGoToInfo, ShowAnnouncement, ShowNowActivity, ShowMail, ShowSetting, ShowRankingList, ShowFriend,
        ShowLeague, ShowMission, DoLogOut, ShowTutorialPart2View, DefaultsVersion, ShowQA, SystemCondition,
        TiroFinish, FirstReserveFinish, UpdateNickNameCost, HideCurrentUI, BACK, NormalLobby,
        // Members its callers also use.
        AllClosePopup,
        BG_ANIMATION_CONTROL,
        /// <summary>
        /// Back and the earlier BACK are distinct members with distinct values, because C# names
        /// are case-sensitive; code handling one does not handle the other.
        /// </summary>
        Back,
        BackLogin,
        BackToLobby,
        BackToMainPage,
        BaseCreateHide,
        BeginChangeScene,
        CanvasDisable,
        CanvasHide,
        CharacterPanel,
        ClearLobbyBlackboards,
        ClickReturn,
        ClickStartFightButton,
        Close,
        CloseAll,
        CloseAllCanvas,
        CloseAllLobbyChirld,
        CloseCanvas,
        CloseCanvasSocietiesVictory,
        CloseCurrUI,
        CloseCurrentWindow,
        CloseDetailStatus,
        CloseHallInterface,
        CloseHomeBuildingCharacter,
        CloseLobbyAllScene,
        CloseLobbyEvent,
        CloseMainWindow,
        CloseSelectMenu,
        CloseTool,
        CloseUI,
        DataInitialized,
        DestroyLobby,
        Disconnect,
        DoLogin,
        EnterLobby,
        EnterScene,
        EnterStart,
        EscapeButtonPress,
        FadeOut,
        GameEnter,
        GoToHome,
        GoToLobby,
        GoToLogin,
        Hide,
        HideAllCanvas,
        HideAllPanel,
        HideAllWindowReturnLobby,
        HideButtonTip,
        HideCanvas,
        HideCanvasAndMenu,
        HideOther,
        IconChanged,
        Init,
        Initial,
        InitializeStarted,
        LeaveGamePlayEvent,
        LobbyIdleStart,
        LobbyOpen,
        LobbyStatusReset,
        Lobby_HideInitUI,
        LogoutComplete,
        MaskClick,
        OnBackLobby,
        OnEnterLobby,
        OnHide,
        OnLobbyEnter,
        OnQuit,
        OnUpdate,
        OpenCallback,
        OpenGift,
        OpenLobby,
        OpenMainMenu,
        QuitCanvas,
        RemoveCanvasInLobby,
        Removed,
        ResetToDefault,
        ResetUI,
        ReturnMainView,
        STARTMATCH,
        SelectTab,
        SelectType,
        ShowCanvas,
        StartLocal,
        SwitchFun,
        SwitchLobbyPanel,
        SwitchToHome,
        Three,
        TransitionScene,
        TriggerLogOut,
        TriggerResetPage,
        eLoadingProgressDone,
        // Members its callers also use.
        ClubRaceGroupLeave,
        Gallery
    }

    /// <summary>
    /// ReloadCharacterList is 5, and UpdateCharacterList, RefreshCharacterList and
    /// ResetCharacterList each have their own value; the four never compare equal.
    /// </summary>
    public enum LobbyCharacterEventType {
        SetSkillListInfo, SetSkinListInfo, ShowSkinSet, TrialSkin, SetCharacterList, ReloadCharacterList,
        ReloadSkillList, SetCharacterSkin, CloseCharacterInfo, BackCharacterInfo, BackCharacterList, SetCharacterMode,
        ReloadCharacterSkin, CharacterLevelUp, PlayCharacterLevelUpStart, PlayCharacterLevelUpFinish, UpdateCharacterList, SkillLevelUp,
         SkinMoveMidder, SkinMoveDefual, CloseFullBody, SkinMoveOut, CloseSetSkinBlock, FightDeploy, FightDeployFinish,
        SkillInfoBuffTipMessage, OpenSelectCharacterList, SelectCharacterForMatch, DeleteCharactersForMatch, PlaySkinPreviewAction, ReloadAppearance,
        // Members its callers also use.
        CloneSkillInfo,
        RefreshCharacterList,
        ResetCharacterList
    }

    /// <summary> 角色升級事件 </summary>
    public enum CharacterLevelUpEventType {
        /// <summary>
        /// CheckCharacterLevelUpAnimation 0, SetCharacterLevelUpData 1, CheckCharacterLevelUp 2.
        /// </summary>
        CheckCharacterLevelUpAnimation, SetCharacterLevelUpData,
        // Members its callers also use.
        CheckCharacterLevelUp
    }

    /// <summary>
    /// Store is 0, so an unassigned MallTab holds Store.
    /// </summary>
    public enum MallTab {
        Store,
        Library,
    }

    /// <summary>
    /// None is 0 and is the value an unassigned LobbyTarget holds. The others count up in
    /// declaration order from Lobby 1, so Career, Mall and Society, appended at the end, take the
    /// three highest values.
    /// </summary>
    public enum LobbyTarget {
        None,
        Lobby, Gacha, EtherWorkshop, Character, CharacterEditorSkill,
        CharacterEditorSkin, Shop, Battle, UserProfile, BattleRecord, Activity,
        DailTopic, BranchType, Special, StudentProgress, Mail, Setting,
        Friend, Discuss, League, Announcement, OverallRanking, BattlePass, FightSetting,
        Plot, PlotDetail, MainStory, FocusMainStory, MainStoryChapter, QualifyingFightMatch, QualifyingFightMatch_CharacterSelect, FriendFightMatch,
        Achievement, AccountUpLv, Tiro, BeginnerGift, GetCharacter, MatchFight, MatchFight_CharacterSelect, ClubRaceGroupFightMatch,
        // Members its callers also use.
        Career,
        Mall,
        Society
    }

    /// <summary>
    /// 背景事件
    /// </summary>
    public enum BackgroundEventType {
        /// <summary>
        /// SetCharacterSkin 0, OnUISwitch 1, ChangeBackground 2, ResetBackground 3.
        /// LobbyCharacterEventType also has a SetCharacterSkin, with the value 7.
        /// </summary>
        SetCharacterSkin,
        OnUISwitch,
        ChangeBackground,
        ResetBackground
    }

    /// <summary>
    /// Poker 0 through Arcade 4.
    /// </summary>
    public enum MenuItemType {
        Poker,
        Slot,
        Fish,
        Live,
        Arcade
    }

    /// <summary>
    /// 表情事件
    /// </summary>
    public enum EmojiEventType {
        ShowEmoji,
        ClearAll
    }

    /// <summary>
    /// 設置表情包事件
    /// </summary>
    public enum EmojiSettingEventType {
        ShowCanvas, UpdateEmojiData
    }

    /// <summary> 分類類型 </summary>
    public enum MsgTypeEnum {
        /// <summary>
        /// Str 0, Picture 1, Fight 2, DateTip 3, UnreadTip 4, Spacer 5; an unset MsgTypeEnum reads
        /// as Str.
        /// </summary>
        Str, Picture, Fight, DateTip, UnreadTip, Spacer
    }

    /// <summary>
    /// 聊天系統
    /// </summary>
    public enum ChatEventType {
        ChatReceive, ChatHistory, ChatUnread, ChatMessageList, SystemReceive, ChatHistoryFailed
    }

    /// <summary>
    /// 好友對局結果圖層事件
    /// </summary>
    public enum CanvasFriendResultEventType {
        ShowCanvas, HideCanvas, QuitRoom
    }

    /// <summary>
    /// 打靶比賽事件
    /// </summary>
    public enum FightMatchCharacterEventType {
        /// <summary>
        /// The appended members count on from SetQuitProgress 17, so
        /// CloseCanvasQualifyingFightMatch is 18, None is 19 and Setting 20. An unassigned value is
        /// therefore OpenFightMatchCharacter (0), not None.
        /// </summary>
        OpenFightMatchCharacter, CloseFightMatchCharacter, OnMatchCharacterID,
        OnMatchOutEffect, OnGameLoadFinish, OnFightMatchAgain, OnShowTransition,
        OnSelectGroupIndex, ScreenLoadingFinish, RecordStart, LoadingFail, HideLoading,
        PlayTransition, OnShowTutorialTransition, UpdateData, ShowQuitTransition,
        FinishQuitTransition, SetQuitProgress,
        // Members its callers also use.
        CloseCanvasQualifyingFightMatch,
        None,
        Setting
    }

    /// <summary> 戰鬥提示事件 </summary>
    public enum FightTipEventType {
        /// <summary>
        /// Reset 0, Close 1. EventTriggerType declares a field named FightTipEventType, so inside
        /// that class the simple name means the field, and this enum must be written as
        /// Utility.FightTipEventType.
        /// </summary>
        Reset,
        // Members its callers also use.
        Close
    }

    /// <summary>
    /// 取得角色服務类型
    /// </summary>
    public enum GetCharacterSourceEnum {
        /// <summary>
        /// None 0, then explicitly MainStory 1, FirstReserve 2 and Activities7DayEvent 3. NotSource
        /// counts on from the member before it and so is 4; any new explicit member set to 4 would
        /// share its value.
        /// </summary>
        None,
        MainStory = 1,
        FirstReserve = 2,
        Activities7DayEvent = 3,
        // Members its callers also use.
        NotSource
    }

    /// <summary>
    /// GetCharacter 0, GetCharacterList 1, Finish 2.
    /// </summary>
    public enum GetCharacterEventType {
        GetCharacter, GetCharacterList, Finish
    }

    /// <summary>
    /// 一般對局事件
    /// </summary>
    public enum NormalMatchEventType {
        /// <summary>
        /// ErorrReady is the member's exact spelling; values run from HideCanvas 0 to ErorrReady 4.
        /// </summary>
        HideCanvas, OnMatchCancel, SetNormalMatchInfo,
        StartMatchCountdown, ErorrReady
    }

    /// <summary>
    /// 遊戲背景事件
    /// </summary>
    public enum GameBackgroundEventType {
        /// <summary>
        /// Eight members, from StartBackground 0 to PlayGameStartEffect 7.
        /// </summary>
        StartBackground, StartTopBackground, StopBackground, LoadBG, ShowTopBackground, HideTopBackground,
        StartDrone, PlayGameStartEffect
    }

    /// <summary>
    /// 遊戲規則提示事件
    /// </summary>
    public enum GameRuleTipEventType {
        ShowCanvas, HideCanvas
    }

    /// <summary>
    /// 遊戲圖層事件
    /// </summary>
    public enum GameCanvasEventType {
        HideCanvas, ShowCanvas
    }

    /// <summary>
    /// 小組賽對局事件
    /// </summary>
    public enum GroupMatchEventType {
        /// <summary>
        /// OnMatchCancel is 2 and MatchCancelRejected 8, so Cancel equals 2 and CancelFail equals
        /// 8. A value raised as Cancel is the value a listener compares against OnMatchCancel.
        /// ClubRaceGroupMatchEventType repeats this layout and these aliases member for member.
        /// </summary>
        HideCanvas, ShowReadyCanvas, OnMatchCancel, SetGroupMatchInfo,
        StartGroupMatchCountdown, OnReady, StartTableAnimation, SetRobot,
        MatchCancelRejected, ReadyRejected,
        // The names the cancel reply's handler raises, for the members the match screen hears.
        Cancel = OnMatchCancel,
        CancelFail = MatchCancelRejected
    }

    /// <summary>
    /// 特效圖層
    /// </summary>
    public enum EffectLayerEventType {
        /// <summary>
        /// Hide and Show pairs alternate, so each Hide member is even and each Show member odd
        /// (HideCardLayer 0, ShowCardLayer 1 and so on to ShowWaitSkill 5). The two Mask members
        /// are 6 and 7.
        /// </summary>
        HideCardLayer, ShowCardLayer, HideCasting, ShowCasting, HideWaitSkill, ShowWaitSkill,
        // Members its callers also use.
        MaskOpponentRowCards,
        MaskOpponentWholeBoardCards
    }

    /// <summary>
    /// 獎勵事件
    /// </summary>
    public enum AwardEventType {
        /// <summary>
        /// PlayAward is 1 and Closed 2 here, but 0 and 1 in DicingEventType, so the shared names do
        /// not carry shared values.
        /// </summary>
        SetAwardsData, PlayAward, Closed, RecordReadAck,
        // Members its callers also use.
        CreateAward
    }

    /// <summary>
    /// 擲骰玩法事件
    /// </summary>
    public enum DicingEventType {
        PlayAward, Closed, RestartEvent, SetDiceData, TryPlayback
    }

    /// <summary>
    /// 擲骰子事件
    /// </summary>
    public enum DiceEventType {
        RollStart, RollEnd
    }

    /// <summary> 骰子地圖格子類型 </summary>
    public enum DiceMapCellType {
        /// <summary>
        /// The values are explicit and Unknown is -1, so an unassigned DiceMapCellType holds Start
        /// (0), not Unknown. A cell code with no named member, such as 7, still casts without error
        /// and matches none of these names.
        /// </summary>
        Unknown = -1,
        Start = 0,
        Coin = 1,
        Chest = 2,
        Forward = 3,
        Reroll = 4,
        Back = 5,
        Warp = 6,
    }

    /// <summary> 骰子地圖移動方式 </summary>
    public enum DiceMapMove {
        /// <summary>
        /// Walk 0, Back 1, Warp 2, Forward 3. DiceMapCellType has Back 5 and Warp 6, so a cast
        /// between the two enums does not carry the name across: DiceMapCellType.Back cast gives 5,
        /// which is no DiceMapMove member.
        /// </summary>
        Walk, Back, Warp,
        // Members its callers also use.
        Forward
    }

    /// <summary> 骰子地圖結算原因 </summary>
    public enum DiceMapSettleReason {
        /// <summary>
        /// Unknown -1, Gained 0, DailyLimit 1, then Battle 2 and TodayFull 3 by counting on. An
        /// unassigned value is Gained, not Unknown.
        /// </summary>
        Unknown = -1,
        Gained = 0,
        DailyLimit = 1,
        // Members its callers also use.
        Battle,
        TodayFull
    }

    /// <summary>清空返回圖層事件類型</summary>
    public enum BackEventType {
        /// <summary>
        /// Values count from CloseGachaInfo 0, and the 54 Close members take 0 to 53. The appended
        /// Back, BackAction and BackFromDeck are therefore 54, 55 and 56.
        /// </summary>
        CloseGachaInfo,
        CloseGachaSpineStart, CloseGachaSpineResult, CloseGachaSpinRecord, CloseGachaExchange,
        CloseGachaExchangeInput, CloseCharacterListDropDown, CloseCharacterInfo, CloseCharacterInfoFullView,
        CloseCharacterSkin, CloseCharacterFullSkin, CloseCharacterFightSkin, CloseCharacterSkillEditor,
        CloseCharacterSkillInfo, CloseCharacterTry, CloseMail, CloseMailDetail, CloseAnnouncement,
        CloseSetting, CloseUserProfile, CloseUserProfileIconSet, CloseUserProfileEditorName,
        CloseBattleRecord, CloseMission, CloseFirstReserve, CloseShop,
        CloseActivity, CloseFriendList, CloseLeague, CloseRanking, CloseBattleSetMode,
        CloseBattleCharacterEditor, CloseBattleSkillEditor, CloseMatching, CloseMessageBox,
        CloseMissionGetItem, CloseMailGetItem, CloseGamePass, CloseGamePassReward, CloseGamePassInstructions,
        CloseAchievement, CloseCustomerService, CloseFAQ, ClosePrivacyPolicy, CloseTermsOfService,
        CloseAccountManage, CloseBindAccount, CloseDeleteAccount, CloseDeleteAccountTip, CloseAccountUpLv, ClosePlot, ClosePlotDetail, CloseMainStory,
        CloseOverallRanking,
        // Members its callers also use.
        Back,
        BackAction,
        BackFromDeck
    }

    /// <summary>
    /// 主線故事事件
    /// </summary>
    public enum MainStoryEventType {
        /// <summary>
        /// ShowMainStory 0 through VictoryWalkSkipped 12, in declaration order across the lines.
        /// </summary>
        ShowMainStory, UpdateMainStoryFirst, ShowMainStoryFirst, HideMainStory,
        UpdateMainStory, SelectMainStory,
        NavigatePage, NextChapter, ManualBrowseChapter, VictoryWalkArrived,
        CloseMainStoryChapter, UpdateRed, VictoryWalkSkipped
    }

    /// <summary>登入系統的事件</summary>
    public enum DeviceLoginRequestEventType {
        /// <summary>
        /// Every request enum from here through GameVersionRequestEventType has a single Do…API
        /// member. That member is 0, which is also the value of an unassigned field of its type.
        /// </summary>
        DoDeviceLoginAPI
    }

    /// <summary>
    /// Each response enum lists its Complete member first (0) and its Failed member second (1).
    /// EmailLoginResponseEventType and EmailCreateResponseEventType add a third member with the
    /// value 2.
    /// </summary>
    public enum DeviceLoginResponseEventType {
        OnDeviceLoginComplete,
        OnDeviceLoginFailed
    }

    public enum GoogleLoginRequestEventType {
        DoGoogleLoginAPI
    }

    public enum GoogleLoginResponseEventType {
        OnGoogleLoginComplete,
        OnGoogleLoginFailed
    }

    public enum FBLoginRequestEventType {
        DoFBLoginAPI
    }

    public enum FBLoginResponseEventType {
        OnFBLoginComplete,
        OnFBLoginFailed
    }

    public enum DiscordLoginRequestEventType {
        DoDiscordLoginAPI
    }

    public enum DiscordLoginResponseEventType {
        OnDiscordLoginComplete,
        OnDiscordLoginFailed
    }

    public enum DiscordStateRequestEventType {
        DoDiscordStateAPI
    }

    public enum DiscordStateResponseEventType {
        OnDiscordStateComplete,
        OnDiscordStateFailed
    }

    public enum CbtLoginRequestEventType {
        DoCbtLoginAPI
    }

    public enum CbtLoginResponseEventType {
        OnCbtLoginComplete,
        OnCbtLoginFailed
    }

    /// <summary>
    /// Its only member has the same name and value (0) as DeviceLoginRequestEventType's. The two
    /// are different types and cannot be compared without a cast.
    /// </summary>
    public enum CacheEventType {
        DoDeviceLoginAPI
    }

    public enum EmailLoginRequestEventType {
        DoEmailLoginAPI
    }

    /// <summary>
    /// DoLogin is 2, after OnEmailLoginComplete 0 and OnEmailLoginFailed 1;
    /// EmailCreateResponseEventType's Register is likewise 2.
    /// </summary>
    public enum EmailLoginResponseEventType {
        OnEmailLoginComplete,
        OnEmailLoginFailed,
        DoLogin
    }

    public enum EmailCreateRequestEventType {
        DoEmailCreateAPI
    }

    public enum EmailCreateResponseEventType {
        OnEmailCreateComplete,
        OnEmailCreateFailed,
        Register
    }

    public enum EmailForgotPasswordEventType {
        DoEmailForgotPasswordAPI
    }

    public enum EmailForgotPasswordResponseEventType {
        OnEmailForgotPasswordComplete,
        OnEmailForgotPasswordFailed
    }

    public enum EmailForgotPasswordVerifyRequestEventType {
        DoEmailForgotPasswordVerifyAPI
    }

    public enum EmailForgotPasswordVerifyResponseEventType {
        OnEmailForgotPasswordVerifyComplete,
        OnEmailForgotPasswordVerifyFailed
    }

    public enum EmailVerifyRequestEventType {
        DoEmailVerifyAPI
    }

    public enum EmailVerifyResponseEventType {
        OnEmailVerifyComplete,
        OnEmailVerifyFailed
    }

    public enum GameVersionRequestEventType {
        DoGameVersionAPI
    }

    public enum GameVersionResponseEventType {
        OnGameVersionComplete,
        OnGameVersionFailed
    }

    /// <summary> 暱稱驗證結果 </summary>
    public enum NameValidationResult {
        /// <summary>
        /// Valid 0, InvalidLength 1, InvalidChar 2, AllNumbers 3, SensitiveWord 4. Success is
        /// declared as Valid, so it is also 0, and an unassigned result equals both.
        /// </summary>
        Valid, InvalidLength, InvalidChar, AllNumbers, SensitiveWord,
        // The nickname step's name for a valid result (NameValidator answers Valid).
        Success = Valid
    }

    /// <summary> 快速提示事件 </summary>
    public enum FastTipEventType {
        /// <summary>
        /// Every member here is 0. If the value is turned into text with ToString, which of the
        /// four names comes back is not fixed; comparing the values themselves is unaffected.
        /// </summary>
        Tip,
        // The names CanvasFastTip hears and the result screens raise the callers' Tip under.
        CreateFastTip = Tip,
        PassEXP = Tip,
        SetExp = Tip
    }

    /// <summary> 每日任務進度顯示分類事件 </summary>
    public enum DailyMissionProgressType {
        CloseTip, ReloadDaily, RecordList
    }

    /// <summary>
    /// 被打擊類型事件
    /// </summary>
    public enum HitEventType {
        Flashing, ResetFlashing
    }

    /// <summary> 取得項目提示類型事件 </summary>
    public enum ItemEventType {
        /// <summary>
        /// Members run from GetItemEvent 0 through GetNew 8 in declaration order, with
        /// CloseItemInfo 6 and View 7.
        /// </summary>
        GetItemEvent,
        SilenceGetItemEvent, CheckItemInfo,CheckPrizeInfo, GetItemConfirmClicked, GetItemClosed,
        CloseItemInfo,
        View,
        GetNew,
    }

    /// <summary>
    /// 領取按鈕狀態
    /// </summary>
    public enum ItemInfoButtonState {
        /// <summary>
        /// None 0, Claimable 1, Claimed 2, NotReached 3; an unassigned state is None.
        /// </summary>
        None,   //不使用
        Claimable,  //可領取
        Claimed,    //已領取
        NotReached  //未達成
    }

    /// <summary> 戰鬥劇情事件 </summary>
    public enum BattlePlotEventType {
        /// <summary>
        /// ShowBattlePlot 0 to SetPlot 3, then the four Check members, from CheckEnterCondition 4
        /// to CheckQuitCondition 7.
        /// </summary>
        ShowBattlePlot, HideBattlePlot, UpdateBattlePlot, SetPlot,
        CheckEnterCondition, CheckStartCondition, CheckEndCondition, CheckQuitCondition
    }

    /// <summary> 隱藏側別 </summary>
    public enum HideSide {
        /// <summary>
        /// Values start at 1 (Left), so the default 0 of an unassigned HideSide names no member and
        /// matches none of Left, Right or RightLong.
        /// </summary>
        Left = 1, Right = 2, RightLong = 3
    }

    /// <summary>
    /// 遮罩圖層事件
    /// </summary>
    public enum BlockEventType {
        /// <summary>
        /// ShowBlock 0, HideBlock 1, ShowTransactionBlock 2, HideTransactionBlock 3.
        /// </summary>
        ShowBlock,
        HideBlock,
        ShowTransactionBlock,
        HideTransactionBlock
    }

    /// <summary>
    /// 卡牌對局事件
    /// </summary>
    public static class CardGameType {
        /// <summary>
        /// GameTypePoint and GameTypeRank are 0 and 1, the same values as Normal and RandomFight,
        /// and as RankFight and Ranking, below. Many names in this class share a value: they are
        /// interchangeable in comparisons, but two of them cannot both be case labels in one
        /// switch.
        /// </summary>
        public const int GameTypePoint = 0;
        public const int GameTypeRank = 1;
        // Card game type codes (CacheData.GetCardGameType) the callers compare with: 0 normal, 1 season rank, 2 qualifying,
        // 4 story PvE, 41 story plot, 5 ranked, 6 club daily boss, 7 club week boss, 8 club race group, 9 monster test.
        // The match screen's random (normal) and rank fights (RankFight) are the server's MatchType 0 and 1, as is Ranking.
        public const int Normal = 0;
        // A ranked match's round result (TableResultComment: kept in TableResultList, the round banner of ResultRankModule).
        public const int Rank = 5;
        /// <summary>
        /// QualifyingRound is the only name for 2, and no name here has the value 3.
        /// </summary>
        public const int QualifyingRound = 2;
        /// <summary>
        /// 4 is also KillBoss and Plot1P, and 41 is also NeverForget and Plot2P.
        /// </summary>
        public const int Pve = 4;
        public const int PveSingle = 41;
        public const int Ranked = 5;
        /// <summary>
        /// 6 is also SocietiesFight, and 7 is also ArenaFight.
        /// </summary>
        public const int ClubDailyBoss = 6;
        public const int WeekBoss = 7;
        public const int ClubRaceGroupRound = 8;
        public const int Monster = 9;
        // Other modes the callers name, each its own code (nothing pins these values).
        public const int AcceptBossChallenge = 100;
        public const int Archery = 101;
        public const int ArenaFight = 7;
        public const int AutoChess = 103;
        public const int BaseballComic = 104;
        public const int BeginnerGroup = 105;
        public const int Blackjack = 106;
        public const int Board = 107;
        public const int Boss = 108;
        public const int CRG = 109;
        public const int CasualPVE = 110;
        public const int ClubDailyBossSingle = 111;
        public const int ClubRaceGroup = 112;
        public const int ConsumeRound = 113;
        public const int DouNiu = 114;
        public const int Eazy = 115;
        public const int EazyGanK = 116;
        public const int EveryShape = 117;
        public const int ExTigerDragon = 118;
        public const int Export = 119;
        public const int FriendFight = 120;
        public const int FriendPK = 121;
        public const int FriendRank = 122;
        public const int FriendRoomFight = 123;
        public const int Gaming_Version_OLD_Tutorial = 124;
        public const int Gold = 125;
        public const int KillBoss = 4;
        public const int L4D = 127;
        public const int Match = 128;
        public const int Mcrps = 129;
        public const int Mix = 130;
        /// <summary>
        /// NULL and None are ordinary int constants, 131 and 133, not null or zero.
        /// </summary>
        public const int NULL = 131;
        public const int NeverForget = 41;
        public const int None = 133;
        public const int NormalFight = 134;
        public const int NormalGame = 135;
        public const int OuterPacketRain = 136;
        public const int PVE = 137;
        public const int Plot1P = 4;
        public const int Plot2P = 41;
        public const int QuickRankedGroup = 140;
        public const int RandomFight = 0;
        public const int RankFight = 1;
        public const int RankedGame = 143;
        public const int RankedGroup = 144;
        public const int Ranking = 1;
        public const int Rookies = 146;
        public const int Ror = 147;
        public const int SOS = 148;
        public const int Single = 149;
        public const int SocietiesFight = 6;
        public const int SpecialTraining = 151;
        public const int Standard = 152;
        public const int SuperVS = 153;
        public const int Texas = 154;
        public const int TigerDragon = 155;
        public const int Trial = 156;
        public const int WeakenedPve = 157;
        public const int Zone = 158;
        /// <summary>
        /// ko, olympic and koFinish are 159, 160 and 161; the lower-case names are referenced
        /// exactly as written.
        /// </summary>
        public const int ko = 159;
        public const int olympic = 160;
        public const int koFinish = 161;
        /// <summary>
        /// QualifyingGame is 162, distinct from QualifyingRound 2.
        /// </summary>
        public const int QualifyingGame = 162;
    }

    /// <summary>
    /// 客服系統
    /// </summary>
    public enum CustomerServiceEventType {
        OpenCustomerService
    }

    /// <summary>
    /// 角色技能事件
    /// </summary>
    public enum CharacterSkillEventType {
        /// <summary>
        /// Values count from InitIdle 0 across all the lines, so ClearBuffEffect is 33. Sleep (6)
        /// and Poison (14) here are unrelated to CharacterState's Sleep 4 and Poison 64 flags.
        /// </summary>
        InitIdle, Idle, CastingOn, CastingOff, CharacterSet, Daze, Sleep, Hit, Win, Tie, Lose, ReleaseSkill,
        ClearAll, RemoveReleaseID, Poison, Burning, UltimateCheck, UltimateEnd, PowerfulStrike, NormalStrike,
        BreakShield, PowerBuffStrike,NormalBuffStrike, HitShield,CharacterGameIn, CloneBuff, RemoveBuff,
        UpdateBuffStacked, SkillFinish,CastSkillRankSpine, CastSkillRankAudio, BuffLoadFinish, ResultClearAll,
        ClearBuffEffect,
        // Members its callers also use.
        CastSkillRankFx,
        /// <summary>
        /// CastingSkill is 35. StackBuff (39) and UpdateBuff (41) are separate values from
        /// UpdateBuffStacked (27).
        /// </summary>
        CastingSkill,
        ProgresStart,
        RemoveSkill,
        SkillHit,
        StackBuff,
        UltimateBack,
        UpdateBuff
    }

    /// <summary>
    /// 角色模式
    /// </summary>
    public enum CharacterMode {
        /// <summary>
        /// None 0, FullBody 1, Game 2, Lobby 3.
        /// </summary>
        None, FullBody, Game, Lobby
    }

    /// <summary>
    /// 連擊事件
    /// </summary>
    public enum ComboEventType {
        /// <summary>
        /// SelectCombo 0, ResetCombo 1, ComboSuccess 2, ComboUpdate 3.
        /// </summary>
        SelectCombo, ResetCombo,
        // Members its callers also use.
        ComboSuccess,
        ComboUpdate
    }

    /// <summary>
    /// 戰鬥元素
    /// </summary>
    public enum BallElementType {
        Target, Crate, Bar, Boss
    }

    /// <summary>
    /// 箱子類型
    /// </summary>
    public enum BallCrateKind {
        /// <summary>
        /// Multi 0, Power 1, Rate 2. BallPowerUp also has Multi 0 and Rate 2 but Damage at 1, so
        /// casting a crate kind to a power-up turns Power into Damage.
        /// </summary>
        Multi, Power, Rate
    }

    /// <summary>
    /// 強化類型
    /// </summary>
    public enum BallPowerUp {
        Multi, Damage, Rate
    }
    
    /// <summary>
    /// 挑戰失敗原因
    /// </summary>
    public enum BallFailReason {
        /// <summary>
        /// None is 0, the value of an unassigned reason; the four reasons run from BossCrossed 1 to
        /// RateTooLow 4.
        /// </summary>
        None,
        BossCrossed,
        TooManyMissed ,
        BossAlive,
        RateTooLow
    }

    /// <summary>
    /// 對局事件
    /// </summary>
    public enum NormalBattleEventType {
        /// <summary>
        /// NormalBattleEventType and SpinWheelEventType each have only GetGo, 0 in both, yet they
        /// are different types.
        /// </summary>
        GetGo,
    }

    /// <summary>
    /// 轉盤事件
    /// </summary>
    public enum SpinWheelEventType {
        GetGo,
    }

    /// <summary>
    /// 信箱事件
    /// </summary>
    public enum MailEventType {
        /// <summary>
        /// ShowMail 0 through SetGetItemWelcomeBox 9, in declaration order.
        /// </summary>
        ShowMail, HideMail, UpdateMailList, ShowMailDetail, ClickMailDetail,
        HideMailDetail, ClickGetItem, UpdateGetItem, ShowGetItem, SetGetItemWelcomeBox
    }

    /// <summary>
    /// 設定事件
    /// </summary>

    /// <summary>
    /// 帳號管理事件
    /// </summary>
    public enum AccountManageEventType {
        /// <summary>
        /// ShowAccountManage 0 through OpenAccountUpLv 21. The FB, Google and Apple Success, Failed
        /// and Cancel members form consecutive triples starting at 5, 8 and 11; OnLoginResult is 14
        /// and OnLineLoginSuccess 15.
        /// </summary>
        ShowAccountManage, BindAccount, DeleteAccount,OpenDeleteAccountTip, GetPlatformAccountInfo,
        OnFBLoginSuccess, OnFBLoginFailed, OnFBLoginCancel,
        OnGoogleLoginSuccess, OnGoogleLoginFailed, OnGoogleLoginCancel,
        OnAppleLoginSuccess, OnAppleLoginFailed, OnAppleLoginCancel,
        OnLoginResult, 
        OnLineLoginSuccess,OnLineLoginFail,OnLineLoginCancel,
        OnLineLoginResult, OnLineLogOut, OnLineLogOutResult,
        OpenAccountUpLv,
    }

    /// <summary>
    /// 刪除帳號事件
    /// </summary>
    public enum DeleteAccountEventType {
        ShowDeleteAccount
    }

    /// <summary>
    /// 帳号等级变化类型
    /// </summary>
    public enum LevelChangeType {
        /// <summary>
        /// None 0, Upgrade 1, Downgrade 2.
        /// </summary>
        None,
        Upgrade,
        Downgrade
    }

    /// <summary>
    /// 任務列表
    /// </summary>
    public enum MissionsEventType {
        /// <summary>
        /// OpenCustomerService is 2 here and 0 in CustomerServiceEventType.
        /// </summary>
        ShowMissions, UpdateMissionsTab, OpenCustomerService, UpdataMissionsData,
        RecieveMissionGetItem, MissonGetItemUpData
    }

    /// <summary>
    /// 取得項目
    /// </summary>
    public enum GetItemEventType {
        /// <summary>
        /// ConfirmClicked is 1 here and also 1 in MailGetItemEventType, by position only.
        /// </summary>
        ShowItem, ConfirmClicked, ShowAllFinish
    }

    /// <summary>
    /// 任務取得項目
    /// </summary>
    public enum MissionGetItemEventType {
        ShowMissonGetItem
    }
    /// <summary>
    /// 信箱取得項目
    /// </summary>
    public enum MailGetItemEventType {
        ShowMailGetItem, ConfirmClicked
    }

    /// <summary>
    /// 首次充值
    /// </summary>
    public enum FirstReserveEventType {
        /// <summary>
        /// OnShowFirstReserve 0, OpenFirstReserve 1.
        /// </summary>
        OnShowFirstReserve,
        // Members its callers also use.
        OpenFirstReserve
    }

    /// <summary>
    /// 商城
    /// </summary>
    public enum ShopEventType {
        OnCloseShop
    }

    /// <summary>
    /// 內購商店
    /// </summary>
    public enum IapStore {
        /// <summary>
        /// Google 0, Apple 1.
        /// </summary>
        Google, Apple
    }

    /// <summary>
    /// 活動
    /// </summary>
    public enum ActivityEventType {
        ActivityClick, PolicyClick
    }

    /// <summary>
    /// Ios訂閱
    /// </summary>
    public enum IosIAPEventType {
        /// <summary>
        /// IosIAPEventType and AndroidIAPEventType each hold one OnPurchaseComplete, 0 in both, as
        /// separate types.
        /// </summary>
        OnPurchaseComplete
    }

    /// <summary>
    /// 安卓訂閱
    /// </summary>
    public enum AndroidIAPEventType {
        OnPurchaseComplete
    }

    /// <summary>
    /// 排行榜列表
    /// </summary>
    public enum RankingEventType {
        /// <summary>
        /// RankingType is the member with value 2 here and has nothing to do with the
        /// EventTriggerType field of the same name.
        /// </summary>
        OpenRanking, HideRanking, RankingType, RankingExplain, UpdateRankingList,
        UpdateMyRanking
    }

    /// <summary>
    /// 聯盟
    /// </summary>
    public enum LeagueEventType {
        OpenLeague, HideLeague
    }

    /// <summary>
    /// 打靶事件
    /// </summary>
    public enum FightSettingEventType {
        /// <summary>
        /// OpenFightSetting 0 through ShowFriendFightMatch 5.
        /// </summary>
        OpenFightSetting, HideFightSetting, FightMatch, ShowQualifyingFightMatch, QualifyingFightMatch,
        ShowFriendFightMatch
    }

    /// <summary>
    /// 成就
    /// </summary>
    public static class MissionsAchievementCategory {
        /// <summary>
        /// The values are the literal strings as written and compare exactly, character for
        /// character.
        /// </summary>
        public const string CollectStickers = "收藏貼圖";
        public const string CollectTasks = "收藏任務";
        public const string CollectSkins = "收藏外觀";
        public const string CollectCharacters = "收藏角色";
        public const string CollectSkills = "收藏技能";
    }

    /// <summary>
    /// 主线章节锁定原因：用于差异化展示「未解锁」提示。
    /// </summary>
    public enum MainChapterLockReason {
        /// <summary>章节已解锁（Start == End），按钮可点击。</summary>
        None,
        /// <summary>前置章节未通关。</summary>
        StageNotCleared,
        /// <summary>前置章节通关，但章节星数不足。</summary>
        ScoreNotEnough,
        /// <summary>StartTime 未到。</summary>
        NotOpen,
    }

    /// <summary>
    /// 共用劇情事件
    /// </summary>

    /// <summary>
    /// 認證
    /// </summary>
    public enum AuthenticationEventType {
        UserInfo
    }

    /// <summary>
    /// 英雄募資
    /// </summary>
    public enum HeroCrowdfundingEventType {
        OpenHero, CloseHero, OpenChapter
    }

    /// <summary>
    /// 商店界面
    /// </summary>
    public enum StoreEventType {
        ShowStore, HideStore
    }

    /// <summary>
    /// Activate 0, Deactivate 1, ForceTab 2.
    /// </summary>
    public enum MallEventType {
        Activate,
        Deactivate,
        ForceTab,
    }

    /// <summary>社團競賽小組結果事件</summary>
    public enum ClubRaceGroupResultEventType {
        Received,
        ShowResultSummary,
    }

    /// <summary> 20260124 更新 新手教學 </summary>
    public enum TutorialResponseEventType {
        /// <summary>
        /// Show/Hide pairs alternate from ShowTutorialVerification 0, so each Show is even and each
        /// Hide odd up to HideTutorialPart3View 9. OverallTutorialProgress, VerificationStatus and
        /// IsBattleActive are 10 to 12. LobbyEventType's ShowTutorialPart2View is a different
        /// member with a different value.
        /// </summary>
        ShowTutorialVerification, HideTutorialVerification,
        ShowTutorialInformation, HideTutorialInformation,
        ShowTutorialPart1View, HideTutorialPart1View,
        ShowTutorialPart2View, HideTutorialPart2View,
        ShowTutorialPart3View, HideTutorialPart3View,
        OverallTutorialProgress, VerificationStatus, IsBattleActive
    }

    /// <summary>
    /// TriggerTutorial 0, ResponseTutorial 1, HideTutorial 2, ShowTutorial 3.
    /// </summary>
    public enum TutorialRequestEventType {
        TriggerTutorial, ResponseTutorial, HideTutorial, ShowTutorial,
    }

    /// <summary> 引導節點名稱 </summary>
    public static class GuideNodeNames {
        /// <summary>
        /// The values are exact node names. Case differs between members (btn_Tip against
        /// btn_touch), BannerFrameAnimation's value contains a space and parentheses, and NameTag
        /// is the plain word Left.
        /// </summary>
        public const string BtnTip = "btn_Tip";
        public const string BtnTouch = "btn_touch";
        public const string BtnSkip = "btn_skip";
        public const string TxtContent = "txt_Content";
        public const string TxtTitle = "txtTitle";
        public const string TipBtnList = "TipBtnList";
        public const string TipObj = "TipObj";
        public const string TipFrame = "TipFrame";
        public const string ImgBgFrame = "Img_BgFrame";
        public const string Block = "Block";
        public const string BannerFrameAnimation = "frame1 (1)";
        public const string FrameAnimation = "FrameAni";
        public const string PortraitMask = "Mask_iconRight";
        public const string NameTag = "Left";
        public const string NameBox = "Img_NameBoxLeft";
    }

    /// <summary>
    /// 骰子地圖—每格聚光灯创建命令（Game模块发起，Lobby响应）。
    /// </summary>
    public enum DiceMapTutorialSpotLightEventType {
        Create
    }

    /// <summary>
    /// 骰子地圖—玩家可见的规则说明事件（顶部气泡 + 画面左上「？」按钮）。
    /// </summary>
    public enum DiceMapTutorialRuleEventType {
        Show,   // 弹出/恢复 — payload 为 string（规则文案本地化 key）
        Hide    // 收起
    }

    public static class ConditionType {
        /// <summary>
        /// Literal text values; a comparison matches only these exact characters.
        /// </summary>
        public const string Before_Entering = "入場前";
        public const string Battle_Begins = "戰鬥開始";
        public const string Battle_Ends = "戰鬥結束";
        public const string Leave_Battle = "離開戰鬥";
    }

    public static class CharacterEffectDistance {
        /// <summary>
        /// SlideIn and SlideOut are both 300 and Jump is 80; the class gives no unit.
        /// </summary>
        public const float SlideIn = 300f;
        public const float SlideOut = 300f;
        public const float Shock = 10f;
        public const float Jump = 80f;
    }

    public static class CharacterEffectDuration {
        /// <summary>
        /// JumpUp and JumpDown add up to 0.5, more than Shake's 0.4; Slide is 0.35 and Fade 0.3.
        /// </summary>
        public const float Fade = 0.3f;
        public const float Slide = 0.35f;
        public const float Shake = 0.4f;
        public const float JumpUp = 0.25f;
        public const float JumpDown = 0.25f;
    }

    /// <summary>
    /// 角色狀態
    /// </summary>
    [Flags]
    public enum CharacterState {
        /// <summary>
        /// Each member except None is a distinct power of two, so states combine with | and are
        /// tested with &amp;. For example, Stun | Poison is 2 | 64 = 66, and 66 &amp; Sleep is 0.
        /// None is 0, so HasFlag(None) is true for every value.
        /// </summary>
        None = 0,
        Idle = 1,
        Stun = 2,
        Sleep = 4,
        Freeze = 8,
        Casting = 16,
        Channeling = 32,
        Poison = 64,
        Burning = 128,
        Shield = 256,
        Action_07_A = 512,
        Action_07_B = 1024,
        Action_07_C = 2048,
        Action_07_Finish = 4096,
        Type_01 = 8192,
        Type_02 = 16384,
        Type_03 = 32768
    }

    /// <summary>
    /// releaseID appears in CastingAction, SkillAction, Shield and DestroyByReleaseID, so it is the
    /// value these calls share. The cb parameter defaults to null, so callers may leave it out.
    /// </summary>
    public interface CustomizationActionInterface {
        void Initialize();
        void CastingAction(int skillID, int releaseID, string target, string layer);
        void SkillAction(int skillID, int releaseID, string target);
        void EndAction(int skillID, string animation);
        void Shield(string startAnimation, string loopAnimation, string endAnimation,
            int duration, int skillID, int releaseID, bool isAudio);
        void EndShield();
        void DestroyByReleaseID(int releaseID, Action cb = null);
        void Clear();
        void Reset();
        void CheckUltimate();
        void UltimateEnd();
        void StopEndAnimation();
        void SetAnimtaionTimeScale(float timeScale);
    }

    public interface CustomizationDefaultInterface {
        void InitializeUI(string target);
        /// <summary>
        /// Default parameter values such as endAnimation = null here and loop = true on Status come
        /// from the type the call is made through. A call through this interface uses these
        /// defaults whatever the implementing class declares.
        /// </summary>
        void Idle(string animation, string endAnimation = null);
        void GameStart(string target);
        void Casting(string startAnimation, string endAnimation, bool isAudio, int skillID);
        void Hit(string animation);
        void ShieldHit(string animation);
        void Status(string animation, bool loop = true);
        void Clear();
        void SetAnimtaionTimeScale(float timeScale);
        void Win();
        void Tie();
        void Lose();
        void PlayWin(string target);
        void PlayTie(string target);
        void PlayLose(string target);
        void Again();
    }

    /// <summary> 主題小遊戲 </summary>
    public interface IThemeMiniGame {
        ThemeMiniGameType Type { get; }
        void Begin(ThemeMiniGameSession session);
        void Abort();
    }

    /// <summary> 主題小遊戲服務 </summary>
    public interface IThemeMiniGameService {
        /// <summary>
        /// LoadRecords, Start and Settle report through callbacks rather than return values, while
        /// IsBlockedByPrev and GetEarnedCoin answer directly. Settle takes the session as well as
        /// the result.
        /// </summary>
        void LoadRecords(int eventId, Action<Dictionary<int, ThemeMiniGameLevelRecord>> callback);
        void Start(int eventId, int levelNo, Action<ThemeMiniGameStartReply> callback);
        void Settle(int eventId, ThemeMiniGameSession session, ThemeMiniGameResult result, Action<ThemeMiniGameSettleReply> callback);
        bool IsBlockedByPrev(int eventId, int levelNo);
        int GetEarnedCoin(int eventId);
    }

    /// <summary> 主題賽季活動服務 </summary>
    public interface IThemeSeasonEventService {
        void Load(int eventId, Action<ThemeSeasonEventReply> callback);
        void Claim(int eventId, int missionId, Action<ThemeSeasonClaimReply> callback);
    }

    /// <summary> 主題賽季平台服務 </summary>
    public interface IThemeSeasonPlatformService {
        bool IsStoryRead(string storyKey);
        void MarkStoryRead(string storyKey, Action callback);
        void LoadPass(int seasonId, Action<ThemeSeasonPassInfo> callback);
    }

    /// <summary> 主題賽季商店服務 </summary>
    public interface IThemeSeasonShopService {
        /// <summary>
        /// GetBalance returns long while GetBoughtCount returns int; Buy reports through its
        /// callback.
        /// </summary>
        List<StoreClass> GetItems(SeasonClass season);
        long GetBalance(SeasonClass season);
        int GetBoughtCount(StoreClass item);
        void Buy(SeasonClass season, StoreClass item, Action<ThemeSeasonShopReply> callback);
    }

    /// <summary>
    /// None 0 through Hp 5, in declaration order.
    /// </summary>
    public enum LayerEffectTyper {
        None,
        BG,
        Board,
        Casting,
        SkillSoring,
        Hp
    }

    /// <summary>
    /// 連線類型
    /// </summary>
    public enum E_Direction {
        /// <summary>
        /// Horizontal 0, Vertical 1.
        /// </summary>
        Horizontal, // 從左到右
        Vertical // 從上到下
    }

    /// <summary>
    /// None 0, FadeIn 1, FadeOut 2; this None is unrelated to the many other None members.
    /// </summary>
    public enum FadeType {
        None,
        FadeIn,
        FadeOut
    }

    /// <summary>
    /// 烟花评级
    /// </summary>
    public enum FireworksJudge {
        /// <summary>
        /// Perfect 0 through Dropped 4, in declaration order.
        /// </summary>
        Perfect, // 完美
        Good, // 良好
        Early, // 太早
        Dud, // 哑弹（没完全爆开）
        Dropped, // 未资格（未接住，掉落）
    }
}
