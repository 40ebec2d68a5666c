/*
 * Defines the message that drives CanvasTutorialLoading, with a Trigger helper that builds the
 * struct and passes it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 教學轉場的全域事件型別（MessageChannel）。
    ///
    /// 熟悉 Unity 的理解方式：
    /// - 這是一種訊息通道事件，讓其他系統把教學轉場的狀態以清楚的型別廣播給接收端。
    ///
    /// </summary>
    public struct TutorialLoadingEvent
    {
        /// <summary>事件型別（請求顯示 Loading or 其他）。</summary>
        public TutorialLoadingEventType Type;

        /// <summary>是否開啟登入轉場</summary>
        public bool OpenLoadingTransition;

        #region Public Static Method

        /// <summary>快速發送教學轉場事件。</summary>
        public static void Trigger(
            TutorialLoadingEventType type,
            bool openLoadingTransition = false)
        {
            // OpenLoadingTransition is read only for SetLoadingTransition events; for other types
            // it defaults to false.
            var evt = new TutorialLoadingEvent
            {
                Type = type,
                OpenLoadingTransition = openLoadingTransition
            };
            EventMGR.SendNotify(evt);
        }

        #endregion
    }
}
