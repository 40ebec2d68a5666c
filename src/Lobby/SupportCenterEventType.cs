namespace Lobby
{
    /// <summary>
    /// 客服中心 Canvas 事件類型
    /// </summary>
    public enum SupportCenterEventType
    {
        /// <summary>
        /// ShowCanvas is 0, the default value of this type.
        /// </summary>
        ShowCanvas,
        HideCanvas,
    }
}
