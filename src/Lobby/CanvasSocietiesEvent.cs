/*
 * Holds the club flow event codes and the small value sets its screens share: apply state, chat
 * entries, join mode, log actions, name checks, popup size, rank tabs and member roles. Only
 * SocietiesRole sets explicit values, so every other code gets its number from its position.
 */
namespace Lobby
{
    /// <summary>
    /// 俱樂部主流程 Canvas 事件類型
    /// </summary>
    public enum SocietiesEventType
    {
        // 初始頁
        OpenInit,
        /// <summary>
        /// Codes count up from OpenInit at 0 through every section below, so adding a code in one
        /// section shifts the numbers of all codes in later sections.
        /// </summary>
        CloseInit,
        SetRecommendList,
        ShowDetail,
        ShowCreate,
        SetSearchResult,
        EnterClubRoomAck,
        JoinSuccess,
        ApplySuccess,

        // 我的申請 / 邀請
        SetMyApplyList,
        RequestCancelApply,
        CancelApplySuccess,
        SetMyInviteList,
        RequestInviteReply,
        InviteReplyDone,
        ShowInviteNotify,
        CreateSuccess,
        PacketError,
        ClubRecheckDone,

        // 俱樂部資訊
        OpenInfo,
        CloseInfo,
        SetMyInfo,

        // 成員
        OpenMember,
        CloseMember,
        SetMemberList,

        // 管理
        OpenManage,
        CloseManage,

        // 排行
        OpenRank,
        CloseRank,
        SetRankList,

        // 徽章
        OpenBadge,
        CloseBadge,

        // 任命 / 踢出 / 好友 / 離開
        RequestAppoint,
        OpenAppoint,
        CloseAppoint,
        RequestKick,
        RequestAddFriend,
        RequestCancelFriendApply,
        RequestAcceptFriend,
        RequestRejectFriend,
        RequestLeave,

        // 簡介 / 公告編輯
        OpenIntroEdit,
        OpenNoticeEdit,
        CloseTextEdit,

        // 審核
        OpenReview,
        CloseReview,
        SetApplyList,

        // 邀請
        OpenInvite,
        CloseInvite,
        SetInviteResult,

        // 紀錄
        OpenLogs,
        CloseLogs,
        SetLogList,

        // 社團簡介
        OpenClubInfo,
        CloseClubInfo,

        // 等級
        OpenLevel,
        CloseLevel,
        SetLevelInfo,
    }

    /// <summary>申請狀態</summary>
    public enum SocietiesApplyState
    {
        CanApply,
        Applied,
        ScoreNotEnough,
        MemberFull,
        Closed,
    }

    /// <summary>聊天訊息類型</summary>
    public enum SocietiesChatMessageType
    {
        Text,
        Sticker,
        DateDivider,
    }

    /// <summary>加入方式</summary>
    public enum SocietiesJoinType
    {
        Free,
        Review,
        Closed,
    }

    /// <summary>紀錄動作</summary>
    public enum SocietiesLogAction
    {
        None,
        Join,
        Leave,
        Kick,
    }

    /// <summary>名稱檢查結果</summary>
    public enum SocietiesNameResult
    {
        Valid,
        InvalidLength,
        InvalidChar,
        SensitiveWord,
    }

    /// <summary>彈窗尺寸</summary>
    public enum SocietiesPopupSize
    {
        Small,
        Medium,
        Large,
    }

    /// <summary>排行分頁</summary>
    public enum SocietiesRankTab
    {
        WeekBoss,
        Personal,
        Assess,
    }

    /// <summary>成員身分</summary>
    public enum SocietiesRole
    {
        /// <summary>
        /// Member, Cadre, ViceLeader and Leader take 0 to 3 in declaration order.
        /// </summary>
        Member,
        Cadre,
        ViceLeader,
        Leader,
        // Other names the callers use: no role, an unknown role, and the two middle ranks.
        None = -1,
        Unknown = -1,
        Elder = Cadre,
        Viceroy = ViceLeader,
    }
}
