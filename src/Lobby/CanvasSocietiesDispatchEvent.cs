namespace Lobby
{
    /// <summary>
    /// 俱樂部派遣 Canvas 事件類型
    /// </summary>
    public enum SocietiesDispatchEventType
    {
        // Canvas → 狀態機：打開/關閉派遣視窗
        OpenDispatch,
        CloseDispatch,

        // 狀態機 → Canvas：派遣資訊與操作結果
        SetDispatchInfo,
        DispatchStarted,
        DispatchClaimed,
        RecommendChanged,
        DispatchStartFailed,
        DispatchInfoFailed,
    }

    /// <summary>派遣狀態</summary>
    public enum SocietiesDispatchState
    {
        /// <summary>
        /// Idle is 0, so a dispatch state that was never assigned reads as Idle.
        /// </summary>
        Idle,
        Running,
        Done,
    }
}
