namespace Utility
{
    /// <summary>赛程状态（镜 server ThemeScheduleState*）</summary>
    public enum ThemeScheduleState
    {
        Locked,     // 未解锁，禁开
        New,        // 解锁且未开
        Featured,   // 限免
        Open,       // 正常开放
        Ended,      // 已结束（孤岛可领）
    }

    /// <summary>CarnivalPanel 入口态</summary>
    public enum ThemeFestivalEntryState
    {
        Preview,        // 解锁未开：外观 + Soon + 禁开
        Open,           // 当前赛程开放
        EndedClaimable, // 当前赛程已结束但可领奖
    }

    /// <summary>玩法种类</summary>
    public enum ThemeMiniGameType
    {
        None,
        Luggage,
        Ball,
        Watermelon,
        Fireworks,
        PullPin,
        // Members its callers also use.
        Unknown
    }

    /// <summary>金币一次性奖励三档</summary>
    public enum ThemeMiniGameCoinStep
    {
        Clear,
        TwoStars,
        ThreeStars,
    }
}
