/*
 * Times named loading stages in a static dictionary. Start records the real-time start and tries
 * to send loading_start. Retry counts retries while the stage is open. Complete sends
 * loading_complete with the duration, success flag and retry count, then marks the stage done.
 * Some stages run before the analytics service is registered, so a send that finds no service
 * leaves the stage's sent flags unset, and a later Complete sends the start and completion
 * together. Entries are never removed, so each stage name starts and completes at most once while
 * this static state lives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 載入流程事件（loading_start / loading_complete）。
    ///
    /// 完成時長是啟動效能的核心指標；失敗與成功要分開看，所以 loading_complete 帶 success 欄位區分。
    /// </summary>
    public static class AnalyticsLoadingTracker
    {
        const float MillisecondsPerSecond = 1000f;

        /// <summary>各階段的計時狀態；完成後留著旗標，不再重送。</summary>
        static readonly Dictionary<string, StageRecord> _stages = new Dictionary<string, StageRecord>();

        /// <summary>開始一個載入階段，重複呼叫以第一次為準。</summary>
        public static void Start(string stage)
        {
            try
            {
                // A repeated Start keeps the first start time, so the duration covers the span
                // from the first call.
                if (string.IsNullOrEmpty(stage) || _stages.ContainsKey(stage))
                {
                    return;
                }

                // The record is stored before sending, so the start time is kept even when the
                // start event cannot be sent yet.
                StageRecord record = new StageRecord(Time.realtimeSinceStartup);
                _stages[stage] = record;
                TrySendStart(stage, record);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsLoadingTracker] Start {stage} 失敗：{e.Message}");
            }
        }

        /// <summary>重試一次，重複呼叫累加。</summary>
        public static void Retry(string stage)
        {
            try
            {
                if (string.IsNullOrEmpty(stage) || !_stages.TryGetValue(stage, out StageRecord record))
                {
                    // 沒有對應的 Start 就不記，否則 retry_count 會對不上任何階段。
                    return;
                }

                if (record.IsCompleted)
                {
                    return;
                }

                record.RetryCount++;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsLoadingTracker] Retry {stage} 失敗：{e.Message}");
            }
        }

        /// <summary>
        /// 階段完成。要先確定不再重試才呼叫：呼叫後的 Retry 一律忽略，loading_complete 不能送兩次。
        /// success 帶 true 代表最終成功（可能中間重試過）。
        /// </summary>
        public static void Complete(string stage, bool success = true)
        {
            try
            {
                if (string.IsNullOrEmpty(stage))
                {
                    return;
                }

                if (!_stages.TryGetValue(stage, out StageRecord record))
                {
                    // 沒有 Start 就完成的階段只記成已完成，不送事件。
                    _stages[stage] = new StageRecord(Time.realtimeSinceStartup) { IsCompleted = true };
                    return;
                }

                if (record.IsCompleted)
                {
                    return;
                }

                // loading_start 還沒送出就先補送，否則會看到沒有入口的結束。
                TrySendStart(stage, record);

                if (!TryGetAnalytics(out AnalyticsService analytics))
                {
                    // 沒送出就不標 IsCompleted，之後還能再送。
                    return;
                }

                // The flag is set before logging, so even if Log throws, the stage stays completed
                // and no second loading_complete is sent.
                record.IsCompleted = true;
                // For example, a stage started at 3.2s and completed at 5.0s real time reports
                // duration_ms 1800.
                analytics.Log("loading_complete",
                    ("stage", stage),
                    ("duration_ms", ToElapsedMs(record.StartTime)),
                    ("success", success),
                    ("retry_count", record.RetryCount));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsLoadingTracker] Complete {stage} 失敗：{e.Message}");
            }
        }

        /// <summary>階段是否已開始且尚未完成。</summary>
        public static bool IsRunning(string stage)
        {
            // True only between Start and a Complete that sends; false for unknown names and for
            // records created by a Complete with no Start.
            return !string.IsNullOrEmpty(stage) && _stages.TryGetValue(stage, out StageRecord record) && !record.IsCompleted;
        }

        /// <summary>只送一次；已經送過就直接回去。</summary>
        static void TrySendStart(string stage, StageRecord record)
        {
            if (record.IsStartSent)
            {
                return;
            }

            if (!TryGetAnalytics(out AnalyticsService analytics))
            {
                // 下一個進入點會再走到 TrySendStart；這裡不能先置 IsStartSent。
                return;
            }

            record.IsStartSent = true;
            analytics.Log("loading_start",
                ("stage", stage));
        }

        static long ToElapsedMs(float startTime)
        {
            // Clamped at zero; the cast truncates fractional milliseconds.
            return (long)Math.Max(0f, (Time.realtimeSinceStartup - startTime) * MillisecondsPerSecond);
        }

        static bool TryGetAnalytics(out AnalyticsService analytics)
        {
            if (MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService service))
            {
                analytics = service;
                return true;
            }

            // 有些載入階段出現在 AnalyticsService 註冊之前，等服務註冊起來再補送。
            Debug.LogWarning("[AnalyticsLoadingTracker] AnalyticsService 尚未註冊，稍後補送");
            analytics = null;
            return false;
        }

        /// <summary>單一階段的計時狀態。</summary>
        class StageRecord
        {
            /// <summary>
            /// Captured at Start, or at a Complete with no Start, where it is never used for a
            /// duration.
            /// </summary>
            public readonly float StartTime;
            public bool IsStartSent;
            public bool IsCompleted;
            public int RetryCount;

            public StageRecord(float startTime)
            {
                StartTime = startTime;
            }
        }
    }
}
