namespace Lobby
{
    /// <summary>
    /// 玩家資料 Canvas 事件類型
    /// </summary>
    public enum UserProfileEventType
    {
        /// <summary>
        /// SetUserProfile is 0. New members belong at the end so existing values stay the same.
        /// </summary>
        SetUserProfile,
        OpenEditorIcon,
        OpenEditorNickName,
        SetResultStatistics,
    }
}
