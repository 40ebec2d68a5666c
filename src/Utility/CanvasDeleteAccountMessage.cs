/*
 * Shows a popup counting down to the account deletion deadline in CacheData's
 * SelfInfo.AccountDelTimeup; the DeleteAccountTip lobby event opens it, and it is hidden at
 * startup and on logout. While it is shown, Update compares that deadline with the server clock
 * every frame and repaints days, hours, minutes and seconds when the whole second changes. Once a
 * fresh clock calibration confirms expiry, Update closes the popup. The close button, a background
 * tap and the unlock button all end in OnClose, and unlock first sends the unlock request.
 */
using System;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.Event;

namespace Utility
{
    public class CanvasDeleteAccountMessage : BaseUIController, IEventListener<LobbyEvent>
    {
        private const string UI_TXT_MESSAGE = "txt_Message";
        private const string UI_TXT_DAYS = "txt_Days";
        private const string UI_TXT_DATE = "txt_Date";
        private const string UI_BACKGROUND_CLOSE = "BackgroundCloseFullScreenScaler";
        private const string UI_BTN_CLOSE = "btn_Close";
        private const string UI_BTN_UNLOCK = "btn_Unlock";
        // Card sprites (Image children) taken from localized sprites.
        private const string UI_IMG_COUNTDOWN_LABEL = "img_CountdownLabel";
        private const string UI_IMG_SCHEDULE_LABEL = "img_ScheduleLabel";
        // Worded buttons are localized UI text.
        private const string UI_TXT_CLOSE = "txt_Close";
        private const string UI_TXT_UNLOCK = "txt_Unlock";
        private const string CARD_KEY_COUNTDOWN_LABEL = "03_ui_home_txt_settings_countdown_label_0173";
        private const string CARD_KEY_SCHEDULE_LABEL = "03_ui_home_txt_settings_scheduled_date_0177";
        private const string MSG_KEY_CLOSE = "7061";
        private const string MSG_KEY_UNLOCK = "7017";
        /// <summary>
        /// Sentinel meaning nothing recorded yet, for both _lastRemainingSecond and
        /// _expiredCalibratedAt.
        /// </summary>
        private const long NOT_EXPIRED = long.MinValue;

        private Text _txtMessage;
        private Text _txtDays;
        private Text _txtDate;
        private Text _txtClose;
        private Text _txtUnlock;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Set only by DeleteAccountTip; OnClose and confirmed expiry clear it, which stops
        /// Update's work.
        /// </summary>
        private bool _isCountingDown;
        private long _lastRemainingSecond = NOT_EXPIRED;
        private long _expiredCalibratedAt = NOT_EXPIRED;
        private Public.Tools.ServerTimeStamp _serverTime;

        private void Update() {
            if (!IsShow) return;
            if (!_isCountingDown) return;

            var remain = TimeSpan.FromMilliseconds(CacheData.Inst.SelfInfo.AccountDelTimeup - GetServerNowMs(out var isCalibrated));

            if (remain.TotalMilliseconds <= 0) {
                // At the deadline the server clock may not be calibrated yet, so "expired" isn't certain.
                // Defer until a calibration newer than the one seen at expiry arrives.
                long calibratedAt = isCalibrated ? _serverTime.LastCalibratedAt : 0L;
                // Example: the deadline passes while the calibration stamp is 5000, so 5000 is
                // stored and 00 : 00 : 00 stays up; once LastCalibratedAt changes, the popup
                // hides. If the clock is uncalibrated at expiry, 0 is stored and the first
                // calibrated frame hides it.
                if (_expiredCalibratedAt == NOT_EXPIRED) {
                    _expiredCalibratedAt = calibratedAt;
                } else if (isCalibrated && calibratedAt != _expiredCalibratedAt) {
                    _isCountingDown = false;
                    HideCanvas();
                    return;
                }
                remain = TimeSpan.Zero;
            } else {
                // A recalibration that puts the deadline back in the future clears the marker, so
                // expiry must be confirmed again.
                _expiredCalibratedAt = NOT_EXPIRED;
            }
            // Floor to whole seconds and repaint only when the shown second changes.
            var remainSecond = (long)remain.TotalSeconds;
            if (remainSecond == _lastRemainingSecond) return;
            _lastRemainingSecond = remainSecond;

            // Days are shown apart and Hours is only the part within a day: 90,061,000 ms shows 1
            // and 01 : 01 : 01.
            _txtDays.text = remain.Days.ToString();
            _txtMessage.text = $"{remain.Hours:00} : {remain.Minutes:00} : {remain.Seconds:00}";
        }

        public void OnEventTrigger(LobbyEvent events) {
            switch (events.Type) {
                case LobbyEventType.DoLogOut:
                    HideCanvas();
                    break;
                case LobbyEventType.DeleteAccountTip:
                    _isCountingDown = true;
                    // Resetting both markers makes the first Update frame repaint and starts
                    // expiry tracking fresh.
                    _lastRemainingSecond = NOT_EXPIRED;
                    _expiredCalibratedAt = NOT_EXPIRED;
                    _txtDate.text = BuildDeleteDateString();
                    ApplyButtonText();
                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                    break;
            }
        }

        protected override void InitializeUI() {
            base.InitializeUI();
            _txtMessage = Utilities.Select(RootTransformCache, transform, UI_TXT_MESSAGE).GetComponent<Text>();
            _txtDays = Utilities.Select(RootTransformCache, transform, UI_TXT_DAYS).GetComponent<Text>();
            _txtDate = Utilities.Select(RootTransformCache, transform, UI_TXT_DATE).GetComponent<Text>();
            ApplyLocalizedSpriteNativeSize(UI_IMG_COUNTDOWN_LABEL, CARD_KEY_COUNTDOWN_LABEL);
            ApplyLocalizedSpriteNativeSize(UI_IMG_SCHEDULE_LABEL, CARD_KEY_SCHEDULE_LABEL);
            _txtClose = Utilities.Select(RootTransformCache, transform, UI_TXT_CLOSE).GetComponent<Text>();
            _txtUnlock = Utilities.Select(RootTransformCache, transform, UI_TXT_UNLOCK).GetComponent<Text>();
            _backgroundCloseActor = Utilities
                .Select(RootTransformCache, transform, UI_BACKGROUND_CLOSE)
                .GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap closes the popup the same way as the close button.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent() {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, UI_BTN_CLOSE).AddComponent<UI.ClickEventWithSound>().OnClickCall = OnClose;
            Utilities.Select(RootTransformCache, transform, UI_BTN_UNLOCK).AddComponent<UI.ClickEventWithSound>().OnClickCall = UnlockAccount;
        }


        protected override void RegisterEvent() {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent() {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData() {
            base.InitializeData();
            HideCanvas();
        }

        private void ApplyButtonText() {
            // Close text is always overwritten; unlock text is replaced only when the localized
            // string is non-empty, otherwise the prefab's text stays.
            _txtClose.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MSG_KEY_CLOSE);
            string unlock = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(MSG_KEY_UNLOCK);
            if (!string.IsNullOrEmpty(unlock)) _txtUnlock.text = unlock;
        }

        private string BuildDeleteDateString() {
            // The deadline is converted to the device's local time zone before formatting.
            var localDateTime = DateTimeOffset
                .FromUnixTimeMilliseconds(CacheData.Inst.SelfInfo.AccountDelTimeup)
                .LocalDateTime;
            // "D" = long date with weekday (e.g. "2026年6月21日星期日" / "June 21, 2026 Sunday");
            // "t" = short time in the culture's 12/24-hour string.
            var culture = LocalizationSettings.SelectedLocale?.Identifier.CultureInfo
                          ?? CultureInfo.GetCultureInfo("zh-TW");
            // Without a selected locale the zh-TW culture is used.
            return localDateTime.ToString("D", culture) + " " + localDateTime.ToString("t", culture);
        }

        private long GetServerNowMs(out bool isCalibrated) {
            if (_serverTime == null) {
                _serverTime = GeneralServiceLocator.Inst.GetService<Public.Tools.ServerTimeStamp>();
            }
            // Counts as calibrated only when the service exists and its LastCalibratedAt is
            // nonzero; with no service the device UTC clock is returned and never counts as
            // calibrated.
            isCalibrated = _serverTime != null && _serverTime.LastCalibratedAt != 0L;
            if (_serverTime == null) {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            return _serverTime.GetTimeStamp();
        }

        private void OnClose() {
            // Both close paths stop the countdown and set CacheData's isCheckDelete before hiding.
            _isCountingDown = false;
            CacheData.Inst.isCheckDelete = true;
            HideCanvas();
        }
        
        private void UnlockAccount() {
            // Sends the unlock request, then closes through OnClose.
            ClientSend.Inst.SelfUnlock();
            OnClose();
        }
    }
}
