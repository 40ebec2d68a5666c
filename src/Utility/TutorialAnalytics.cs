/*
 * Records tutorial analytics events in four areas: the intro story, the tutorial battle, the
 * per-step funnel and the player's actions inside a step. All state lives in static fields, so
 * calls must follow the game's flow. StoryStart comes before the other Story calls, and
 * BattleStart or ArmBattleComplete comes before BattleComplete. StepStartByMsgId opens the step
 * that ActionAttempt, HintShown and the idle watcher report against. Step start and end timing
 * goes through AnalyticsStepTracker, and a pending tutorial_abandon is stored on pause or quit and
 * withdrawn on resume or battle completion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 教學流程分析
    ///
    /// 四塊：
    ///   1) 女神講故事（Intro）     — 故事時間 / 完成率 / 跳過率 / 推進節奏
    ///   2) 教學戰鬥（Battle）       — 教學完成率 / 平均教學時間
    ///   3) 教學小節（Step Funnel） — 卡點 / 流失
    ///   4) 教學卡操作（Step Detail）— 嘗試次數 / 提示 / 閒置 / 中途離開
    ///
    /// ── 規則：呼叫端「只呼叫，不碰 AnalyticsService.Log」──
    /// </summary>
    public static class TutorialAnalytics
    {
        #region 女神講故事

        /// <summary>
        /// Intro story lines are message IDs 6101 through 6114 inclusive; StoryLine ignores
        /// anything outside this range.
        /// </summary>
        const int StoryFirstMsgId = 6101;
        const int StoryLastMsgId  = 6114;
        const int StoryLineSeqBase = StoryFirstMsgId - 1;  // 台詞序號 = msgId - 6100

        /// <summary>故事台詞的說話者。</summary>
        static readonly Dictionary<int, string> StorySpeakers = new Dictionary<int, string>
        {
            {  6101, "heroine" },
            {  6102, "owl"     },
            {  6103, "heroine" },
            {  6104, "owl"     },
            {  6105, "heroine" },
            {  6106, "owl"     },
            {  6107, "heroine" },
            {  6108, "owl"     },
            {  6109, "owl"     },
            {  6110, "owl"     },
            {  6111, "narrator" },
            {  6112, "heroine" },
            {  6113, "dean"    },
            {  6114, "heroine" },
        };

        /// <summary>
        /// _storyStarted and _storyCompleted gate skip and completion, so the story is reported
        /// complete at most once per StoryStart.
        /// </summary>
        static bool  _storyStarted;
        static bool  _storyCompleted;
        /// <summary>
        /// Timing runs in segments: while _storySegmentRunning is true, the time since
        /// _storySegmentStartTime has not yet been added to _storyAccumulatedSeconds.
        /// </summary>
        static bool  _storySegmentRunning;
        static float _storySegmentStartTime;
        static float _storyAccumulatedSeconds;
        /// <summary>
        /// Stays 0 until the first valid line is shown; StorySkip uses that to report that no line
        /// was seen.
        /// </summary>
        static int   _lastStoryMsgId;

        /// <summary>遠端教學狀態只檢查一次。</summary>
        static bool _resumeChecked;

        /// <summary>true：本次是續跑，下一個教學小節開始時帶 resumed。</summary>
        static bool _resumePending;

        /// <summary>女神講故事開始。</summary>
        public static void StoryStart()
        {
            // Resets every story field, so a repeated StoryStart begins a fresh count, and opens
            // the first timing segment at once; realtimeSinceStartup keeps counting while
            // timeScale is 0.
            _storyStarted             = true;
            _storyCompleted           = false;
            _storyAccumulatedSeconds  = 0f;
            _lastStoryMsgId           = 0;
            _storySegmentStartTime    = Time.realtimeSinceStartup;
            _storySegmentRunning      = true;

            Log("story_intro_start", ("chapter", "intro"));
        }

        /// <summary>
        /// 顯示一行台詞（6101~6114）。
        ///
        /// 暫停中再呼叫 StoryLine 會把計時恢復。
        /// </summary>
        public static void StoryLine(int msgId)
        {
            if (msgId < StoryFirstMsgId || msgId > StoryLastMsgId)
            {
                Debug.LogWarning($"[TutorialAnalytics] StoryLine msgId={msgId} 不在 {StoryFirstMsgId}~{StoryLastMsgId}，略過");
                return;
            }

            // Timing resumes only between StoryStart and completion; a line shown outside that
            // window is still logged but adds no time.
            if (_storyStarted && !_storyCompleted && !_storySegmentRunning)
            {
                _storySegmentStartTime = Time.realtimeSinceStartup;
                _storySegmentRunning   = true;
            }

            _lastStoryMsgId = msgId;

            // Every ID in range has a speaker entry, so speaker is always set here.
            StorySpeakers.TryGetValue(msgId, out var speaker);

            // Example: msgId 6105 gives line_seq 5.
            Log("story_intro_line",
                ("msg_id", msgId.ToString()),
                ("line_seq", msgId - StoryLineSeqBase),
                ("speaker", speaker));
        }

        /// <summary>暫停計時累積。</summary>
        public static void StoryPause()
        {
            // A second pause, or a pause before StoryStart, does nothing, so no span is counted
            // twice.
            if (!_storySegmentRunning) return;
            _storyAccumulatedSeconds += Mathf.Max(0f, Time.realtimeSinceStartup - _storySegmentStartTime);
            _storySegmentRunning      = false;
        }

        /// <summary>玩家跳過女神講故事。</summary>
        public static void StorySkip()
        {
            // A skip after completion is ignored, so a skip event never follows the complete
            // event.
            if (!_storyStarted || _storyCompleted) return;

            // If no line has been shown yet, msg_id is null and line_seq is 0.
            Log("story_intro_skip",
                ("msg_id", _lastStoryMsgId > 0 ? _lastStoryMsgId.ToString() : null),
                ("line_seq", _lastStoryMsgId > 0 ? _lastStoryMsgId - StoryLineSeqBase : 0));

            // The skip event goes out first, then story_intro_complete with skipped true.
            CompleteStory(skipped: true);
        }

        /// <summary>女神講故事完成。</summary>
        public static void StoryComplete()
        {
            CompleteStory(skipped: false);
        }

        #endregion

        #region 教學戰鬥

        /// <summary>
        /// Set once tutorial_battle_complete has been sent for the current battle; BattleStart and
        /// ArmBattleComplete clear it.
        /// </summary>
        static bool _battleCompleted;

        /// <summary>教學戰鬥開始。</summary>
        public static void BattleStart()
        {
            _battleCompleted = false;
            _battleActive    = true;
            // Clearing the last step keeps an abandon saved before this battle's first step from
            // carrying a step_id from an earlier battle.
            _lastStepId      = null;

            Log("tutorial_battle_start");
        }

        /// <summary>
        /// 清掉上一次的完成標記並標記戰鬥進行中，
        /// 不然上一把打贏會把這一把的 tutorial_battle_complete 吃掉。
        /// </summary>
        public static void ArmBattleComplete()
        {
            _battleCompleted = false;
            _battleActive    = true;
        }

        /// <summary>
        /// 教學戰鬥完成（skipped：是否跳過）。同一場只送一次。
        /// </summary>
        public static void BattleComplete(bool skipped)
        {
            // These cleanup steps run on every call, duplicates included: step tracking stops and
            // any pending tutorial_abandon is withdrawn before the duplicate check.
            _battleActive = false;
            StopStepTracking();
            AnalyticsPendingEventStore.Remove("tutorial_abandon");

            if (_battleCompleted) return;
            _battleCompleted = true;

            Log("tutorial_battle_complete", ("skipped", skipped));
        }

        #endregion

        #region 教學小節

        /// <summary>
        /// 讀取遠端教學狀態，判斷本次是否為續跑（只判斷一次）。
        /// </summary>
        public static void OnRemarkTutorialStatusLoaded(int status)
        {
            // Only the first status received counts; later loads can neither set nor clear the
            // resume flag.
            if (_resumeChecked) return;
            _resumeChecked = true;

            // Statuses 1, 3 and 99 mark a resumed run; any other value leaves the flag false.
            _resumePending = status is TutorialStatusStep0 or TutorialStatusStep2 or TutorialStatusNickname;
        }

        /// <summary>教學結束，不再標記續跑。</summary>
        public static void OnTutorialFinished()
        {
            _resumePending = false;
        }

        /// <summary>教學小節 ID 對照表（依台詞 ID）。</summary>
        static readonly Dictionary<int, string> StepIdByMsgId = new Dictionary<int, string>
        {
            { 6117, "t_a_01" }, { 6118, "t_a_02" }, { 6119, "t_a_03" },
            { 6120, "t_a_04" }, { 6121, "t_a_05" }, { 6122, "t_a_06" },
            { 6128, "t_b_01" }, { 6129, "t_b_02" }, { 6130, "t_b_03" },
            { 6140, "t_b_04" }, { 6131, "t_b_05" }, { 6132, "t_b_06" }, { 6141, "t_b_07" },
        };

        const int TutorialStatusStep0 = 1;
        const int TutorialStatusStep2 = 3;
        const int TutorialStatusNickname = 99;

        /// <summary>
        /// Attempt 20 is sent with truncated true; later attempts in the same step are dropped.
        /// </summary>
        public const int MaxAttemptsPerStep  = 20;
        /// <summary>
        /// Each idle event fires once per step, at 15 s and at 60 s without input, both measured
        /// from the last operation.
        /// </summary>
        const long  IdleFirstThresholdMs     = 15000;
        const long  IdleSecondThresholdMs    = 60000;

        static string _activeStepId;      // 目前正在計時的教學小節 ID，沒有時為 null
        static string _lastStepId;        // 最近開始過的教學小節 ID（離開時補 step_id 用）

        static int    _attemptCount;      // 本次 step 已送出嘗試次數（含 invalid，≤ Max）
        static int    _lastAttemptFrame = -1; // invalid 去重：同一幀只送一次

        static int    _hintCount;
        /// <summary>
        /// Holds a realtimeSinceStartup reading in seconds; GetIdleMs measures from it.
        /// </summary>
        static float  _lastOperationTime;
        static bool   _idleFirstSent;
        static bool   _idleSecondSent;

        /// <summary>
        /// Owns the current idle watcher; StopStepTracking cancels and disposes it.
        /// </summary>
        static CancellationTokenSource _idleCts;

        public static void StepStartByMsgId(int msgId, CancellationToken lifetime = default)
        {
            // Message IDs without a step mapping return here and leave any running step untouched.
            if (!StepIdByMsgId.TryGetValue(msgId, out var stepId)) return;

            // Only the first mapped step takes the resume flag; later steps pass resumed false.
            bool resumed   = _resumePending;
            _resumePending = false;

            AnalyticsStepTracker.Start("tutorial_step", stepId, resumed: resumed);
            BeginStepDetail(stepId, lifetime);
        }

        /// <summary>教學小節完成：立刻送出 step_end。</summary>
        public static void StepComplete(string stepId)
        {
            // The tracker is told even when stepId is not the active step, but detail tracking
            // stops only on a match, so completing an older step leaves the current one running.
            AnalyticsStepTracker.Complete(stepId);

            if (stepId == _activeStepId) StopStepTracking();
        }

        /// <summary>
        /// 玩家操作一次（每步最多送 MaxAttemptsPerStep 次；invalid 同一幀只送一次）。
        /// </summary>
        public static void ActionAttempt(string result)
        {
            // Every attempt resets the idle clock, counted or not.
            MarkOperation();

            if (_activeStepId == null || _attemptCount >= MaxAttemptsPerStep) return;
            // An invalid result is dropped when an attempt of any result was already counted in
            // this frame.
            if (result == "invalid" && Time.frameCount == _lastAttemptFrame) return;

            _attemptCount++;
            _lastAttemptFrame = Time.frameCount;
            bool truncated = _attemptCount >= MaxAttemptsPerStep;

            // truncated is sent as null rather than false below the cap.
            Log("tutorial_action_attempt",
                ("step_id", _activeStepId),
                ("attempt_no", _attemptCount),
                ("result", result),
                ("truncated", truncated ? (object)true : null));
        }

        /// <summary>提示實際顯示（hint_no：這一步的第幾次提示）。</summary>
        public static void HintShown()
        {
            if (_activeStepId == null) return;

            _hintCount++;

            Log("tutorial_hint_shown",
                ("step_id", _activeStepId),
                ("hint_no", _hintCount),
                ("idle_ms", GetIdleMs()));
        }

        /// <summary>停止教學小節追蹤與閒置計時。</summary>
        public static void StopStepTracking()
        {
            // _lastStepId is kept, so SaveAbandon can still name the step after tracking stops.
            _activeStepId = null;
            _lastAttemptFrame = -1;

            if (_idleCts == null) return;

            _idleCts.Cancel();
            _idleCts.Dispose();
            _idleCts = null;
        }

        static void BeginStepDetail(string stepId, CancellationToken lifetime)
        {
            // Stopping first cancels the previous step's watcher before the new one starts.
            StopStepTracking();

            _activeStepId     = stepId;
            _lastStepId       = stepId;
            _attemptCount     = 0;
            _lastAttemptFrame = -1;
            _hintCount        = 0;
            _idleFirstSent    = false;
            _idleSecondSent   = false;
            _lastOperationTime = Time.realtimeSinceStartup;

            // Linking to lifetime lets the caller's token end the watcher too; a default token
            // gets a standalone source.
            _idleCts = lifetime.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(lifetime)
                : new CancellationTokenSource();

            // The watcher runs unawaited and ends on cancellation, on a step change or after both
            // idle events.
            IdleWatchAsync(stepId, _idleCts.Token).Forget();
        }

        static async UniTaskVoid IdleWatchAsync(string stepId, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, ct);
                    // A newer step replacing this one ends this watcher even if its token has not
                    // been cancelled yet.
                    if (stepId != _activeStepId) return;

                    // A held touch or left mouse button counts as an operation each frame, so idle
                    // time stays near zero while input is held.
                    if (Input.touchCount > 0 || Input.GetMouseButton(0))
                    {
                        MarkOperation();
                        continue;
                    }

                    long idleMs = GetIdleMs();
                    // Because of the else, the 60 s event can only come on a later frame than the
                    // 15 s one; input after the first event resets the clock, so the second needs
                    // a fresh 60 s without input.
                    if (!_idleFirstSent && idleMs >= IdleFirstThresholdMs)
                    {
                        _idleFirstSent = true;
                        LogIdle(stepId, idleMs);
                    }
                    else if (_idleFirstSent && !_idleSecondSent && idleMs >= IdleSecondThresholdMs)
                    {
                        _idleSecondSent = true;
                        LogIdle(stepId, idleMs);
                    }

                    if (_idleFirstSent && _idleSecondSent) return;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TutorialAnalytics] 閒置計時中斷（{stepId}）：{ex.Message}");
            }
        }

        static void LogIdle(string stepId, long idleMs)
        {
            Log("tutorial_idle",
                ("step_id", stepId),
                ("idle_ms", idleMs));
        }

        static void MarkOperation()
        {
            _lastOperationTime = Time.realtimeSinceStartup;
        }

        static long GetIdleMs()
        {
            // Example: 2.5 s since the last operation gives 2500; a negative gap counts as 0.
            return (long)(Mathf.Max(0f, Time.realtimeSinceStartup - _lastOperationTime) * MillisecondsPerSecond);
        }

        #endregion

        #region 離開教學戰鬥

        /// <summary>
        /// True from BattleStart or ArmBattleComplete until BattleComplete; SaveAbandon stores an
        /// event only while it is set.
        /// </summary>
        static bool   _battleActive;

        #endregion

        #region 前後台

        public static void OnAppPause(bool paused)
        {
            if (paused)
            {
                SaveAbandon();
            }
            else
            {
                AnalyticsPendingEventStore.Remove("tutorial_abandon");
                // Resetting the idle clock keeps time spent in the background from counting as
                // idle.
                MarkOperation();
            }
        }

        public static void OnAppQuit()
        {
            SaveAbandon();
        }

        /// <summary>
        /// 教學戰鬥進行中切走時，預存 tutorial_abandon（回到前台時撤銷）。
        /// </summary>
        static void SaveAbandon()
        {
            try
            {
                // The status is read before the active check, so a failure reading it is caught
                // below even when no battle is running.
                int part2Status = Singleton<CacheData>.Inst.TutorialPart2Status;

                if (!_battleActive)
                    return;

                // Only statuses 1 and 3 store an abandon; every other status returns without
                // saving.
                switch (part2Status)
                {
                    case TutorialStatusStep0:
                    case TutorialStatusStep2:
                        break;
                    default:
                        return;
                }

                // Falls back to the last step started in this battle when none is active, for
                // example after StepComplete.
                string stepId = _activeStepId ?? _lastStepId;

                var args = new Dictionary<string, object>();
                if (stepId != null)
                {
                    args["step_id"]     = stepId;
                    args["duration_ms"] = Math.Max(0L, AnalyticsStepTracker.Elapsed(stepId));
                }

                // Removing first leaves a single pending entry when both pause and quit fire.
                AnalyticsPendingEventStore.Remove("tutorial_abandon");
                AnalyticsPendingEventStore.Save("tutorial_abandon", args);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TutorialAnalytics] 預存 tutorial_abandon 失敗：{e.Message}");
            }
        }

        #endregion

        #region 共用

        const float MillisecondsPerSecond = 1000f;

        static void CompleteStory(bool skipped)
        {
            if (!_storyStarted || _storyCompleted) return;

            // Pausing folds the running segment into the total before it is read.
            StoryPause();
            _storyCompleted = true;

            // Example: 12.34 s accumulated gives duration_ms 12340; the cast drops any fraction of
            // a millisecond.
            long durationMs = (long)(_storyAccumulatedSeconds * MillisecondsPerSecond);

            Log("story_intro_complete",
                ("duration_ms", durationMs),
                ("skipped", skipped));
        }

        static void Log(string eventName, params (string key, object value)[] parameters)
        {
            try
            {
                // The service is looked up on each call, so events logged before registration are
                // dropped with a warning.
                if (!MonoSingleton<GeneralServiceLocator>.Inst.TryGetService(out AnalyticsService analytics))
                {
                    Debug.LogWarning($"[TutorialAnalytics] AnalyticsService 尚未註冊，略過 {eventName}");
                    return;
                }

                analytics.Log(eventName, parameters);
            }
            catch (Exception e)
            {
                // Failures are only logged, so an analytics error never reaches the caller.
                Debug.LogWarning($"[TutorialAnalytics] {eventName} 失敗：{e.Message}");
            }
        }

        #endregion
    }
}
