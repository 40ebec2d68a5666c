namespace Lobby
{
    /// <summary>
    /// 客服中心 Canvas 事件類型
    /// </summary>
}
