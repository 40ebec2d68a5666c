/*
 * Keeps one event object per feature area in public static fields of EventTriggerType, so any code
 * that names a field, such as EventTriggerType.LobbyType, reaches the same object whether it
 * registers a listener or raises an event. Each object is made by its field initializer, and all
 * of them exist before the first field of the class is read. The fields are not readonly, so
 * assigning a new object to one leaves listeners added through the old object with that old
 * object. The class is partial, with FightTipEventType declared separately, and C# orders static
 * initializers only within each declaration's own source text.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Utility {
    /// <summary>
    /// 事件管理器
    /// </summary>
    public static partial class EventTriggerType {
        /// <summary>
        /// 結束，在OnDestroy中调用RemoveAllListene，自動清除所有的監聽
        /// </summary>
        public static BaseEvent<GameEventBoid> FinishingTouch = new BaseEvent<GameEventBoid>();

        #region 啟動系統

        /// <summary> 啟動事件 </summary>
        public static LaunchEvent LaunchType = new LaunchEvent();

        /// <summary> 啟動載入圖層事件 </summary>
        public static LaunchLoadingEvent LaunchLoadingType = new LaunchLoadingEvent();

        /// <summary> 新手教學事件 </summary>
        public static BaseTutorialEvent BaseTutorialEventType = new BaseTutorialEvent();

        /// <summary> 登入事件 </summary>
        public static LoginCanvasEvent LoginCanvasType = new LoginCanvasEvent();

        /// <summary> 登入轉場圖層事件 </summary>
        public static CavLoadingEvent CavLoadingType = new CavLoadingEvent();

        /// <summary> 大廳驗證畫面加載事件  </summary>
        public static AuthLoadingEvent AuthLoadingType = new AuthLoadingEvent();

        #endregion 啟動系統

        #region 抽卡

        /// <summary> 抽卡系統 </summary>
        public static GachaEvent GachaType = new GachaEvent();

        #endregion 抽卡

        #region 以太工坊

        /// <summary> 以太工坊事件 </summary>
        public static EtherWorkshopEvent EtherWorkshopType = new EtherWorkshopEvent();

        #endregion 以太工坊

        #region 大廳

        /// <summary> 背景事件 </summary>
        public static BackgroundEvent BackgroundType = new BackgroundEvent();

        /// <summary> 大廳圖層事件 </summary>
        public static LobbyCanvasEvent LobbyCanvasType = new LobbyCanvasEvent();

        /// <summary> 大廳事件 </summary>
        public static LobbyEvent LobbyType = new LobbyEvent();

        #endregion 大廳

        #region 聊天系統

        /// <summary> 聊天系統 </summary>
        public static ChatEvent ChatType = new ChatEvent();

        #endregion 聊天系統

        #region 打靶比賽

        /// <summary>打靶比賽事件</summary>
        public static FightMatchCharacterEvent FightMatchCharacterType = new FightMatchCharacterEvent();

        #endregion 打靶比賽

        #region Api

        /// <summary> 登入系統 </summary>
        public static DeviceLoginRequestEvent DeviceLoginRequestType = new DeviceLoginRequestEvent();

        /// <summary> 登入系統 </summary>
        public static DeviceLoginResponseEvent DeviceLoginResponseType = new DeviceLoginResponseEvent();

        /// <summary>
        /// From here on, each API has one field per direction, a request object and a response
        /// object, each created separately. The matching enums give each request a single Do…API
        /// member and each response a Complete and a Failed member.
        /// </summary>
        public static GoogleLoginRequestEvent GoogleLoginRequestType = new GoogleLoginRequestEvent();

        public static GoogleLoginResponseEvent GoogleLoginResponseType = new GoogleLoginResponseEvent();

        public static FBLoginRequestEvent FBLoginRequestType = new FBLoginRequestEvent();

        public static FBLoginResponseEvent FBLoginResponseType = new FBLoginResponseEvent();

        /// <summary>
        /// Discord has two request/response pairs, one for login and one for state, each on its own
        /// objects.
        /// </summary>
        public static DiscordLoginRequestEvent DiscordLoginRequestType = new DiscordLoginRequestEvent();

        public static DiscordLoginResponseEvent DiscordLoginResponseType = new DiscordLoginResponseEvent();

        public static DiscordStateRequestEvent DiscordStateRequestType = new DiscordStateRequestEvent();

        public static DiscordStateResponseEvent DiscordStateResponseType = new DiscordStateResponseEvent();

        public static CbtLoginRequestEvent CbtLoginRequestType = new CbtLoginRequestEvent();

        public static CbtLoginResponseEvent CbtLoginResponseType = new CbtLoginResponseEvent();

        /// <summary>
        /// This field's name equals the enum Utility.CacheEventType, and inside EventTriggerType
        /// the simple name resolves to the field. The enum must therefore be written with its
        /// namespace there. The same holds for ItemEventType and FightTipEventType, and the
        /// CardGameType field hides the constants class of that name.
        /// </summary>
        public static CacheEvent CacheEventType = new CacheEvent();

        /// <summary>
        /// The field is named EmailLoginRequestType while its type is spelled
        /// EamilLoginRequestEvent; both must be referenced exactly as written.
        /// </summary>
        public static EamilLoginRequestEvent EmailLoginRequestType = new EamilLoginRequestEvent();

        public static EmailLoginResponseEvent EmailLoginResponseType = new EmailLoginResponseEvent();

        public static EmailForgotPasswordEvent EmailForgotPasswordType = new EmailForgotPasswordEvent();

        public static EmailForgotPasswordResponseEvent EmailForgotPasswordResponseType = new EmailForgotPasswordResponseEvent();

        public static EmailForgotPasswordVerifyRequestEvent EmailForgotPasswordVerifyRequestType = new EmailForgotPasswordVerifyRequestEvent();

        public static EmailForgotPasswordVerifyResponseEvent EmailForgotPasswordVerifyResponseType = new EmailForgotPasswordVerifyResponseEvent();

        public static EmailCreateRequestEvent EmailCreateRequestType = new EmailCreateRequestEvent();

        public static EmailCreateResponseEvent EmailCreateResponseType = new EmailCreateResponseEvent();

        public static EmailVerifyRequestEvent EmailVerifyRequestType = new EmailVerifyRequestEvent();

        public static EmailVerifyResponseEvent EmailVerifyResponseType = new EmailVerifyResponseEvent();

        public static GameVersionRequestEvent GameVersionRequestType = new GameVersionRequestEvent();

        public static GameVersionResponseEvent GameVersionResponseType = new GameVersionResponseEvent();
        #endregion Api

        #region 其他

        /// <summary> 快速提示 </summary>
        public static FastTipEvent FastTipType = new FastTipEvent();

        /// <summary> 受傷後 </summary>
        public static HitEvent HitType = new HitEvent();

        /// <summary> 表情事件 </summary>
        public static EmojiEvent EmojiType = new EmojiEvent();

        /// <summary> 設置表情包事件 </summary>
        public static EmojiSettingEvent EmojiSetingType = new EmojiSettingEvent();

        #endregion 其他

        #region 戰鬥組隊对局

        /// <summary> 小組賽對局事件 </summary>
        public static GroupMatchEvent GroupMatchType = new GroupMatchEvent();

        #endregion 戰鬥組隊对局

        #region 對局準備

        #region 對局
        /// <summary> 一般對局 </summary>
        public static NormalMatchEvent NormalMatchType = new NormalMatchEvent();

        /// <summary> 遊戲背景事件 </summary>
        public static GameBackgroundEvent GameBackgroundType = new GameBackgroundEvent();

        /// <summary> 遊戲規則提示事件 </summary>
        public static GameRuleTipEvent GameRuleTipType = new GameRuleTipEvent();

        /// <summary> 遊戲圖層事件 </summary>
        public static GameCanvasEvent GameCanvasType = new GameCanvasEvent();

        /// <summary> 特效圖層 </summary>
        public static EffectLayerEvent EffectLayerType = new EffectLayerEvent();
        #endregion 對局
        #region 對戰結果

        /// <summary> 獎勵事件 </summary>
        public static AwardEvent AwardType = new AwardEvent();

        /// <summary> 擲骰玩法事件 </summary>
        public static DicingEvent DicingType = new DicingEvent();

        /// <summary> 擲骰子 </summary>
        public static DiceEvent DiceType = new DiceEvent();

        #endregion 對戰結果
        #endregion 對局準備

        #region 戰鬥對局

        /// <summary> 對局的系列事件 </summary>
        public static NormalBattleEvent NormalBattle = new NormalBattleEvent();

        /// <summary> 轉盤事件 </summary>
        public static SpinWheelEvent SpinWheelEvent = new SpinWheelEvent();

        #endregion 戰鬥對局

        #region 大廳其他

        /// <summary> 清空返回圖層 </summary>
        public static BackEvent BackType = new BackEvent();
        
        #endregion 大廳其他

        #region 信箱系統

        /// <summary> 信箱事件 </summary>
        public static MailEvent MailType = new MailEvent();

        /// <summary> 取得處理信箱事件 </summary>
        public static MailGetItemEvent mailGetItemEvent = new MailGetItemEvent();

        #endregion 信箱系統

        #region 公告系統

        /// <summary> 公告列表 </summary>
        public static AnnouncementEvent AnnouncementType = new AnnouncementEvent();

        #endregion 公告系統

        #region 設定系統

        /// <summary> 設定事件 </summary>
        public static SettingEvent SettingType = new SettingEvent();

        /// <summary> 帳號管理事件 </summary>
        public static AccountManageEvent AccountManageType = new AccountManageEvent();

        /// <summary> 刪除帳號事件 </summary>
        public static DeleteAccountEvent DeleteAccountType = new DeleteAccountEvent();

        /// <summary> 帳號升級 </summary>
        public static AccountUpLvEvent AccountUpLvType = new AccountUpLvEvent();
        #endregion 設定系統

        #region 玩家資訊

        /// <summary> 玩家資訊 </summary>
        public static UserProfileEvent UserProfileType = new UserProfileEvent();

        #endregion 玩家資訊

        #region Menu

        #region 戰績

        /// <summary> 戰績列表 </summary>
        public static BattleRecordEvent BattleRecordType = new BattleRecordEvent();

        #endregion 戰績

        #region 任務

        /// <summary> 任務列表 </summary>
        public static MissionsEvent MissionsType = new MissionsEvent();

        /// <summary> 任務取得項目 </summary>
        public static MissionGetItemEvent MissionGetItemType = new MissionGetItemEvent();

        /// <summary> 取得項目提示類型事件 </summary> 
        public static ItemEvent ItemEventType = new ItemEvent();

        #endregion 任務

        #region 首次充值
        /// <summary> 第一次充值 </summary>
        public static FirstReserveEvent FirstReserveType = new FirstReserveEvent();

        #endregion 首次充值

        #region 常駐商城

        /// <summary> 商店事件 </summary>
        public static ShopEvent ShopType = new ShopEvent();

        /// <summary> IOS訂閱事件 </summary>
        public static IosIAPEvent IosIAPType = new IosIAPEvent();

        /// <summary> Android訂閱事件 </summary>
        public static AndroidIAPEvent AndroidIAPType = new AndroidIAPEvent();

        #endregion 常駐商城

        #region 活動頁

        /// <summary> 活動 </summary>
        public static ActivityEvent ActivityType = new ActivityEvent();
        #endregion 活動頁

        #region 好友
        /// <summary>好友界面事件</summary>
        public static FriendListEvent FriendListType = new FriendListEvent();

        #endregion 好友

        #region 排行榜
        /// <summary>
        /// RankingType and LeagueType follow the same pattern as the fields above: one object each,
        /// created at class initialization and reached through the field.
        /// </summary>
        public static RankingEvent RankingType = new RankingEvent();

        #endregion 排行榜

        #region 聯盟

        public static LeagueEvent LeagueType = new LeagueEvent();

        #endregion 聯盟

        #region 打靶設置
        /// <summary>打靶设置</summary>
        public static FightSettingEvent FightSettingType = new FightSettingEvent();
        #endregion 打靶設置

        #region 成就
        /// <summary>
        /// AchievementType, MainStoryType, PlotType, AuthenticationType, HeroCrowdfundingType and
        /// StoreType are each a single object created once by its initializer.
        /// </summary>
        public static AchievementEvent AchievementType = new AchievementEvent();

        #endregion 成就

        #region 主線
        public static MainStoryEvent MainStoryType = new MainStoryEvent();

        #endregion 主線

        #region 共用劇情
        public static PlotEvent PlotType = new PlotEvent();
        #endregion 共用劇情

        #region 認證
        public static AuthenticationEvent AuthenticationType = new AuthenticationEvent();

        #endregion 認證

        #region 英雄募資
        public static HeroCrowdfundingEvent HeroCrowdfundingType = new HeroCrowdfundingEvent();

        #endregion 英雄募資

        #region 商店
        /// <summary>
        /// StoreType and ShopType are separate fields holding separately created objects, so
        /// despite their similar names they are two distinct objects.
        /// </summary>
        public static StoreEvent StoreType = new StoreEvent();

        #endregion 商店

        #endregion Menu

        #region 卡牌對局

        /// <summary> 卡牌對局 </summary>
        public static CardGameCreateRoomEvent CardGameType = new CardGameCreateRoomEvent();

        #endregion 卡牌對局

        #region 客服

        public static CustomerServiceEvent CustomerServiceType = new CustomerServiceEvent();
        #endregion 客服

        #region 角色技能

        /// <summary> 角色 </summary>
        public static CharacterSkillEvent CharacterSkillType = new CharacterSkillEvent();

        #endregion 角色技能

        #region 戰鬥元素
        /// <summary> 戰鬥元素事件 </summary>
        public static BallEvent BallEventType = new BallEvent();

        #endregion 戰鬥元素

        /// <summary>社團競賽小組結果事件</summary>
        public static ClubRaceGroupResultEvent ClubRaceGroupResultType = new ClubRaceGroupResultEvent();

        /// <summary>對 登入 / 登入登 / Lobby 之間的 MallUI 發送要求 
        /// Activate / Deactivate / ForceTab</summary>
        public static MallEvent MallType = new MallEvent();

        /// <summary> 20260124 更新 新手教學 </summary>
        public static TutorialResponseEvent TutorialResponseType = new TutorialResponseEvent();

        /// <summary> 新手教學 </summary>
        public static TutorialRequestEvent TutorialRequestType = new TutorialRequestEvent();

        /// <summary>
        /// Like every field in this class, its object is constructed with no arguments. No
        /// initializer reads another field, so the order in which they run does not change what
        /// they create.
        /// </summary>
        public static DiceMapTutorialSystemConditionEvent DiceMapTutorialSystemConditionType = new DiceMapTutorialSystemConditionEvent();

        /// <summary> UI Layout模式切換 </summary>
        public static GlobalUIStateEvent GlobalUIStateType = new GlobalUIStateEvent();
    }
}
