namespace Lobby
{
    /// <summary>
    /// 俱樂部里程碑 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（打開、關閉視窗），
    /// 以及狀態機廣播回 Canvas 的里程碑/歷史資料
    /// </para>
    /// </summary>
    public enum SocietiesMilestoneEventType
    {
        // Canvas → 狀態機：打開/關閉里程碑視窗的策略請求
        OpenMilestone,
        CloseMilestone,

        // 狀態機 → Canvas：服務回應就緒，通知 Canvas 刷新 里程碑列表 + 歷史紀錄
        RecordUpdated,
    }

    /// <summary>里程碑達成狀態</summary>
    public enum SocietiesMilestoneState
    {
        /// <summary>
        /// Implicit values run 0 to 3 in this order, and NotReached is 0, so a state that was never
        /// assigned reads as NotReached.
        /// </summary>
        NotReached,     // 未達成
        Reached,        // 已達成
        Redeemable,     // 可領取
        Geted,          // 已領取
    }
}
