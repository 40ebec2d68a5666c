/*
 * Reports one start event and one result event for each whole-bundle download round. Static state
 * means only one round is tracked at a time. Begin records the group and start time and resets the
 * retry count. Retry counts only while a round is running. Finish clears the running flag and logs
 * the duration, the retry count and, on failure only, the error code. Events are dropped with a
 * warning when the analytics service is not registered.
 */
using System;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 整包資源下載的信號追蹤（asset_download_start / asset_download_result）。
    /// 一輪開始與結束各送一次，不逐檔送，否則事件數量會隨檔案數暴增。
    /// </summary>
    public static class AnalyticsAssetDownloadTracker
    {
        const float MillisecondsPerSecond = 1000f;

        static bool _isRunning;
        static string _bundleGroup;
        static float _startTime;
        static int _retryCount;

        /// <summary>整包下載開始；同一時間只追一輪。</summary>
        public static void Begin(string bundleGroup, long totalBytes)
        {
            try
            {
                // A second Begin while a round is running is ignored, so the first group name and
                // start time are kept.
                if (_isRunning)
                {
                    return;
                }

                _isRunning = true;
                _bundleGroup = bundleGroup;
                _startTime = Time.realtimeSinceStartup;
                _retryCount = 0;

                // The round state is set before the service lookup, so Finish still pairs with
                // this round even if the start event could not be sent.
                if (!TryGetAnalytics(out AnalyticsService analytics))
                {
                    return;
                }

                analytics.Log("asset_download_start",
                    ("bundle_group", bundleGroup),
                    ("total_bytes", totalBytes));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsAssetDownloadTracker] Begin {bundleGroup} 失敗：{e.Message}");
            }
        }

        /// <summary>下載重試一次。</summary>
        public static void Retry()
        {
            if (_isRunning)
            {
                _retryCount++;
            }
        }

        /// <summary>整輪結束。errorCode：下載錯誤號碼；成功時不送。</summary>
        public static void Finish(bool success, long bytes, string errorCode = null)
        {
            try
            {
                if (!_isRunning)
                {
                    return;
                }

                // The flag is cleared before the service lookup, so the round ends even when the
                // result cannot be logged, and a later Begin can start a fresh round.
                _isRunning = false;

                if (!TryGetAnalytics(out AnalyticsService analytics))
                {
                    return;
                }

                // duration_ms is the real time since Begin in whole milliseconds, clamped at zero.
                // For example, a start at 10.0s and a finish at 12.5s gives 2500.
                analytics.Log("asset_download_result",
                    ("bundle_group", _bundleGroup),
                    ("success", success),
                    ("bytes", bytes),
                    ("duration_ms", (long)Math.Max(0f, (Time.realtimeSinceStartup - _startTime) * MillisecondsPerSecond)),
                    ("error_code", success ? null : errorCode),
                    ("retry_count", _retryCount));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsAssetDownloadTracker] Finish 失敗：{e.Message}");
            }
        }

        static bool TryGetAnalytics(out AnalyticsService analytics)
        {
            if (MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService service))
            {
                analytics = service;
                return true;
            }

            Debug.LogWarning("[AnalyticsAssetDownloadTracker] AnalyticsService 尚未註冊，略過");
            analytics = null;
            return false;
        }
    }
}
