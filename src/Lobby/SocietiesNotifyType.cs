namespace Lobby
{
    /// <summary>
    /// Socket 推播提醒彈窗類型
    /// </summary>
    public enum SocietiesNotifyType
    {
        // 被踢出社團
        Kicked = 1,

        // 權限身分異動
        RoleChanged = 2,

        // 俱樂部升等
        ClubLevelUp = 3,

        // Boss 被擊殺
        BossKilled = 4,

        // 交易所交易成功
        ExchangeDone = 5,

        // 新加入申請通知
        NewApply = 6,

        // 社團解散中
        Disbanding = 7,

        // 社團已解散
        Disbanded = 8,

        // 派遣完成
        DispatchDone = 9,

        // 社團目標刷新
        GoalUpdate = 10,

        // 建設刷新
        BuildUpdate = 11,

        // 計畫刷新
        PlanUpdate = 12,

        // 交易所刷新
        ExchangeUpdate = 13,

        // 訓練加成刷新
        TrainBonusUpdate = 14,

        // 評鑑刷新
        ReviewUpdate = 15,

        // 商店上架/下架
        ShopUpdate = 16,

        // 每週 Boss 刷新
        WeekBossUpdate = 17,

        // 推薦方向變更
        RecommendDirectionChanged = 18,

        // 獎勵已發送
        PrizeSent = 19,

        // 交易所新交易
        ExchangeCreate = 20,
        // Members its callers also use.
        ActivityEnd,
        ActivityStart,
        BossRewardClaimed,
        ExchangeApply,
        ExchangeApplyResult,
        ExchangeInviteResult
    }
}
