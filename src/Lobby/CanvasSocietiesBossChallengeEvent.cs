namespace Lobby
{
    /// <summary>
    /// 每日／每週 Boss 挑戰 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（打開、關閉視窗），
    /// 以及狀態機廣播回 Canvas 的挑戰資料
    /// </para>
    /// </summary>
    public enum SocietiesBossChallengeEventType
    {
        // 狀態機廣播：打開挑戰視窗
        OpenChallenge,

        // Canvas → 狀態機：關閉挑戰視窗
        CloseChallenge,

        // 里程碑（每週）
        SetWeekStart,
        SetWaves,

        // 每日 / 每週 Boss 房間
        SetDayBossRoom,
        SetWeekBossRoom,
    }

    /// <summary>
    /// 每日／每週 Boss 首頁 Canvas 事件類型
    /// </summary>
    public enum SocietiesBossEventType
    {
        // Canvas → 狀態機：打開每日 Boss 子頁
        OpenDailyBoss,
        // Canvas → 狀態機：關閉
        CloseDailyBoss,
        // 狀態機 → Canvas：每日 Boss 資訊就緒
        SetDailyInfo,

        // Canvas → 狀態機：開啟每週 Boss 挑戰子頁
        OpenWeekBoss,
        // Canvas → 狀態機：關閉
        CloseWeekBoss,
        // 狀態機 → Canvas：每週 Boss 資訊就緒
        SetWeekInfo,
        // 狀態機 → Canvas：每週 Boss 資訊取得失敗
        WeekInfoFailed,
    }

    /// <summary>首頁 Boss 分頁身分</summary>
    public enum SocietiesBossMode
    {
        /// <summary>
        /// Daily is 0, so a mode that was never assigned reads as Daily.
        /// </summary>
        Daily,  // 每日 Boss
        Week,   // 每週 Boss
    }

    /// <summary>每日 Boss 玩法說明彈窗事件</summary>
    public enum SocietiesDailyBossRuleEventType
    {
        /// <summary>
        /// These names match SocietiesBossRuleEventType, but it is a different type, and C# will
        /// not compare the two with == unless one is cast.
        /// </summary>
        OpenRule,
        CloseRule,
    }

    /// <summary>
    /// 每週挑戰玩法說明彈窗事件
    /// （與每日規則事件分開型別避免交叉關閉）
    /// </summary>
    public enum SocietiesBossRuleEventType
    {
        OpenRule,
        CloseRule,
    }

    /// <summary>
    /// Boss 每週紀錄 Canvas 事件
    /// </summary>
    public enum SocietiesWeekBossRankEventType
    {
        /// <summary>
        /// OpenWeekBossRank is 0, CloseWeekBossRank 1 and SetWeekBossRank 2. New members belong at
        /// the end.
        /// </summary>
        OpenWeekBossRank,
        CloseWeekBossRank,
        // 狀態機 → Canvas：該週排行結果
        SetWeekBossRank,
    }
}
