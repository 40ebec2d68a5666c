/*
 * Defines the message that shows or hides the looping loading canvas, with a Trigger helper that
 * builds the struct and passes it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 循環載入畫面（CAV 轉場）的全域事件型別。
    /// </summary>
    public struct CavLoadingEvent
    {
        /// <summary>事件型別（顯示、隱藏循環等）。</summary>
        public CavLoadingEventType Type;

        /// <summary>下載進度（0~1）。</summary>
        public float DownloadPercentage;

        /// <summary>要顯示的數值文字（可為 null）。</summary>
        public string DownloadSize;

        /// <summary>是否開啟登入轉場。</summary>
        public bool OpenLoadingTransition;

        /// <summary>是否要播放音訊</summary>
        public bool IsPlayingAudio;

        #region Public Static Method

        /// <summary>快速發送循環載入畫面事件。</summary>
        public static void Trigger(
            CavLoadingEventType type,
            float downloadPercentage = 0,
            string downloadSize = null,
            bool openLoadingTransition = false,
            bool isPlayingAudio = false)
        {
            // CanvasLoopLoading reads only Type, and the Trigger calls in this code pass only the
            // type, so the other fields keep their defaults.
            var evt = new CavLoadingEvent
            {
                Type = type,
                DownloadPercentage = downloadPercentage,
                DownloadSize = downloadSize,
                OpenLoadingTransition = openLoadingTransition,
                IsPlayingAudio = isPlayingAudio
            };
            EventMGR.SendNotify(evt);
        }

        #endregion
    }
}
