namespace Lobby
{
    /// <summary>
    /// 俱樂部消息（聊天記錄 / 檢舉信）與卡牌交換 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（打開、關閉視窗），以及狀態機廣播回 Canvas 的
    /// 聊天記錄/交換列表/技能池/檢舉信資料
    /// </para>
    /// </summary>
    public enum SocietiesNewsEventType
    {
        // Canvas → 狀態機：打開/關閉消息視窗
        OpenNews,
        CloseNews,

        // 狀態機 → Canvas：切換 聊天記錄 ↔ 檢舉信 分頁
        SwitchTab,

        // 狀態機 → Canvas：聊天記錄結果
        SetChatHistory,

        // 狀態機 → Canvas：收到留言板廣播，增量追加一則留言
        ReceiveChat,

        // 狀態機 → Canvas：交易所交易列表結果
        SetExchangeList,

        // 狀態機 → Canvas：技能池結果
        SetExchangeSkillPool,

        // 狀態機 → Canvas：發起交換成功
        ExchangeCreated,

        // 狀態機 → Canvas：發起交換失敗
        ExchangeCreateFailed,

        // 狀態機 → Canvas：交換成功
        ExchangeTaken,

        // 狀態機 → Canvas：交換失敗
        ExchangeTakeFailed,

        // 狀態機 → Canvas：撤回交換
        ExchangeCancelled,

        // 狀態機 → Canvas：技能片已刷新
        SkillPiecesRefreshed,

        // 狀態機 → Canvas：檢舉信列表
        SetReportList,
        MergeReportList,
        ReportShared,

        // Canvas → 狀態機：打開/關閉交換視窗
        OpenExchange,
        /// <summary>
        /// These two come after all the news members, so OpenExchange is 16 and CloseExchange 17.
        /// Moving them earlier would renumber the news events.
        /// </summary>
        CloseExchange,
    }

    /// <summary>消息分頁</summary>
    public enum SocietiesNewsTab
    {
        Chat,       // 聊天記錄
        Report,     // 檢舉信
    }

    /// <summary>交換技能挑選模式</summary>
    public enum SocietiesExchangeSkillPickMode
    {
        Want,           // 我想要
        Offer,          // 我能給
        TakeCandidate,  // 交換候選
    }

    /// <summary>交易所狀態</summary>
    public enum SocietiesExchangeStatus
    {
        /// <summary>
        /// Explicit numbers tie each status to its value whatever the member order. A new status
        /// needs a new number; existing ones must not be renumbered.
        /// </summary>
        Open = 0,       // 開放中
        Taken = 1,      // 已被交換
        Cancelled = 2,  // 發起人已撤回
        Expired = 3,    // 已到期
        ForceClosed = 4,// 強制關閉
    }

    /// <summary>交換卡片狀態</summary>
    public enum SocietiesExchangeCardState
    {
        /// <summary>
        /// Pickable is 0, so a card state that was never assigned reads as Pickable.
        /// </summary>
        Pickable = 0,   // 可挑
        Picked = 1,     // 已被選取
        Blocked = 2,    // 禁用
    }
}
