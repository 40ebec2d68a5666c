/*
 * Maps per-phase progress onto one overall 0 to 1 scale through fixed ranges and reports only
 * increases, as LaunchLoadingEvent messages. Reset must be called at the start of each launch
 * sequence; otherwise reports below the previous maximum are ignored.
 */
using System.Globalization;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 啟動載入畫面的全域進度比例工具
    /// 
    /// 說明：
    /// - 以固定的全域百分比區間換算各啟動階段內的進度
    /// - 避免重複下載導致進度回退，透過 `_lastGlobal` 記錄並僅在增加時才觸發事件
    /// - 該類別僅負責把『區間內進度』換算成『全域進度』，本身不直接操作UI；
    ///   實際數值與文字則透過 `LaunchLoadingEvent` 發送給顯示層。
    /// 
    /// 使用情境：
    /// - 於啟動流程中依實際進度呼叫 `Report(...)`
    /// - `LaunchLoadingEvent` 來源：啟動載入畫面相關事件（顯示、隱藏、更新進度、更新數值等）
    /// - 這是一種全域事件通道，讓各系統獨立廣播『下載中』等狀態，UI 端只負責訂閱並呈現，避免耦合。
    /// </summary>
    public static class LaunchProgress
    {
        /// <summary>最後一次上報的全域進度（0~1）</summary>
        private static float _lastGlobal;

        /// <summary>各啟動階段對應的全域進度區間（起點, 終點）</summary>
        private static readonly (float, float)[] _ranges =
        {
            (0f, 0.05f),
            (0.05f, 0.25f),
            (0.25f, 0.5f),
            (0.5f, 0.95f),
            (0.95f, 1f)
        };

        /// <summary>每次新的啟動序列開始時重置進度</summary>
        public static void Reset()
        {
            _lastGlobal = 0f;
        }

        /// <summary>
        /// 依啟動階段回報進度
        /// </summary>
        /// <param name="phase">啟動階段</param>
        /// <param name="local01">階段內進度（0-1）</param>
        public static void Report(LaunchPhase phase, float local01)
        {
            // The phase's integer value indexes _ranges. For example, index 1 with local01 0.5
            // gives Lerp(0.05, 0.25, 0.5) = 0.15, sent as progress 0.15 and as the text "15".
            var (a, b) = _ranges[(int)phase];
            var global = Mathf.Lerp(a, b, Mathf.Clamp01(local01));
            // Equal or lower values are dropped, so a phase that restarts at 0 never moves the bar
            // back.
            if (global <= _lastGlobal)
            {
                return;
            }

            _lastGlobal = global;
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.SetProgressbar, global);
            LaunchLoadingEvent.Trigger(LaunchLoadingEventType.SetLoadingSize, 0,
                (global * 100f).ToString("F0", CultureInfo.InvariantCulture));
        }
    }
}
