/*
 * Declares the event and state enums for the base service, friend-invite notifications and the
 * marquee and maintenance-marquee broadcasts. No member sets an explicit value, so each one takes
 * its zero-based position, and reordering the members changes those numbers.
 */
namespace BaseService
{
    /// <summary>
    /// 基礎服務事件
    /// </summary>
    public enum BaseServiceEventType
    {
        ShowLoading,
        HideClickEffect,
        ShowClickEffect,
        RoomReconnect,
        TriggerLogOut,
        OnSceneLoadStart,
        GameFinishLoadAsset,
        DoLoginLoading,
    }

    /// <summary>
    /// 基礎服務狀態
    /// </summary>
    public enum BaseServiceState
    {
        /// <summary>
        /// None is the zero value, so a default-initialised field of this type reads as None.
        /// </summary>
        None,
        Opening,
        Launch,
        Lobby,
        Login,
        GameNormal,
        Failed,
    }

    /// <summary>
    /// 好友邀請通知事件
    /// </summary>
    public enum InviteFriendPKEventType
    {
        /// <summary>
        /// 好友邀請通知
        /// </summary>
        ShowInvite,
        HideInvite,
    }

    /// <summary>
    /// 跑馬燈廣播事件
    /// </summary>
    public enum MarqueeBroadcastEventType
    {
        SetMarqueeBroadcastInfo,
    }

    /// <summary>
    /// 維護跑馬燈廣播事件
    /// </summary>
    public enum MarqueeMaintainBroadcastEventType
    {
        SetMarqueeMaintainBroadcastInfo,
        CancelMarqueeMaintainBroadcast,
    }
}
