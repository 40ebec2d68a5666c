namespace Lobby
{
    /// <summary>
    /// 積分排行統計 Canvas 事件類型
    /// </summary>
    public enum ScoreRankStatisticsEventType
    {
        // 狀態機 → Canvas：統計資料就緒
        SetStatistics,
        // Members its callers also use.
        SetInformation
    }
}
