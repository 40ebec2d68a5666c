/*
 * Sends guide_complete at most once per player id on this device, remembered by a PlayerPrefs flag
 * whose key ends with the id. The flag is written and saved before logging, so a send that fails
 * or finds no registered service is not retried. The Meta tutorial-completion call after the try
 * block runs only when the method has not already returned early for a missing id or an
 * already-set flag. Failures become warnings, so the calling guide flow keeps going.
 */
using System;
using System.Globalization;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 新手引導事件。
    /// guide_complete 每個玩家只送一次，以 PlayerPrefs 旗標記著。
    /// </summary>
    public static class AnalyticsGuideTracker
    {
        /// <summary>PlayerPrefs 旗標鍵的前綴，後面接 player_id。</summary>
        const string GuideCompleteSentPrefsKeyPrefix = "Analytics_GuideCompleteSent_";

        const int PrefsFlagOn = 1;

        /// <summary>
        /// 新手引導結束（完成或跳過都算）。每個玩家只送一次 guide_complete；
        /// Meta 的教學完成事件則每次都送。
        /// </summary>
        public static void LogGuideComplete(bool skipped)
        {
            try
            {
                // Missing self info or an id of 0 counts as no player yet; nothing is sent or
                // flagged, so a later call can still send.
                int playerID = CacheData.Inst.SelfInfo?.ID ?? 0;
                if (playerID <= 0)
                {
                    Debug.LogWarning("[AnalyticsGuideTracker] guide_complete：還沒有 player_id，略過");
                    return;
                }

                // The invariant culture keeps the key digits stable; for example, id 123 gives
                // Analytics_GuideCompleteSent_123.
                string sentKey = GuideCompleteSentPrefsKeyPrefix + playerID.ToString(CultureInfo.InvariantCulture);
                if (PlayerPrefs.GetInt(sentKey, 0) == PrefsFlagOn)
                {
                    return;
                }

                // 旗標設在送出之前：這筆送不出去也不重試。
                PlayerPrefs.SetInt(sentKey, PrefsFlagOn);
                PlayerPrefs.Save();

                Log("guide_complete",
                    ("skipped", skipped));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[AnalyticsGuideTracker] guide_complete 失敗：{e.Message}");
            }

            // Meta 代管事件，作獨立一行保留，不能併進自家分析。
            MetaAppEvents.LogTutorialCompletion();
        }

        /// <summary>服務還沒註冊時只記一行警告，不能丟例外回去打斷正在進行的引導流程。</summary>
        static void Log(string eventName, params (string Key, object Value)[] parameters)
        {
            if (MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService analytics) == false)
            {
                Debug.LogWarning($"[AnalyticsGuideTracker] AnalyticsService 尚未註冊，略過 {eventName}");
                return;
            }

            analytics.Log(eventName, parameters);
        }
    }
}
