namespace Lobby
{
    /// <summary>
    /// 大廳子系統狀態
    /// </summary>
    public enum LobbyState
    {
        /// <summary>
        /// 註冊大廳需要接收的事件
        /// </summary>
        Installed,

        /// <summary>
        /// 預加載大廳遊戲資料表
        /// </summary>
        Addressable,

        /// <summary>
        /// 達成建立遊戲服務狀態
        /// </summary>
        Complate,

        /// <summary>
        /// 主狀態
        /// </summary>
        Idle,

        /// <summary>
        /// 失敗狀態
        /// </summary>
        Failed,

        /// <summary>
        /// 解除安裝狀態
        /// </summary>
        Uninstall,
    }

    /// <summary>
    /// 公告事件
    /// </summary> 
    public enum AnnouncementEventType
    {
        /// <summary>
        /// 公告資訊
        /// </summary>
        SetAnnouncementListInfo,

        /// <summary>
        /// 關閉
        /// </summary>
        CloseCheckCount,
        /// <summary>
        /// 開啟指定公告
        /// </summary>
        OpenAnnouncement,
    }

    /// <summary>
    /// 分級制度事件
    /// </summary> 
    public enum AccountUpLvEventType
    {
        /// <summary>
        /// 更新分級制度內容
        /// </summary>
        Update,
        /// <summary>
        /// 領取分級制度獎勵，成功
        /// </summary>
        PrizeRedeem,
        /// <summary>
        /// 領取分級制度獎勵，失敗
        /// </summary>
        PrizeRedeemFailed,
        /// <summary>
        /// 分級獎勵完成列表
        /// </summary>
        AccountUpLvPrizeList,

        /// <summary>
        /// No explicit values here, so inserting a member before another shifts its number. This
        /// matters anywhere values are stored or compared as integers.
        /// </summary>
        RequestClaimAll
    }

    /// <summary>
    /// 好友列表事件
    /// </summary> 
    public enum FriendListEventType
    {
        /// <summary>
        /// 好友資訊
        /// </summary>
        SetFriendListInfo,
        /// <summary>
        /// 新增成功
        /// </summary>
        AddComplete,
        /// <summary>
        /// 刪除成功
        /// </summary>
        DeleteComplete,
        /// <summary>
        /// 確認成功
        /// </summary>
        ConfirmedComplete,
        /// <summary>
        /// 取消邀請/確認
        /// </summary>
        ApplyCancelComplete,
        /// <summary>
        /// 黑名單更動
        /// </summary>
        BlackListUpdate,
        /// <summary>
        /// 個人統計資料
        /// </summary>
        SetResultStatistics,
        /// <summary>
        /// 個人資料刷新
        /// </summary>
        InfoUpdate,
        /// <summary>
        /// 新的好友申請 提示
        /// </summary>
        AddTip,
        /// <summary>
        /// 對好友發起對戰時server回
        /// </summary>
        FriendFightInviteComplete,
        /// <summary>
        /// 接手到邀請時, server推
        /// </summary>
        FriendFightInviteNotify,
        /// <summary>
        /// 回應好友的邀請時, server回
        /// </summary>
        FriendFightAnswerComplete,
        /// <summary>
        /// 戰況觀察
        /// </summary>
        RoomObs,
        /// <summary>
        /// 萬年桌好友等待中(好友玩家資訊)
        /// </summary> 
        TableWaitMatchSet,
        /// <summary>
        /// 準備對戰狀態 更新(本人Account, 或是對手Account)
        /// </summary>
        /// <remarks>可派發本人或是對手, Value代表就緒狀態</remarks>
        UserReadyFight,
        /// <summary>
        /// 本人準備好了
        /// </summary>
        UserReadyFightSelf,
        /// <summary>
        /// 對手準備好了
        /// </summary>
        UserReadyFightOpponent,
        /// <summary>
        /// 離開房間(本人Account)
        /// </summary>
        UserQuitFight,
        /// <summary>
        /// 配對有問題(未在戰況觀察內的出現踢出，跳提示)
        /// </summary>
        MatchSetFail,
    }

    /// <summary>
    /// 排行榜事件
    /// </summary>
    public enum RankingListEventType
    {
        /// <summary>
        /// ShowCanvas is also declared in several other enums. Each belongs to its own type, and
        /// they are not interchangeable.
        /// </summary>
        SetRankingListInfo,
        ClickRankingItem,
        ShowCanvas,
        SetRankingListData,
    }


    /// <summary>
    /// 通用排行榜顯示切換事件
    /// </summary>
    public enum CurrentRankEventType
    {
        ShowCurrentRank,
        HideCurrentRank,
        UpdateRankData,
        ShowCurrentRankAwards,
    }

    /// <summary>
    /// 好友詳細資訊面板事件
    /// </summary> 

    /// <summary>
    /// 排行榜事件
    /// </summary>
    public enum OverallRankingEventType
    {
        /// <summary>
        /// 顯示排行榜
        /// </summary>
        ShowCanvas,


        /// <summary>
        /// 設定分數排行榜的資料
        /// </summary>
        SetScoreRankingData,
        /// <summary>
        /// 設定角色排行榜的資料
        /// </summary>
        SetCharacterRankingData,
        /// <summary>
        /// 查看玩家詳細資料
        /// </summary>
        CheckPlayerInfo,

        /// <summary>
        /// 查看玩家戰績
        /// </summary>
        CheckPlayerResultData,

    }

    /// <summary>
    /// 我的邀請好友面板事件
    /// </summary>

    /// <summary>
    /// 遊戲幣獲取方式面板事件
    /// </summary>
    public enum CurrencyHintEventType
    {
        /// <summary>
        /// 顯示面板
        /// </summary>
        ShowCanvas,

        /// <summary>
        /// 關閉面板
        /// </summary>
        HideCanvas,
    }

    /// <summary>
    /// 好友列標籤
    /// </summary>
    public enum FriendTag
    {
        /// <summary>
        /// 好友列表
        /// </summary>
        FriendList,
        /// <summary>
        /// 申請中
        /// </summary>
        Applying,
        /// <summary>
        /// 待審核
        /// </summary>
        Review,
        /// <summary>
        /// 被邀請
        /// </summary>
        Invite,
    }

    /// <summary>
    /// 角色列表排序類型
    /// </summary>
    public enum CharacterSortType
    {
        /// <summary>
        /// Default is 0, so an unset CharacterSortType sorts by Default.
        /// </summary>
        Default,
        Level,
        Score
    }

    /// <summary>
    /// Values are positional, starting at SetMailListInfo = 0.
    /// </summary>
    public enum MailListEventType
    {
        SetMailListInfo,
        OpenMail,
        SetMailRecordList,
        SetMailRecordDetail,

    }

    /// <summary>
    /// Read is 0, so an unset MailStateType reads as Read.
    /// </summary>
    public enum MailStateType
    {
        Read,
        Delete,
        AwardGet,
    }

    /// <summary>
    /// The order is not chronological. PreCreate sits between MadeUp and CanMakeup, so comparing
    /// values does not rank dates.
    /// </summary>
    public enum MonthlySignCellState
    {
        /// <summary>
        /// 未來日期、未簽
        /// </summary>
        Future,

        /// <summary>
        /// 今天、未簽
        /// </summary>
        Today,

        /// <summary>
        /// 已簽
        /// </summary>
        Signed,

        /// <summary>
        /// 已補簽
        /// </summary>
        MadeUp,

        /// <summary>
        /// 預先建立的顯示狀態
        /// </summary>
        PreCreate,

        /// <summary>
        /// 過去日期、未簽、可補簽
        /// </summary>
        CanMakeup,

        /// <summary>
        /// 過去日期、未簽、補簽次數已用盡，鎖定
        /// </summary>
        MakeupLocked,
    }

    /// <summary>
    /// Positional values. Keep the order if any listener switches on raw integers.
    /// </summary>
    public enum BeginnerGiftEventType
    {
        /// <summary>
        /// 打開 Canvas
        /// </summary>
        ShowCanvas,

        /// <summary>
        /// 關閉 Canvas
        /// </summary>
        HideCanvas,

        /// <summary>
        /// 收到商品列表
        /// </summary>
        SetProductList,

        /// <summary>
        /// 禮包購買回應
        /// </summary>
        GiftBuyResponse,

        /// <summary>
        /// 購買失敗
        /// </summary>
        GiftBuyFail,

        /// <summary>
        /// 禮包已過期
        /// </summary>
        GiftExpired,

        /// <summary>
        /// 顯示道具詳情
        /// </summary>
        ShowItemDetail,
    }

    /// <summary>
    /// Explicit numbers fix each value. Unknown = 0 is the default, and new entries need a number
    /// not used yet.
    /// </summary>
    public enum ClubGroupPacket
    {
        Unknown = 0,
        RecommendList = 1,
        Search = 2,
        Detail = 3,
        Create = 4,
        Apply = 5,
        QuickJoin = 6,
        ApplyList = 7,
        ApplyCancel = 8,
        Quit = 9,
        InviteList = 10,
        InviteReply = 11,
    }

    /// <summary>
    /// 戰績記錄事件類型
    /// </summary>
    public enum BattleRecordEventType
    {
        /// <summary>設定戰績記錄資料</summary>
        SetRecord,
        /// <summary>設定分組後的戰績記錄</summary>
        SetGroupRecord,
        /// <summary>設定特定記錄的詳細配對資訊</summary>
        SetRecordDetail,
        BattleRecordListShow,
    }

    /// <summary>
    /// 好友列表項目的抽象接口，允許設置選擇狀態
    /// </summary>
    public interface ISelectableFriendCell
    {
        /// <summary>
        /// SetData supplies the row. Refresh, SetManageMode and SetSelectionState then update its
        /// display.
        /// </summary>
        void SetData(FriendInfo info);
        void Refresh();
        void SetManageMode(bool isManage);
        void SetSelectionState(bool isSelected);
    }

    /// <summary>
    /// 戰鬥通行證事件類型
    /// </summary>
    public enum BattlePassType
    {
        /// <summary>
        /// 設定通行證資訊面板
        /// </summary>
        SetBattlePassInfo,
        /// <summary>
        /// Members without summaries still take positional values, like the documented ones.
        /// </summary>
        ClosePassInstructionsTip,
        CloseBattlePassGift,

        /// <summary>
        /// 開啟購買通行證的dotween動畫
        /// </summary>
        OpenBuyDotween,
        ResetBuyDotween,
        /// <summary>
        /// 顯示通行證等級經驗值
        /// </summary>
        ShowLevelExp,
        /// <summary>
        /// 重置spine動畫的exp值
        /// </summary>
        ResetSpineExp,
        /// <summary>
        /// 開啟活動說明
        /// </summary>
        OpenPassInstructions,
        /// <summary>
        /// 重新載入資料並刷新面板
        /// </summary>
        Reload,
        /// <summary>
        /// Appended last, so earlier values are unchanged.
        /// </summary>
        OpenLevelBuyExp,
        // Members its callers also use.
        PassticketInfo
    }

    /// <summary>
    /// 成就事件
    /// </summary>
    public enum AchievementEventType
    {
        /// <summary>
        /// Claimed and ClaimFailed form the result pair for reward claims.
        /// </summary>
        SetAchievementListInfo,
        SetAchievementProgressInfo,
        MissionRewardClaimed,
        MissionRewardClaimFailed,
        ProgressInfoFailed
    }

    /// <summary>
    /// 月度簽到 面板事件
    /// </summary>
    public enum MonthlySignEventType
    {
        /// <summary>
        /// HideCanvas is 0.
        /// </summary>
        HideCanvas,
        Refresh
    }

    /// <summary>
    /// Explicit values. None = 0 means success, so an unset value reads as no error.
    /// </summary>
    public enum MonthlySignRecordError
    {
        /// <summary>正常狀態</summary>
        None = 0,
        /// <summary>補簽次數已達上限</summary>
        MakeupLimit = 1,
        /// <summary>餘額不足</summary>
        BalanceNotEnough = 2,
        /// <summary>功能關閉</summary>
        Disabled = 3,
        /// <summary>
        /// 其餘失敗
        /// </summary>
        Other = 4,
    }

    /// <summary>
    /// Plain int constants, not an enum. Codes run 1101 to 1109, and a switch on them cannot be
    /// checked for completeness.
    /// </summary>
    public static class InviteErrorCode
    {
        public const int Disabled = 1101;
        public const int TooFrequent = 1102;
        public const int AlreadyBound = 1103;
        public const int BindExpired = 1104;
        public const int CodeNotFound = 1105;
        public const int SelfCode = 1106;
        public const int Mutual = 1107;
        public const int TierNotReached = 1108;
        public const int TierRedeemed = 1109;
    }
    /// <summary>
    /// 0 means no failure.
    /// </summary>
    public static class InviteFriendFailReason
    {
        public const int None = 0;
        public const int SelfFull = 1;
        public const int OtherFull = 2;
        public const int Blacklist = 3;
    }
    public enum InviteEventType
    {
        InfoUpdate,
        BindFailed,
        RedeemFailed,
        Notify,
        InfoUpdated,
        BindSucceeded,
    }
    /// <summary>
    /// Starts at 1, so 0 is not a defined notify type.
    /// </summary>
    public static class InviteNotifyType
    {
        public const int NewBind = 1;
        public const int ValidIncreased = 2;
    }
    /// <summary>
    /// Values follow the tier's progress: 0 unreached, 1 redeemable, 2 redeemed.
    /// </summary>
    public static class InviteTierState
    {
        public const int Unreached = 0;
        public const int Redeemable = 1;
        public const int Redeemed = 2;
    }
}
