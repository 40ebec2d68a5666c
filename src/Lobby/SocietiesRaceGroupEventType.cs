namespace Lobby
{
    /// <summary>
    /// 同組飆速賽 Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的意圖（請求服務、刷新、開關子視窗、返回），
    /// 以及狀態機廣播回 Canvas 的組別/報名/成員資訊（事件值承載可序列化快照而非上下文參考）
    /// </para>
    /// </summary>
    public enum SocietiesRaceGroupEventType
    {
        // Canvas → 狀態機：打開/返回/關閉飆速賽視窗
        OpenRaceGroup,
        OpenRaceGroupTrack,
        CloseRaceGroup,
        /// <summary>
        /// Back has value 3, and each group below continues the count, so reordering any group
        /// renumbers every event after it.
        /// </summary>
        Back,

        // 狀態機 → Canvas：服務回應（組別資訊、報名模式、成員列表）
        SetGroupInfo,
        SetSignup,
        SetAutoSignup,
        SetMemberList,

        // Canvas → 狀態機：請求刷新
        Refresh,

        // Canvas → 狀態機：打開/關閉玩法說明彈窗
        OpenRule,
        CloseRule,

        // 狀態機 → Canvas：報名失敗
        SignupFailed,

        // 狀態機 → Canvas：成員資料取得失敗
        MemberListFailed,

        Info,
        RoundDone,
        Signup,
        AutoSignup,
        MemberList,
    }
}
