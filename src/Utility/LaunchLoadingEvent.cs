using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 啟動載入相關的 UI 事件型別。用於顯示/隱藏畫面與更新進度資訊。
    /// 
    /// 熟悉 Unity 的理解方式：
    ///  - 這是一種全域事件通道（MessageChannel）的訊息類型，讓遠端系統把「下載中」等狀態
    ///    以清楚的型別廣播給啟動載入 Canvas，解耦彼此依賴。
    /// 
    /// 注意事項：
    ///  - 在 UI 的 RegisterEvent 中訂閱本型別；在 UnregisterEvent 退訂以避免記憶體泄漏。
    /// </summary>
    public struct LaunchLoadingEvent 
    {
        /// <summary>事件型別（顯示、隱藏、更新進度等）。</summary>
        public LaunchLoadingEventType Type; 

        /// <summary>下載進度（0~1）。</summary>
        public float DownloadPercentage;

        /// <summary>要顯示的數值文字（可為 null）。</summary>
        public string DownloadSize;
        
        /// <summary>是否要播放音訊</summary>
        public bool IsPlayingAudio;

        #region Public Static Method

        /// <summary>快速發送啟動載入畫面事件。</summary>
        public static void Trigger(
            LaunchLoadingEventType type,
            float downloadPercentage = 0,
            string downloadSize = null,
            bool isPlayingAudio = false)
        {
            // Only the fields for the chosen type are read: DownloadPercentage for SetProgressbar,
            // DownloadSize for SetLoadingSize, IsPlayingAudio for ShowCanvas. The rest keep their
            // defaults.
            var evt = new LaunchLoadingEvent
            {
                Type = type,
                DownloadPercentage = downloadPercentage,
                DownloadSize = downloadSize,
                IsPlayingAudio = isPlayingAudio
            };
            // Delivered to every subscriber of this struct type. CanvasLaunchLoading acts on all
            // types except OpenLogo.
            EventMGR.SendNotify(evt);
        }

        #endregion
    }

    /// <summary>
    /// 啟動載入畫面可辨識的事件類型：
    ///  - ShowCanvas / HideCanvas：切換整個載入畫面的可見性
    ///  - DownloadTip：在需要下載時切換底部 Tip 內容
    ///  - SetProgressbar：更新進度條與百分比
    ///  - SetLoadingSize：更新顯示用下載大小/數值
    /// </summary>
}
