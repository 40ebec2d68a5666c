/*
 * Drives the lobby's daily-wins panel: a row of progress bars, a row of star markers and a tip
 * popup with a countdown to the daily reset. ReloadDaily events carry the data to SetData, which
 * records the reset time, schedules one timed reload for it, decides how many bars are in use and
 * binds each star slot; the event handler then fills bars and stars from the win count. Besides
 * ShowCanvas, reloads are requested by a timer at the reset time, by app resume or focus, and by
 * room reconnect. Two timestamps keep the timer and the resume/focus path from both sending a
 * reload for the same reset. The countdown loop runs only while the tip is open.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.Event;

namespace Utility
{
    public class CanvasDailyMissionProgress : BaseUIController, IEventListener<LobbyEvent>, IEventListener<DailyMissionProgressEvent>,
        IEventListener<BaseService.BaseServiceEvent>
    {
        #region Const

        private const string UI_PROGRESS_CANVAS_GROUP = "ProgressCanvasGroup";
        private const string UI_TIP_CANVAS_GROUP = "TipCanvasGroup";
        private const string UI_FINISH_CANVAS_GROUP = "FinishCanvasGroup";
        private const string UI_IMG_PROGRESS_BG = "img_Progress_bg";
        private const string UI_STAR_LAYOUT = "star_layout";
        private const string UI_TXT_TIP = "txt_tip";
        private const string UI_TXT_TIME = "txt_time";
        private const string UI_TXT_DATE = "txt_date";
        private const string UI_BTN_CLICK = "btn_Click";
        private const string UI_IMG_TIP_BACKGROUND = "img_Tip_background";
        private const string LOC_KEY_TIP_LABEL = "26";
        private const string LOC_KEY_TIME_LABEL = "27";
        private const string FIGHTING_DAILY_RELOAD_KEY = "Reload";

        #endregion

        #region Fields

        /// <summary>
        /// Filled from the children of img_Progress_bg in sibling order, so index i is the bar for
        /// the (i+1)th win.
        /// </summary>
        private List<DailyMissionProgressActor> _missionProgressActors = new List<DailyMissionProgressActor>();
        /// <summary>
        /// Filled from star_layout's children in sibling order; SetData binds slot i to the mission
        /// whose AchievedQuantity equals i.
        /// </summary>
        private List<DailyStarProgressActor> _starProgressActors = new List<DailyStarProgressActor>();
        private CanvasGroup _progressCanvasGroup;
        private CanvasGroup _tipCanvasGroup;
        private CanvasGroup _finishCanvasGroup;
        private RectTransform _imgProgressBg;
        private RectTransform _starLayout;
        private Text _txtTip;
        private Text _txtTime;
        private Text _txtDate;
        private Text _txtTitle;
        /// <summary>
        /// Tip toggle state; HideTipGroup clears it however the tip gets closed.
        /// </summary>
        private bool _isShowTip;
        private const int DEFAULT_DAILY_WIN_COUNT = 6;
        /// <summary>
        /// Number of bars in use, recomputed by RefreshWinCount from mission data and read by
        /// IsAllFinished.
        /// </summary>
        private int _maxWinCount = DEFAULT_DAILY_WIN_COUNT;
        private const string LOC_KEY_TITLE_FORMAT = "7228";
        private const string TITLE_FORMAT_FALLBACK = "每日勝場{0}/{1}";
        private const string UI_TXT_TITLE = "txt_DailyWinsTitle";
        /// <summary>
        /// Reset time in ms on the same clock as GetServerNowMs, taken from
        /// FightingDailyListInfo.Timeup; zero or below means none is known, which disables every
        /// reload path and makes the countdown show 00:00:00.
        /// </summary>
        private long _resetTimeup;
        /// <summary>
        /// Reset time the current timer was started for, so repeated SetData calls with the same
        /// Timeup don't restart it; CancelResetReload leaves it set and only ResetUI clears it.
        /// </summary>
        private long _reloadScheduledTimeup;
        private CancellationTokenSource _resetReloadCts;
        /// <summary>
        /// Reset time for which a reload was last sent, by either the timer or ReloadIfResetPassed.
        /// </summary>
        private long _staleReloadSentTimeup;
        private CancellationTokenSource _countdownCts;
        private Public.Tools.ServerTimeStamp _serverTime;
        /// <summary>
        /// Last second count painted; -1 never matches a real count, so the first tick after
        /// StartCountdown always repaints.
        /// </summary>
        private int _lastShownSecondsTotal = -1;
        /// <summary>
        /// Template whose six digit characters are overwritten in place; the 15-character opening
        /// tag puts them at indices 15-16, 18-19 and 21-22, leaving the colons untouched.
        /// </summary>
        private readonly System.Text.StringBuilder _countdownSb =
            new System.Text.StringBuilder("<color=#77A347>00:00:00</color>", 32);
        private const int COUNTDOWN_IDX_H1 = 15;
        private const int COUNTDOWN_IDX_H2 = 16;
        private const int COUNTDOWN_IDX_M1 = 18;
        private const int COUNTDOWN_IDX_M2 = 19;
        private const int COUNTDOWN_IDX_S1 = 21;
        private const int COUNTDOWN_IDX_S2 = 22;
        private const int FONT_SIZE_CJK = 41;
        private const int FONT_SIZE_DEFAULT = 40;

        #endregion

        public void OnEventTrigger(DailyMissionProgressEvent events) {
            switch (events.Type) {
                case DailyMissionProgressType.CloseTip:
                    HideTipGroup();
                    break;
                case DailyMissionProgressType.ReloadDaily:
                    // A reload event without data only hides the finish group and leaves bars and
                    // stars as they were.
                    if (events.FightingDailyListInfo == null) {
                        HideFinishGroup();
                        break;
                    }
                    // SetData must run first: it updates _maxWinCount and rebinds the stars that
                    // the loop below and IsAllFinished read.
                    SetData(events.FightingDailyListInfo);

                    // Show completed star progress
                    for (int i = 0; i < _missionProgressActors.Count; i++) {
                        if (i < events.FightingDailyListInfo.FightingWin) {
                            if (_starProgressActors.Count > i + 1) {
                                 _starProgressActors[i + 1].CompleteProgress();
                            }
                            _missionProgressActors[i].CompleteProgress();
                        }
                        else {
                            _missionProgressActors[i].ResetProgress();
                        }
                    }

                    // Needs wins at or past _maxWinCount and every mission Geted; otherwise the
                    // finish overlay is hidden again.
                    if (IsAllFinished(events.FightingDailyListInfo)) {
                        ShowFinishGroup();
                    }
                    else {
                        HideFinishGroup();
                    }

                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events) {
            switch (events.Type) {
                case LobbyEventType.LobbyMoveIn:
                    // Each lobby entry shows the panel and requests fresh data; logout clears the
                    // panel and all reset timing.
                    ShowCanvas();
                    break;
                case LobbyEventType.DoLogOut:
                    ResetUI();
                    break;
            }
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent events) {
            if (events.Type == BaseService.BaseServiceEventType.RoomReconnect) {
                // Reconnect passes true so a reload is sent even if one was already sent for this
                // reset.
                ReloadIfResetPassed(true);
            }
        }

        public override void ShowCanvas() {
            base.ShowCanvas();
            // Labels are re-read from localization on every show, and a reload is requested each
            // time.
            ApplyStaticLabels();
            // Send request to get fresh missions when canvas is shown
            ClientSend.Inst.FightingDailyList(FIGHTING_DAILY_RELOAD_KEY);
        }

        public override void HideCanvas() {
            base.HideCanvas();
        }

        protected override void InitializeUI() {
            base.InitializeUI();

            _progressCanvasGroup = Utilities.Select(RootTransformCache, transform, UI_PROGRESS_CANVAS_GROUP).GetComponent<CanvasGroup>();
            _tipCanvasGroup = Utilities.Select(RootTransformCache, transform, UI_TIP_CANVAS_GROUP).GetComponent<CanvasGroup>();
            _finishCanvasGroup = Utilities.Select(RootTransformCache, transform, UI_FINISH_CANVAS_GROUP).GetComponent<CanvasGroup>();
            _imgProgressBg = Utilities.Select(RootTransformCache, transform, UI_IMG_PROGRESS_BG).GetComponent<RectTransform>();
            _starLayout = Utilities.Select(RootTransformCache, transform, UI_STAR_LAYOUT).GetComponent<RectTransform>();
            _txtTip = Utilities.Select(RootTransformCache, transform, UI_TXT_TIP).GetComponent<Text>();
            _txtTime = Utilities.Select(RootTransformCache, transform, UI_TXT_TIME).GetComponent<Text>();
            _txtDate = Utilities.Select(RootTransformCache, transform, UI_TXT_DATE).GetComponent<Text>();
            // Each child of both layouts must carry the matching actor component, which is
            // initialized before being added to its list.
            for (int i = 0; i < _imgProgressBg.childCount; i++) {
                var actor = _imgProgressBg.GetChild(i).GetComponent<DailyMissionProgressActor>();
                actor.InitializeUI();
                _missionProgressActors.Add(actor);
            }
            for (int i = 0; i < _starLayout.childCount; i++) {
                var actor = _starLayout.GetChild(i).GetComponent<DailyStarProgressActor>();
                actor.InitializeUI();
                _starProgressActors.Add(actor);
            }

            // The title text is optional; RefreshWinCount skips it when absent.
            _txtTitle = Utilities.Select(RootTransformCache, transform, UI_TXT_TITLE)?.GetComponent<Text>();

            int language = LocalConfig.Inst.GetData().Language;
            // Language codes 0 and 1 get FONT_SIZE_CJK for the countdown text; any other code gets
            // the default size.
            if (language == 0 || language == 1) {
                _txtDate.fontSize = FONT_SIZE_CJK;
            }
            else {
                _txtDate.fontSize = FONT_SIZE_DEFAULT;
            }

            // Stars start hidden until SetData binds missions to them.
            ResetStarProgressActors();
        }

        protected override void InitializeUIClickEvent() {
            base.InitializeUIClickEvent();
            // btn_Click toggles the tip; tapping its background closes it through the CloseTip
            // event.
            Utilities.Select(RootTransformCache, transform, UI_BTN_CLICK).AddComponent<UI.ClickEventWithSound>().OnClickCall = OnClickTip;
            Utilities.Select(RootTransformCache, transform, UI_IMG_TIP_BACKGROUND).AddComponent<UI.ClickEventWithSound>().OnClickCall = OnCloseTip;
        }

        protected override void RegisterEvent() {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<DailyMissionProgressEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent() {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<DailyMissionProgressEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            // Stopping both async loops here keeps them from sending requests or writing text
            // after the panel unregisters.
            StopCountdown();
            CancelResetReload();
        }

        protected override void InitializeData() {
            base.InitializeData();
            HideTipGroup();
            HideFinishGroup();
        }

        private void OnApplicationPause(bool pauseStatus) {
            // On resume or focus gain, checks whether the reset passed while the app was away.
            if (!pauseStatus) ReloadIfResetPassed(false);
        }

        private void OnApplicationFocus(bool hasFocus) {
            if (hasFocus) ReloadIfResetPassed(false);
        }

        // Outside a reconnect, _staleReloadSentTimeup marks a sent reload so repeated pause/focus events
        // don't resend it for the same reset.
        private void ReloadIfResetPassed(bool isReconnect) {
            // Does nothing while hidden, before any Timeup has arrived, or before the server clock
            // reaches the reset.
            if (!IsShow || _resetTimeup <= 0) return;
            if (GetServerNowMs() < _resetTimeup) return;
            if (!isReconnect && _staleReloadSentTimeup == _resetTimeup) return;

            // Marking before sending and cancelling the timer keeps ResetReloadAsync from sending
            // a second request for the same reset.
            _staleReloadSentTimeup = _resetTimeup;
            CancelResetReload();
            ClientSend.Inst.FightingDailyList(FIGHTING_DAILY_RELOAD_KEY);
        }

        private bool IsAllFinished(FightingDailyListInfo info) {
            // With _maxWinCount 6, FightingWin 5 is unfinished even if every mission is claimed;
            // an empty Missions list counts as finished once the wins are reached.
            if (info.FightingWin < _maxWinCount) return false;
            foreach (var mission in info.Missions) {
                if (!mission.Geted) return false;
            }
            return true;
        }

        private void ScheduleResetReload() {
            if (_resetTimeup <= 0) return;
            // Only a new reset time replaces the timer; the same Timeup returns early even after
            // the timer was cancelled, because _reloadScheduledTimeup stays set.
            if (_resetTimeup == _reloadScheduledTimeup) return;
            CancelResetReload();
            _reloadScheduledTimeup = _resetTimeup;
            _resetReloadCts = new CancellationTokenSource();
            ResetReloadAsync(_resetTimeup, _resetReloadCts.Token).Forget();
        }

        private async UniTaskVoid ResetReloadAsync(long timeup, CancellationToken ct) {
            try {
                // Measured on the server clock: a reset 90,000 ms away waits 90 s, and one already
                // past sends at once.
                long remainingMs = timeup - GetServerNowMs();
                if (remainingMs > 0) {
                    // ignoreTimeScale keeps a changed Time.timeScale from stretching or shrinking
                    // the wait.
                    await UniTask.Delay(TimeSpan.FromMilliseconds(remainingMs), ignoreTimeScale: true, cancellationToken: ct);
                }
                // When hidden at fire time nothing is sent; ShowCanvas sends its own request when
                // the panel next appears.
                if (IsShow) {
                    _staleReloadSentTimeup = timeup;
                    ClientSend.Inst.FightingDailyList(FIGHTING_DAILY_RELOAD_KEY);
                }
            }
            catch (OperationCanceledException) {}
        }

        private void CancelResetReload() {
            // Does nothing when no timer exists, so callers need not check first.
            _resetReloadCts?.Cancel();
            _resetReloadCts?.Dispose();
            _resetReloadCts = null;
        }

        private void OnClickTip() {
            if (!_isShowTip) {
                _isShowTip = true;
                ShowTipGroup();
            }
            else {
                HideTipGroup();
            }
        }

        private void OnCloseTip() {
            DailyMissionProgressEvent.Trigger(DailyMissionProgressType.CloseTip); // Execute in CloseTip event type
        }

        private void SetData(FightingDailyListInfo info) {
            _resetTimeup = info.Timeup;
            ScheduleResetReload();
            RefreshWinCount(info);

            int showCount = 0;
            // Binds each slot to the first mission whose AchievedQuantity equals the slot index;
            // with missions at 2, 4 and 6 and enough slots, only slots 2, 4 and 6 show.
            for (int i = 0; i < _starProgressActors.Count; i++) {
                FightingDailyMissionsInfo matched = null;
                foreach (var mission in info.Missions) {
                    if (mission.AchievedQuantity == i) {
                        matched = mission;
                        showCount++;
                        break;
                    }
                }

                if (matched != null) {
                    _starProgressActors[i].Show(matched);
                }
                else {
                    _starProgressActors[i].Hide();
                }
            }
        }

        /// Recompute MaxWinCount from server data and hide extra progress bars.
        private void RefreshWinCount(FightingDailyListInfo info) {
            ApplyStaticLabels();
            // Example: AchievedQuantity values 2, 4 and 8 with six bars give min(8, 6) = 6; with
            // no positive value the count falls back to 6. Bars from index _maxWinCount on are
            // deactivated.
            int maxAchieved = 0;
            if (info?.Missions != null) {
                foreach (var mission in info.Missions) {
                    if (mission.AchievedQuantity > maxAchieved) maxAchieved = mission.AchievedQuantity;
                }
            }
            _maxWinCount = maxAchieved > 0
                ? Mathf.Min(maxAchieved, _missionProgressActors.Count)
                : DEFAULT_DAILY_WIN_COUNT;

            for (int i = 0; i < _missionProgressActors.Count; i++) {
                _missionProgressActors[i].gameObject.SetActive(i < _maxWinCount);
            }

            if (_txtTitle != null && info != null) {
                string fmt = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_TITLE_FORMAT);
                if (string.IsNullOrEmpty(fmt)) fmt = TITLE_FORMAT_FALLBACK;
                // Wins are clamped for display, so FightingWin 7 with six bars shows 6 of 6; the
                // fallback format is used when the localized one is empty.
                _txtTitle.text = string.Format(fmt, Mathf.Min(info.FightingWin, _maxWinCount), _maxWinCount);
            }
        }

        private void ApplyStaticLabels() {
            _txtTip.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_TIP_LABEL);
            _txtTime.text = WithLabelSpacing(
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_TIME_LABEL));
        }

        private static string WithLabelSpacing(string label) {
            // Keeps the countdown from sitting flush against a label that ends with ':'.
            if (string.IsNullOrEmpty(label) || !label.EndsWith(":")) return label;
            return label + " ";
        }

        private void ResetStarProgressActors() {
            foreach (var actor in _starProgressActors) {
                actor.Hide();
            }
        }

        /// <summary>
        /// Clearing the three reset timestamps lets the next session's Timeup schedule a new timer
        /// and trigger reloads again.
        /// </summary>
        private void ResetUI() {
            ShowProgressGroup();
            HideTipGroup();
            HideFinishGroup();
            CancelResetReload();
            _resetTimeup = 0;
            _reloadScheduledTimeup = 0;
            _staleReloadSentTimeup = 0;
        }

        #region Progress Group

        private void HideTipGroup() {
            _isShowTip = false;
            // Alpha, interactable and blocksRaycasts are switched together so a hidden group
            // neither shows nor takes taps.
            _tipCanvasGroup.alpha = 0f;
            _tipCanvasGroup.interactable = false;
            _tipCanvasGroup.blocksRaycasts = false;
            // Also stops the countdown, so it runs only while the tip is visible.
            StopCountdown();
        }

        private void ShowTipGroup() {
            _tipCanvasGroup.alpha = 1f;
            _tipCanvasGroup.interactable = true;
            _tipCanvasGroup.blocksRaycasts = true;
            StartCountdown();
        }

        private void StartCountdown() {
            // The previous loop is cancelled first, so at most one loop writes _txtDate.
            StopCountdown();
            _lastShownSecondsTotal = -1;
            _countdownCts = new CancellationTokenSource();
            CountdownLoopAsync(_countdownCts.Token).Forget();
        }

        private void StopCountdown() {
            _countdownCts?.Cancel();
            _countdownCts?.Dispose();
            _countdownCts = null;
        }

        // Countdown against _resetTimeup; repaints once per displayed-second change until StopCountdown cancels it.
        private async UniTaskVoid CountdownLoopAsync(CancellationToken ct) {
            try {
                while (!ct.IsCancellationRequested) {
                    long nowMs = GetServerNowMs();
                    int totalSec = ComputeRemainingSeconds(nowMs);
                    if (totalSec != _lastShownSecondsTotal) {
                        _lastShownSecondsTotal = totalSec;
                        if (_txtDate != null) _txtDate.text = FormatCountdownText(totalSec);
                    }

                    // Sleeps to the next whole server second: nowMs ending in 300 waits 700 ms,
                    // ending in 000 waits a full 1000 ms.
                    int msUntilNextSec = 1000 - (int)(nowMs % 1000);
                    if (msUntilNextSec <= 0) msUntilNextSec = 1000;
                    await UniTask.Delay(msUntilNextSec, ignoreTimeScale: false, cancellationToken: ct);
                }
            }
            catch (OperationCanceledException) {}
        }

        /// <summary>
        /// Looks up the service lazily and retries on each call until found; without it, the device
        /// UTC clock is used.
        /// </summary>
        private long GetServerNowMs() {
            if (_serverTime == null) {
                _serverTime = GeneralServiceLocator.Inst.GetService<Public.Tools.ServerTimeStamp>();
            }
            if (_serverTime == null) {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            return _serverTime.GetTimeStamp();
        }

        private int ComputeRemainingSeconds(long nowMs) {
            // Floors to whole seconds: 3,599,999 ms left gives 3599, shown as 00:59:59; no known
            // reset or a passed one gives 0.
            if (_resetTimeup <= 0) return 0;
            long remainingMs = _resetTimeup - nowMs;
            if (remainingMs <= 0) return 0;
            return (int)(remainingMs / 1000);
        }

        // Always "HH:MM:SS", hours capped at 99, green via inline rich text. Mutates cached digit
        // slots in place then .ToString().
        private string FormatCountdownText(int totalSeconds) {
            // Example: 90,061 s gives 25 h, 1 min, 1 s, shown as 25:01:01; 360,000 s gives 100 h,
            // clamped to 99, while minutes and seconds still come from the full total.
            int hours = totalSeconds / 3600;
            if (hours > 99) hours = 99;
            int minutes = (totalSeconds / 60) % 60;
            int seconds = totalSeconds % 60;

            _countdownSb[COUNTDOWN_IDX_H1] = (char)('0' + hours / 10);
            _countdownSb[COUNTDOWN_IDX_H2] = (char)('0' + hours % 10);
            _countdownSb[COUNTDOWN_IDX_M1] = (char)('0' + minutes / 10);
            _countdownSb[COUNTDOWN_IDX_M2] = (char)('0' + minutes % 10);
            _countdownSb[COUNTDOWN_IDX_S1] = (char)('0' + seconds / 10);
            _countdownSb[COUNTDOWN_IDX_S2] = (char)('0' + seconds % 10);

            return _countdownSb.ToString();
        }

        #endregion

        #region Finish Group

        private void HideFinishGroup() {
            _finishCanvasGroup.alpha = 0f;
            _finishCanvasGroup.interactable = false;
            _finishCanvasGroup.blocksRaycasts = false;
        }

        private void ShowFinishGroup() {
            _finishCanvasGroup.alpha = 1f;
            _finishCanvasGroup.interactable = true;
            _finishCanvasGroup.blocksRaycasts = true;
        }

        #endregion

        #region Mission Progress Group

        private void HideProgressGroup() {
            _progressCanvasGroup.alpha = 0f;
            _progressCanvasGroup.interactable = false;
            _progressCanvasGroup.blocksRaycasts = false;
        }

        private void ShowProgressGroup() {
            _progressCanvasGroup.alpha = 1f;
            _progressCanvasGroup.interactable = true;
            _progressCanvasGroup.blocksRaycasts = true;
        }

        #endregion
    }
}
