namespace Lobby
{
    /// <summary>
    /// 社團訓練資訊面板 Canvas 事件類型
    /// </summary>
    public enum SocietiesTrainInfoEventType
    {
        // Canvas → 呼叫端：請求打開資訊面板的服務
        OpenTrainInfo,
        // Canvas → 呼叫端：請求關閉資訊面板的服務
        CloseTrainInfo,
    }
}
