/*
 * Times the steps of a multi-step funnel and reports each one through AnalyticsService as a start
 * event and a complete event. Both events share a fresh GUID instance id. State lives in one
 * static dictionary keyed by step_id, so each step_id has at most one instance and every Start
 * replaces it. Complete marks the instance done instead of removing it, which keeps Elapsed
 * working and blocks a second complete event until the next Start. Every public method catches its
 * own exceptions and only logs them.
 */
using System;
using System.Collections.Generic;
using Utility.ServiceLocator;

namespace Utility
{
    /// <summary>
    /// 多步驟轉換漏斗用的步驟計時。
    /// 一個步驟的事件只送兩種：{event_prefix}_start（帶 step_id、step_instance_id、resumed）
    /// 與 {event_prefix}_complete（step_id、step_instance_id、duration_ms 加額外參數）。
    ///
    /// event name 跟 step_id 刻意不帶上下文；要分上下文請帶額外參數。
    /// </summary>
    public static class AnalyticsStepTracker
    {
        /// <summary>開始類事件的 event name 後綴</summary>
        const string StartSuffix = "_start";

        /// <summary>完成類事件的 event name 後綴</summary>
        const string CompleteSuffix = "_complete";

        /// <summary>step_instance_id 的格式（32 碼十六進位，無連字號）</summary>
        const string InstanceIdFormat = "N";

        /// <summary><see cref="Elapsed"/> 的「沒有 Start 過」回傳值</summary>
        const long NotStartedElapsed = -1;

        /// <summary>realtimeSinceStartup（秒）換 duration_ms 的係數</summary>
        const float MillisecondsPerSecond = 1000f;

        /// <summary>complete 事件本身就帶的參數數量（step_id、step_instance_id、duration_ms；額外參數另計）</summary>
        const int BaseCompleteParamCount = 3;

        /// <summary>步驟實例（key：step_id）</summary>
        static readonly Dictionary<string, StepInstance> _steps = new Dictionary<string, StepInstance>();

        /// <summary>
        /// 開始一個步驟：記下起始時間並送 {prefix}_start。同一個 step_id 已經在跑則覆寫（重試是新的一次）。
        /// resumed=true 表示這次是從步驟已開始但未完成的狀態接續。
        /// AnalyticsService 尚未註冊時只記時間、不送事件，呼叫端不必自己防護。
        /// </summary>
        public static void Start(string eventPrefix, string stepId, bool resumed = false)
        {
            try
            {
                if (string.IsNullOrEmpty(eventPrefix) || string.IsNullOrEmpty(stepId))
                {
                    UnityEngine.Debug.LogWarning($"[AnalyticsStepTracker] Start 參數是空的（prefix={eventPrefix}, stepId={stepId}），略過");
                    return;
                }

                // The instance is stored before the analytics lookup, so timing works even when no
                // event can be sent. realtimeSinceStartup keeps counting while Time.timeScale is
                // 0. Calling Start again for a running step gives a new instance id and start
                // time, and a later Complete reports that new instance.
                StepInstance instance = new StepInstance(eventPrefix, Guid.NewGuid().ToString(InstanceIdFormat), UnityEngine.Time.realtimeSinceStartup);
                _steps[stepId] = instance;

                if (!TryGetAnalytics(out AnalyticsService analytics))
                {
                    return;
                }

                // resumed is a bool, so AnalyticsService sends it as 1 or 0. Because the event
                // goes through Log, it is also subject to the bot check and the pending queue
                // there.
                analytics.Log(eventPrefix + StartSuffix,
                    ("step_id", stepId),
                    ("step_instance_id", instance.InstanceId),
                    ("resumed", resumed));
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsStepTracker] Start {stepId} 失敗：{exception.Message}");
            }
        }

        /// <summary>
        /// 完成一個步驟：送 {prefix}_complete 帶 duration_ms 與額外參數（extra，例如 result=success/fail）。
        /// 沒有對應的 Start 只寫 log 不送、不影響主流程；重複 Complete 同一個步驟也不送。
        /// </summary>
        public static void Complete(string stepId, Dictionary<string, object> extra = null)
        {
            try
            {
                // An empty or unknown stepId only logs a warning, and nothing is sent.
                if (string.IsNullOrEmpty(stepId) || !_steps.TryGetValue(stepId, out StepInstance instance))
                {
                    UnityEngine.Debug.LogWarning($"[AnalyticsStepTracker] Complete {stepId}：沒有 Start 過，略過");
                    return;
                }

                if (instance.IsCompleted)
                {
                    return;
                }
                // Marked done before the analytics lookup. If AnalyticsService is missing, this
                // complete event is skipped for good and a repeat call will not send it.
                instance.IsCompleted = true;

                // The array is sized 3 plus the number of extras, with the base pairs first. For
                // example, extras {result, reason} make five entries. Extras with a null value are
                // later skipped by AnalyticsService.
                int extraCount = extra?.Count ?? 0;
                (string key, object value)[] parameters = new (string key, object value)[BaseCompleteParamCount + extraCount];
                parameters[0] = ("step_id", stepId);
                parameters[1] = ("step_instance_id", instance.InstanceId);
                // duration_ms is measured when Complete runs, so a queued event still reports the
                // real step length.
                parameters[2] = ("duration_ms", ToElapsedMs(instance.StartTime));
                if (extra != null)
                {
                    int index = BaseCompleteParamCount;
                    foreach (KeyValuePair<string, object> extraParam in extra)
                    {
                        parameters[index++] = (extraParam.Key, extraParam.Value);
                    }
                }

                if (!TryGetAnalytics(out AnalyticsService analytics))
                {
                    return;
                }

                analytics.Log(instance.EventPrefix + CompleteSuffix, parameters);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsStepTracker] Complete {stepId} 失敗：{exception.Message}");
            }
        }

        /// <summary>
        /// 回傳步驟從 Start 到現在的毫秒數；step_id 為空、沒有對應的 Start 或內部出錯時回 <see cref="NotStartedElapsed"/>。
        /// </summary>
        public static long Elapsed(string stepId)
        {
            try
            {
                if (string.IsNullOrEmpty(stepId) || !_steps.TryGetValue(stepId, out StepInstance instance))
                {
                    return NotStartedElapsed;
                }

                return ToElapsedMs(instance.StartTime);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsStepTracker] Elapsed {stepId} 失敗：{exception.Message}");
                return NotStartedElapsed;
            }
        }

        /// <summary>realtimeSinceStartup（秒）換毫秒；負數取 0</summary>
        static long ToElapsedMs(float startTime)
        {
            // For example, a start at 12.5 s and a current time of 14.25 s give 1750 ms. Negative
            // differences become 0, and the cast drops the fraction.
            return (long)Math.Max(0, (UnityEngine.Time.realtimeSinceStartup - startTime) * MillisecondsPerSecond);
        }

        /// <summary>
        /// 從 <see cref="GeneralServiceLocator"/> 取 AnalyticsService，還沒註冊就略過。
        /// </summary>
        static bool TryGetAnalytics(out AnalyticsService analytics)
        {
            // The service is looked up on every call, so one registered after startup is picked up
            // by the next Start or Complete. Each miss logs a warning.
            if (Singleton.MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out analytics))
            {
                return true;
            }

            UnityEngine.Debug.LogWarning("[AnalyticsStepTracker] AnalyticsService 尚未註冊，略過");
            return false;
        }

        /// <summary>
        /// 一次步驟：Start 記下起始時間，Complete 時換成 duration_ms。
        /// </summary>
        class StepInstance
        {
            public readonly string EventPrefix;       // {event_prefix}
            public readonly string InstanceId;        // {step_instance_id}
            public readonly float StartTime;          // {start time}
            /// <summary>
            /// The only mutable field. Complete sets it, and it is reset only by the new instance a
            /// later Start creates.
            /// </summary>
            public bool IsCompleted;                  // {completed}

            public StepInstance(string eventPrefix, string instanceId, float startTime)
            {
                EventPrefix = eventPrefix;
                InstanceId = instanceId;
                StartTime = startTime;
            }
        }
    }
}
