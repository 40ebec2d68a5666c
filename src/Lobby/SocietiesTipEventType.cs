namespace Lobby
{
    /// <summary>
    /// 徽章系統「加成來源資訊」Canvas 事件類型
    /// <para>
    /// 責任：定義 Canvas 呼叫狀態機的顯示／隱藏意圖，
    /// 以及狀態機回傳給 Canvas 的加成來源資訊快照（事件值承載可序列化快照而非上下文參考）
    /// </para>
    /// </summary>
    public enum SocietiesTipEventType
    {
        // Canvas → 呼叫端：請求顯示資訊的意圖
        ShowTip,

        // Canvas → 呼叫端：請求隱藏資訊的意圖
        HideTip,

        // 狀態機 → Canvas：回傳加成來源資訊，通知 Canvas 刷新 流派分配列表
        ShowInfo,
    }
}
