namespace Utility
{
    /// <summary>
    /// Normal is 0 and is the default kind.
    /// </summary>
    public enum SeasonMissionKind
    {
        Normal, // 普通
        Card,   // 卡片棋盘
        Route,  // 升级任务线
    }

    /// <summary>
    /// Implicit values 0 to 8; append new states so existing numbers keep their meaning.
    /// </summary>
    public enum SeasonMissionState // 客户端态
    {
        InProgress,
        DailyFull,
        Claimable,
        Claimed,
        Done,
        NotYet,     // 未实装/领奖失败
        Missed,     // 过期跳过
        ClubLocked, // 非自己赛季
        Ended,
    }
}
