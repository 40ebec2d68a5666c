/*
 * Drives the match countdown clock and the animated drone time sign. Events from EventMGR lead to
 * the handlers: fight, overtime and reconnect events turn server timestamps into remaining seconds
 * and start the CharacterCountDown module. That module's refresh and complete callbacks format the
 * clock text and raise TableEvent warnings. _isEndGame is shared across handlers and silences
 * those warnings once the match ends or the player leaves, and _droneType tells EndGame which
 * finish animation matches the sign on screen. RegisterEvent uses _characterTime, so InitializeUI
 * must run first, and SetTimeSign must finish loading a skeleton before any drone animation is
 * set.
 */
using DG.Tweening;
using Public.Tools;
using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace QUAMEDOR
{
    public class CanvasTime : BaseUIController,
        IEventListener<GameEvent>, IEventListener<TimeScaleEvent>,
        IEventListener<VibrationEvent>, IEventListener<FightMatchCharacterEvent>,
        IEventListener<GameBackgroundEvent>, IEventListener<RecordEvent>,
        IEventListener<BaseService.BaseServiceEvent>
    {
        /// <summary>
        /// TimeSpan counts in 100 ns ticks, so one millisecond is 10,000 ticks; server timestamp
        /// differences are treated as milliseconds and multiplied by this.
        /// </summary>
        const long MS_TO_TICKS = 10000;

        /// <summary>
        /// Values of _droneType; EndGame uses them to choose between the normal and overtime finish
        /// animations.
        /// </summary>
        const int DRONE_TYPE_NORMAL = 0;
        const int DRONE_TYPE_OVERTIME = 1;

        /// <summary>
        /// TIME_WARN_30S is the exact second that raises Time30s. TIME_WARN_10S is both the start
        /// of the per-second TimeOutCount warnings and the limit below which seconds get a leading
        /// zero.
        /// </summary>
        const int TIME_WARN_30S = 30;
        const int TIME_WARN_10S = 10;
        /// <summary>
        /// Shown when the countdown completes or when SetTime finds no time left.
        /// </summary>
        const string TIME_FORMAT_ZERO = "0:00";

        /// <summary>
        /// Animation names inside the drone skeleton. _spineDrone1 plays start, drone and finish,
        /// while _spineDrone2 plays the sign loops and the switch between them.
        /// </summary>
        const string ANIM_DRONE = "drone";
        const string ANIM_SIGN_LOOP_01 = "sign_loop_01";
        const string ANIM_SIGN_LOOP_02 = "sign_loop_02";
        const string ANIM_SIGN_SWITCH = "sign_switch";
        const string ANIM_START = "start";
        const string ANIM_FINISH_NORMAL = "finish_01";
        const string ANIM_FINISH_OVERTIME = "finish_02";

        const string DEFAULT_TIME_SIGN = "time_sign_01"; // SceneTable.TIME_SIGN 為空時的保底 spine key

        const string LocalizationKeyTimeTitle = "8211"; // 時間
        const string LocalizationKeyOverTimeTitle = "7309"; // 延長賽
        const string FallbackOverTimeTitle = "延長賽";

        /// <summary>
        /// Sits on the same txt_GameTime object as _txtGameTime and hosts the CharacterCountDown
        /// module that every countdown call goes through.
        /// </summary>
        Character _characterTime;
        Text _txtGameTime;
        Text _txtTimeTitle;
        /// <summary>
        /// Last whole second written to the clock. -1 forces the next refresh to redraw, and 0
        /// marks that the zero-second TimeOutCount was already sent, so OnCountComplete does not
        /// send it twice.
        /// </summary>
        float _beforeTime;

        /// <summary>
        /// Latest TimeScaleEvent value, applied again as the countdown speed whenever a new
        /// countdown starts.
        /// </summary>
        float _timeScale = 1f;

        CanvasVibration _canvasVibration;

        //動畫
        SkeletonGraphic _spineDrone1;
        SkeletonGraphic _spineDrone2;
        /// <summary>
        /// CanvasGroup on spineDrone_2; its alpha hides the sign during the finish animation and
        /// shows it after the start animation or on reconnect.
        /// </summary>
        CanvasGroup _droneGroup;
        int _droneType;

        /// <summary>
        /// Set by result, quit, logout or an already-expired SetTime, and cleared by fight and
        /// reset. While true, refresh leaves the text alone and completion raises no TableEvent.
        /// </summary>
        bool _isEndGame;

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnShowTransition)
            {
                // Blanks the clock while the match transition plays; the countdown itself is left
                // running.
                _txtGameTime.text = string.Empty;
                return;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // When vibration is off in the local config, every vibration type is ignored.
            if (!Singleton<LocalConfig>.Inst.GetData().Vibration)
                return;

            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    return;
                case VibrationEventType.PopVibration:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    return;
                case VibrationEventType.ShortVibration:
                    _canvasVibration.ShortVibration();
                    return;
                case VibrationEventType.DoKnockOffVibration:
                    _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    return;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.Start:
                case TimeScaleEventType.End:
                    // Start and End both apply the scale carried by the event, so the drone spines
                    // and the countdown stay at the same speed. Storing it in _timeScale lets a
                    // countdown started later begin at that speed.
                    _spineDrone1.timeScale = events.TimeScale;
                    _spineDrone2.timeScale = events.TimeScale;
                    _timeScale = events.TimeScale;
                    _characterTime.FindModule<CharacterCountDown>().CountdownSpeed = events.TimeScale;
                    break;
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableInit:
                    HandleTableInit();
                    break;
                case GameEventType.TableFight:
                    HandleTableFight(events);
                    break;
                case GameEventType.TableResult:
                    HandleTableResult();
                    break;
                case GameEventType.UserReset:
                    HandleUserReset(events);
                    break;
                case GameEventType.TableOverTime:
                    HandleTableOverTime(events);
                    break;
                case GameEventType.QuitRoom:
                    // Ends the game state before blanking the text, so a countdown callback
                    // arriving afterwards raises no warnings.
                    StopCountdownSound();
                    _txtGameTime.text = string.Empty;
                    break;
            }
        }

        public void OnEventTrigger(GameBackgroundEvent events)
        {
            if (events.Type == GameBackgroundEventType.StartDrone)
            {
                // ShowCanvas and StartDrone run inside the load callback, so the canvas only
                // appears once a skeleton is in place; if both the key and the default fail to
                // load, neither runs.
                SetTimeSign(events.TimeSignKey, () =>
                {
                    ShowCanvas();
                    StartDrone();
                });
            }
        }

        public void OnEventTrigger(RecordEvent events)
        {
            if (events.Type == RecordEventType.Quit)
            {
                StopCountdownSound();
            }
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            if (events.Type == BaseService.BaseServiceEventType.TriggerLogOut)
            {
                StopCountdownSound();
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            SetTimeTitleVisible(false);
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Always resets the title to the normal time title, so callers that need the overtime
            // title set it after ShowCanvas, as HandleUserReset does.
            SetTimeTitle(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTimeTitle));
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _canvasVibration = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();

            _characterTime = Utilities.Select(RootTransformCache, transform, "txt_GameTime").GetComponent<Character>();
            _characterTime.Initialization();

            _txtGameTime = Utilities.Select(RootTransformCache, transform, "txt_GameTime").GetComponent<Text>();

            _spineDrone1 = Utilities.Select(RootTransformCache, transform, "spineDrone_1").GetComponent<SkeletonGraphic>();
            _spineDrone2 = Utilities.Select(RootTransformCache, transform, "spineDrone_2").GetComponent<SkeletonGraphic>();
            _droneGroup = Utilities.Select(RootTransformCache, transform, "spineDrone_2").GetComponent<CanvasGroup>();
            // The title object may be absent, so the lookup is null-conditional and SetTimeTitle
            // and SetTimeTitleVisible check for null. If the object exists without a Text
            // component, one is added.
            _txtTimeTitle = Utilities.Select(RootTransformCache, transform, "txt_TimeTitle")?.GetOrAddComponent<Text>();
            SetTimeTitleVisible(false);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
            EventMGR.Subscribe<GameBackgroundEvent>(this);
            EventMGR.Subscribe<RecordEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);

            // The refresh callback receives the remaining time in seconds as a float; the complete
            // callback feeds OnCountComplete.
            _characterTime.FindModule<CharacterCountDown>().CountdownRefreshEvent.AddListener(OnCountdownRefresh);
            _characterTime.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(OnCountComplete);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
            EventMGR.UnSubscribe<GameBackgroundEvent>(this);
            EventMGR.UnSubscribe<RecordEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);

            _characterTime.FindModule<CharacterCountDown>().CountdownRefreshEvent.RemoveListener(OnCountdownRefresh);
            _characterTime.FindModule<CharacterCountDown>().CountdownCompleteEvent.RemoveListener(OnCountComplete);
        }

        void StopCountdownSound()
        {
            // The flag is set before stopping, so neither refresh nor completion raises further
            // TableEvents for this match.
            _isEndGame = true;
            _characterTime.FindModule<CharacterCountDown>().StopCountdown();
        }

        void HandleTableInit()
        {
            _txtGameTime.text = string.Empty;
            _characterTime.FindModule<CharacterCountDown>().StopCountdown();

            // Tutorials show no clock.
            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                HideCanvas();
                return;
            }
            ShowCanvas();
        }

        void HandleTableFight(GameEvent events)
        {
            // Clears the end flag so the new countdown's refresh updates the text again.
            _isEndGame = false;
            SetTimeTitle(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTimeTitle));
            SetTimeTitleVisible(true);

            List<long> timeArgs = events.TableFight?.TimeArgs;
            // Index 2 is read as the end time, so at least three entries are required. Index 0 is
            // the start time; when it is 0, no countdown starts and nothing is logged.
            if (timeArgs == null || timeArgs.Count <= 2)
            {
                Debug.LogError($"[CanvasTime] TableFight 沒有可用的 TimeArgs（Count={timeArgs?.Count ?? -1}），略過倒數");
                return;
            }

            if (timeArgs[0] != 0)
            {
                _characterTime.FindModule<CharacterCountDown>().CountdownSpeed = _timeScale;
                SetTime(timeArgs[0], timeArgs[2]);
            }
        }

        void HandleTableResult()
        {
            // The flag is set before StopCountdown so that stopping cannot produce a late
            // TimeOutCount.
            _isEndGame = true;
            SetTimeTitle(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTimeTitle));
            _characterTime.FindModule<CharacterCountDown>().StopCountdown();
            _txtGameTime.text = string.Empty;

            if (Singleton<TutorialData>.Inst.IsTutorial)
            {
                HideCanvas();
                return;
            }
            // Hides the sign and plays the finish animation; the canvas is hidden when that
            // animation completes.
            EndGame();
        }

        void HandleUserReset(GameEvent events)
        {
            UserResetInfo resetInfo = events.UserResetInfo;
            _isEndGame = false;
            ShowCanvas();

            long overtimeStart = 0;
            long overtimeEnd = 0;
            // Because of short-circuiting, TryGetOverTimeRange only runs when the reset reports at
            // least one overtime; otherwise the range stays 0. If GameData lacks a full range, a
            // reconnect during overtime falls back to the normal fight time.
            bool isOverTime = resetInfo.TableOverTime != null && resetInfo.TableOverTime.OverTimeCount > 0
                              && TryGetOverTimeRange(out overtimeStart, out overtimeEnd);

            _droneType = isOverTime ? DRONE_TYPE_OVERTIME : DRONE_TYPE_NORMAL; // 後續 EndGame 結束動畫要一致
            SetTimeTitle(isOverTime
                ? GetOverTimeTitle()
                : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTimeTitle));
            SetTimeTitleVisible(true);
            // A reconnect skips the start animation that would normally restore this alpha, so it
            // is set directly here.
            _droneGroup.alpha = 1f;

            if (isOverTime)
            {
                // Passing reconnect with the server's Now syncs the clock offset to the current
                // server time rather than to a start time that is already in the past.
                SetTime(overtimeStart, overtimeEnd, true, resetInfo.Now);
            }
            else
            {
                List<long> timeArgs = resetInfo.TableFight?.TimeArgs;
                if (timeArgs != null && timeArgs.Count > 2 && timeArgs[0] != 0)
                {
                    SetTime(timeArgs[0], timeArgs[2], true, resetInfo.Now);
                }
                else
                {
                    Debug.LogError($"[CanvasTime] UserReset 沒有可用的 TableFight.TimeArgs（Count={timeArgs?.Count ?? -1}），倒數無法還原 SceneID={resetInfo.SceneID} TableState={resetInfo.TableState}");
                }
            }

            // If the scene is missing, the countdown still runs; only the sign keeps the skeleton
            // from the previous match.
            var sceneData = Singleton<SceneTable>.Inst.FindDataByID(resetInfo.SceneID);
            if (sceneData == null)
            {
                Debug.LogError($"[CanvasTime] SceneTable 查無 SceneID={resetInfo.SceneID}，drone 沿用上一場骨架(UserReset)");
                return;
            }

            // On reconnect the loops are set directly, without the start or switch animations.
            SetTimeSign(sceneData.TIME_SIGN, () =>
            {
                _spineDrone1.AnimationState.SetAnimation(0, ANIM_DRONE, true);
                _spineDrone2.AnimationState.SetAnimation(0, isOverTime ? ANIM_SIGN_LOOP_02 : ANIM_SIGN_LOOP_01, true);
            });
        }

        // 取加時開始/結束時間戳；資料不足回傳 false（避免異常斷線重連 TimeArgs 不在時 fallback 成 0）
        bool TryGetOverTimeRange(out long start, out long end)
        {
            // Outputs are zeroed first so a false return leaves both at 0. On success the start
            // comes from the first inner list's first entry and the end from the second inner
            // list's third entry; for example [[s], [a, b, e]] gives start s and end e.
            start = 0;
            end = 0;
            var overTime = Singleton<GameData>.Inst.OverTimeArgs;
            if (overTime == null || overTime.Count < 2)
            {
                return false;
            }
            if (overTime[0] == null || overTime[0].Count < 1)
            {
                return false;
            }
            if (overTime[1] == null || overTime[1].Count < 3)
            {
                return false;
            }
            start = overTime[0][0];
            end = overTime[1][2];
            return true;
        }

        void HandleTableOverTime(GameEvent events)
        {
            // The switch animation plays even when the overtime range is missing; in that case the
            // title and countdown stay unchanged.
            OverTimeDrone();

            long starttime;
            long endtime;
            if (!TryGetOverTimeRange(out starttime, out endtime))
            {
                return;
            }

            SetTimeTitle(GetOverTimeTitle());

            // Only the first overtime restarts the countdown; later overtime events switch the
            // title and sign but keep the running clock.
            if (events.TableOverTimeInfo.OverTimeCount == 1)
            {
                SetTime(starttime, endtime);
            }
        }

        /// <summary>
        /// Syncs ServerTimeStamp and converts the time left into whole seconds, rounded up. For
        /// example, end minus now of 12,300 ms gives 123,000,000 ticks, which is 12.3 s and becomes
        /// 13.
        /// </summary>
        void SetTime(long starttime, long endtime, bool reconnect = false, long serverNow = 0)
        {
            ServerTimeStamp serverTimeStamp = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>();

            // On a live event the start timestamp goes to SetTimeDiffer. On reconnect the server's
            // Now is used instead, and when Now is 0 or less no SetTimeDiffer call is made.
            if (!reconnect)
            {
                serverTimeStamp.SetTimeDiffer(starttime);
            }
            else if (serverNow > 0)
            {
                serverTimeStamp.SetTimeDiffer(serverNow);
            }

            long residueTime = endtime - serverTimeStamp.GetTimeStamp();
            TimeSpan startTimeSpan = new TimeSpan(residueTime * MS_TO_TICKS);
            float time = Mathf.Ceil((float)startTimeSpan.TotalSeconds);

            CharacterCountDown countDown = _characterTime.FindModule<CharacterCountDown>();

            // Time already ran out: the clock shows zero at once and the game is marked ended, so
            // no countdown or warnings follow.
            if (time <= 0)
            {
                countDown.StopCountdown();
                _isEndGame = true;
                _txtGameTime.text = TIME_FORMAT_ZERO;
            }
            else
            {
                // -1 makes the first refresh redraw even if it matches the previous countdown's
                // last second. It also clears the 0 marker so OnCountComplete can report again.
                _beforeTime = -1;
                countDown.CountdownFrom = time;
                countDown.CountdownSpeed = _timeScale;
                countDown.ResetCountdown();
                countDown.StartCountdown();
            }
        }

        void OnCountComplete()
        {
            _txtGameTime.text = TIME_FORMAT_ZERO;
            // When refresh has already reported second 0 (_beforeTime is 0), completion only sets
            // the text and does not send a duplicate TimeOutCount.
            if (!_isEndGame && _beforeTime != 0)
            {
                _beforeTime = 0;
                TableEvent.Trigger(TableEventType.TimeOutCount, 0);
            }
        }

        void OnCountdownRefresh(float time)
        {
            if (_isEndGame)
            {
                return;
            }

            // Flooring means 12.7 remaining shows as 12; negative values are clamped to 0.
            int currentSecond = Mathf.FloorToInt(time);
            if (currentSecond < 0)
            {
                currentSecond = 0;
            }

            // _beforeTime of -1 never equals a clamped second, so the first refresh after SetTime
            // always draws.
            if (currentSecond == (int)_beforeTime)
            {
                return; // 只在秒數跨過整數時更新
            }

            _beforeTime = currentSecond;
            TimeSpan timeSpan = TimeSpan.FromSeconds(currentSecond);
            // Seconds below 10 get a leading zero; for example 65 s gives Minutes 1 and Seconds 5,
            // so the text is "1:05".
            string second = timeSpan.Seconds < TIME_WARN_10S
                ? $"0{timeSpan.Seconds}"
                : $"{timeSpan.Seconds}";
            _txtGameTime.text = $"{timeSpan.Minutes}:{second}";

            // Refresh only gets past the guard once per whole second, so Time30s fires once when
            // 30 is reached.
            if (timeSpan.TotalSeconds == TIME_WARN_30S)
            {
                TableEvent.Trigger(TableEventType.Time30s, 0);
            }

            // Fires for each second from 10 down to 0, passing the remaining seconds as the value.
            if (timeSpan.TotalSeconds is >= 0 and <= TIME_WARN_10S)
            {
                TableEvent.Trigger(TableEventType.TimeOutCount, timeSpan.TotalSeconds);
            }
        }

        // Drone
        void SetTimeSign(string key, Action cb)
        {
            if (string.IsNullOrEmpty(key))
            {
                // SceneTable 未設定/讀檔失敗 → 用預設主題，避免倒數區留空
                Debug.LogWarning($"[CanvasTime] TIME_SIGN 為空，改用預設 {DEFAULT_TIME_SIGN}");
                key = DEFAULT_TIME_SIGN;
            }
            // The load callback retries once with the default key on failure; retrying only when
            // the key differs from the default keeps this from looping.
            Singleton<SpineCacheData>.Inst.LoadData(key, (SkeletonDataAsset dataAsset) =>
            {
                if (dataAsset == null)
                {
                    // 若連預設都失敗 → 沿用上一場骨架，跳過時間標誌區且不呼叫 cb。
                    if (key != DEFAULT_TIME_SIGN)
                    {
                        Debug.LogError($"[CanvasTime] drone Spine 載入失敗 key={key}，改用預設 {DEFAULT_TIME_SIGN}");
                        SetTimeSign(DEFAULT_TIME_SIGN, cb);
                        return;
                    }
                    Debug.LogError($"[CanvasTime] drone Spine 載入失敗 key={key}，沿用上一場骨架");
                    return;
                }
                // Both graphics share one skeleton asset. Initialize(true) rebuilds them with it,
                // so the animations that cb sets refer to the new skeleton.
                _spineDrone1.skeletonDataAsset = dataAsset;
                _spineDrone2.skeletonDataAsset = dataAsset;

                _spineDrone1.Initialize(true);
                _spineDrone2.Initialize(true);

                cb();
            }, true);
        }

        void StartDrone()
        {
            _droneType = DRONE_TYPE_NORMAL;
            // Start plays once; its Complete handler then shows the sign and starts both loops, so
            // the sign stays hidden during the start animation.
            _spineDrone1.AnimationState.SetAnimation(0, ANIM_START, false).Complete += (v) =>
            {
                _droneGroup.alpha = 1;
                _spineDrone1.AnimationState.SetAnimation(0, ANIM_DRONE, true);
                _spineDrone2.AnimationState.SetAnimation(0, ANIM_SIGN_LOOP_01, true);
            };
        }

        void OverTimeDrone()
        {
            _droneType = DRONE_TYPE_OVERTIME;
            // The sign plays its switch animation once, then loops the overtime sign; _droneType
            // is set first so EndGame picks the overtime finish.
            _spineDrone2.AnimationState.SetAnimation(0, ANIM_SIGN_SWITCH, false).Complete += (v) =>
            {
                _spineDrone2.AnimationState.SetAnimation(0, ANIM_SIGN_LOOP_02, true);
            };
        }

        void EndGame()
        {
            // The sign is hidden at once while _spineDrone1 plays the finish matching _droneType;
            // the canvas is hidden only when that animation completes.
            _droneGroup.alpha = 0;
            SetTimeTitleVisible(false);
            string finishAnim = _droneType == DRONE_TYPE_OVERTIME ? ANIM_FINISH_OVERTIME : ANIM_FINISH_NORMAL;
            _spineDrone1.AnimationState.SetAnimation(0, finishAnim, false).Complete += (v) =>
            {
                HideCanvas();
            };
        }

        static string GetOverTimeTitle()
        {
            string localized = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyOverTimeTitle);
            // The built-in fallback title is used when the localization lookup returns null or
            // empty.
            return string.IsNullOrEmpty(localized) ? FallbackOverTimeTitle : localized;
        }

        void SetTimeTitle(string text)
        {
            if (_txtTimeTitle != null)
            {
                _txtTimeTitle.text = text;
            }
        }

        void SetTimeTitleVisible(bool visible)
        {
            if (_txtTimeTitle != null)
            {
                // Toggles only the Text component, leaving the GameObject active.
                _txtTimeTitle.enabled = visible;
            }
        }
    }
}
