/*
 * Defines a value-type event for the authentication loading screen, plus a static Trigger helper
 * that fills every field from its arguments and hands the struct to EventMGR.SendNotify in one
 * call.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 身分驗證載入畫面的事件資料。搭配 EventMGR 傳遞。
    /// </summary>
    public struct AuthLoadingEvent 
    {
        /// <summary>事件子型別，用於 switch 分派。</summary>
        public AuthLoadingEventType Type; 

        /// <summary>下載進度（0~1）。</summary>
        public float DownloadPercentage;

        /// <summary>顯示用下載大小字串（可為 null）。</summary>
        public string DownloadSize;
        
        /// <summary>是否在顯示畫面時撥放語音／BGM。</summary>
        public bool IsPlayingAudio;

        #region Public Static Method

        /// <summary>快捷發送介面。請直接呼叫此方法而非手動組事件。</summary>
        public static void Trigger(
            AuthLoadingEventType type,
            float downloadPercentage = 0,
            string downloadSize = null, 
            bool isPlayingAudio = false)
        {
            // The optional arguments default to zero progress, a null size string and no audio, so
            // a caller sets only what a given event type needs.
            var evt = new AuthLoadingEvent
            {
                Type = type,
                DownloadPercentage = downloadPercentage,
                DownloadSize = downloadSize, 
                IsPlayingAudio = isPlayingAudio
            };
            EventMGR.SendNotify(evt);
        }

        #endregion
    }
}
