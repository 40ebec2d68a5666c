namespace Lobby
{
    /// <summary>
    /// 預覽獎勵 + 結算 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（打開、關閉），
    /// 以及狀態機廣播回 Canvas 的預覽資料/結算狀態/錯誤
    /// </para>
    /// </summary>
    public enum SocietiesReviewEventType
    {
        // Canvas → 狀態機：打開彈窗
        OpenReview,

        // Canvas → 狀態機：關閉彈窗
        CloseReview,

        // 狀態機廣播：預覽資料就緒（事件值帶 DTO）
        SetReview,

        // 狀態機廣播：領取失敗
        ClaimFailed,

        // 狀態機廣播：進入結算中
        Settling
    }

    /// <summary>獎勵預覽列樣式</summary>
    public enum SocietiesRewardPreviewRowStyle
    {
        /// <summary>
        /// Medal is 0, so a row style that was never assigned reads as Medal.
        /// </summary>
        Medal,
        Range,
        Grade,
        Bonus,
        // Members its callers also use.
        Rank
    }

    /// <summary>每週獎勵種類</summary>
    public enum SocietiesWeekPrizeKind
    {
        /// <summary>
        /// Rank is 0 and RaceGroup 5. Values follow declaration order, so new kinds go at the end.
        /// </summary>
        Rank,
        EvaluationRank,
        Milestone,
        Evaluation,
        Plan,
        RaceGroup,
    }
}
