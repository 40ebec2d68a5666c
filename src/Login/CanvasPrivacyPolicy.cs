/*
 * Drives the terms-and-privacy consent step that comes before guest login, email login and
 * registration. A DoPrivacyPolicy event stores the pending action and its request data, and
 * ShowCanvas then opens an in-app web view inside _webViewFrame. Pressing login requires the agree
 * toggle, saves consent, and then raises the stored login or register request. While a request is
 * in flight the web view is hidden so error tips stay visible. A version counter shared by
 * ShowCanvas, HideCanvas and the resume helpers ensures only the latest delayed resume can show
 * the view again. Closing routes back to the screen named by _loginBackType.
 */
using Utility.Analytics;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Login
{
    /// <summary>
    /// ui privacy policy
    /// </summary>
    public class CanvasPrivacyPolicy : BaseUIController, IEventListener<CanvasLoginEvent>,
        IEventListener<EmailCreateResponseEvent>, IEventListener<EmailLoginResponseEvent>,
        IEventListener<TipEvent>
    {
        #region Constants

        private const string NodeToggleAgree = "toggle_Agree";
        private const string NodeTxtLogin = "txt_Login";
        private const string NodeImgLogin = "img_Login";
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";
        private const string NodeBtnLogin = "btn_Login";

        /// <summary>
        /// Backend error code in EmailCreateResponseData.e that OnEmailCreateFailed maps to the
        /// "email exists" tip. Any other code, including the 0 used when no response data arrived,
        /// gets the system error tip.
        /// </summary>
        private const int ErrEmailExists = 802;
        /// <summary>
        /// Delay before a hidden web view is shown again, so a fade tip can be seen first. It is
        /// passed with ignoreTimeScale, so a paused or scaled game clock does not stretch it.
        /// </summary>
        private const int TipFadeDurationMs = 1500;

        /// <summary>
        /// Child path and localization key pairs, reapplied on every ShowCanvas. A missing node or
        /// an empty localized string leaves the existing label as it was.
        /// </summary>
        private static readonly (string path, string key)[] LocalizedTexts =
        {
            ("toggle_Agree/Label", "429")
        };

        #endregion

        #region Serialized Fields

        [FormerlySerializedAs("spriteLoginON")]
        [SerializeField] private Sprite _spriteLoginOn;

        [FormerlySerializedAs("spriteLoginOFF")]
        [SerializeField] private Sprite _spriteLoginOff;

        [SerializeField] private RectTransform _webViewFrame;

        #endregion

        #region Private Fields

        private Toggle _toggleAgree;
        /// <summary>
        /// Action performed by the login button, copied from the last DoPrivacyPolicy event.
        /// </summary>
        private LoginEventType _loginEventType;
        /// <summary>
        /// Screen that OnClose returns to. Values without a case in OnClose, such as Agree, only
        /// close the canvas.
        /// </summary>
        private LoginEventType _loginBackType;
        private bool _agree;
        /// <summary>
        /// Set just before the create request is raised and cleared by the response handler. It
        /// blocks duplicate sends and makes this canvas ignore create responses it did not ask for.
        /// </summary>
        private bool _isRegisterSending;
        private Text _txtLogin;
        private Image _imgLogin;
        private EmailLoginRequestData _emailLoginRequestData;
        private EmailCreateRequestData _emailCreateRequestData;
        private string _password;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Limits the TOS-agree analytics call to once per showing. It is reset only when the
        /// canvas goes from hidden to shown.
        /// </summary>
        private bool _isTosAgreeSent;
        /// <summary>
        /// Set just before the email login request is raised. It blocks repeat clicks and keeps the
        /// web view hidden until a result arrives.
        /// </summary>
        private bool _isEmailLoginSending;
        /// <summary>
        /// Generation counter for web view visibility. Each show, hide, send and scheduled resume
        /// increments it, and a delayed resume acts only if the value it captured is still current.
        /// </summary>
        private int _webViewHideVersion;

        #endregion

        #region Properties

        private static string TxtAgree => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7003");
        private static string TxtGuestLogin => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("421");
        private static string TxtLogin => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7004");
        private static string TxtRegister => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("422");
        private static string TipNotAgreed => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("414");
        private static string TipEmailExists => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("410");
        private static string TipSystemError => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7009");

        #endregion

        #region Public Event Methods

        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                // The whole pending request is captured before showing, because ShowCanvas reads
                // _loginEventType and the in-flight flags to choose the label and the web view
                // visibility.
                case CanvasLoginEventType.DoPrivacyPolicy:
                    _loginEventType = events.LoginEventType;
                    _loginBackType = events.LoginBackType;
                    _agree = events.Agree;
                    _emailLoginRequestData = events.EmailLoginRequestData;
                    _emailCreateRequestData = events.EmailCreateRequestData;
                    _password = events.Password;
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.Agree:
                    // Applies the Agree broadcast that CommitAgree raises. Unlike the
                    // SetIsOnWithoutNotify call in ShowCanvas, setting isOn here notifies the
                    // toggle's listeners.
                    _toggleAgree.isOn = events.Agree;
                    break;
                case CanvasLoginEventType.DefaultLogin:
                    // The guard means a DefaultLogin received while hidden does not close the web
                    // view a second time.
                    if (IsShow)
                    {
                        HideCanvas();
                    }

                    break;
            }
        }

        public void OnEventTrigger(EmailCreateResponseEvent events)
        {
            // This filter also drops the Register type that OnEmailCreateComplete raises from
            // inside this handler, so that event never loops back here.
            if (events.Type != EmailCreateResponseEventType.OnEmailCreateComplete &&
                events.Type != EmailCreateResponseEventType.OnEmailCreateFailed)
            {
                return;
            }

            // A create response arriving when this canvas sent nothing is ignored.
            if (!_isRegisterSending)
            {
                return;
            }

            // The flag is cleared before dispatch, so OnEmailCreateFailed and any later send see
            // no request in flight.
            _isRegisterSending = false;

            switch (events.Type)
            {
                case EmailCreateResponseEventType.OnEmailCreateComplete:
                    OnEmailCreateComplete();
                    break;
                case EmailCreateResponseEventType.OnEmailCreateFailed:
                    // Missing response data yields code 0, which leads to the system error tip.
                    OnEmailCreateFailed(events.EmailCreateResponseData?.e ?? 0);
                    break;
            }
        }

        public void OnEventTrigger(EmailLoginResponseEvent events)
        {
            // 成功時收掉 WebView；失敗時延後恢復 WebView。
            switch (events.Type)
            {
                case EmailLoginResponseEventType.OnEmailLoginComplete:
                    _isEmailLoginSending = false;
                    // Completion clears the flag whether or not this canvas sent the request. Only
                    // a success code e of 0 hides the canvas; a nonzero code leaves it shown.
                    if (IsShow && events.EmailLoginResponseData is { e: 0 })
                    {
                        HideCanvas();
                    }

                    break;
                case EmailLoginResponseEventType.OnEmailLoginFailed:
                    // A login failure is ignored unless this canvas raised the request.
                    if (!_isEmailLoginSending)
                    {
                        break;
                    }

                    _isEmailLoginSending = false;
                    ResumeWebViewLater();
                    break;
            }
        }

        public void OnEventTrigger(TipEvent events)
        {
            // Any fade tip while the canvas is shown hides the web view. This includes the
            // not-agreed tip from OnLogin and the tips from OnEmailCreateFailed. The new resume
            // increments the counter, so an earlier pending resume is dropped and only this one
            // can show the view again.
            if (!IsShow || events.Type != TipEventType.Fade)
            {
                return;
            }

            // 顯示提示時先藏起 WebView，稍後再恢復。
            InAppWebView.SetVisible(false);
            ResumeWebViewLater();
        }

        #endregion

        #region BaseUIController Implementation

        public override void ShowCanvas()
        {
            // Captured before base.ShowCanvas runs. The analytics call and the toggle reset
            // therefore happen only on a hidden-to-shown change, not when DoPrivacyPolicy arrives
            // while the canvas is already shown.
            var wasShow = IsShow;
            base.ShowCanvas();
            if (!wasShow)
            {
                _isTosAgreeSent = false;
                AnalyticsAccountTracker.LogTosView("terms_privacy");
                // Restores the toggle from saved consent without firing its change listeners.
                _toggleAgree.SetIsOnWithoutNotify(LocalConfig.Inst.GetData().PrivacyPolicy);
            }
            ApplyLocalizedText();
            _backgroundCloseActor.OpenBackgroundClose();
            // Default label and sprite, kept for Agree and the social login types. The cases below
            // override them, and Register also switches to the off sprite.
            _txtLogin.text = TxtAgree;
            _imgLogin.sprite = _spriteLoginOn;
            switch (_loginEventType)
            {
                case LoginEventType.GuestLogin:
                    _txtLogin.text = TxtGuestLogin;
                    break;
                case LoginEventType.EmailLogin:
                    _txtLogin.text = TxtLogin;
                    break;
                case LoginEventType.Register:
                    _imgLogin.sprite = _spriteLoginOff;
                    _txtLogin.text = TxtRegister;
                    break;
            }

            // Reopening counts as a new generation, which cancels any resume still pending.
            _webViewHideVersion++;
            // 以 RectTransform 矩形開啟 WebView。
            if (_webViewFrame != null)
            {
                InAppWebView.Open(CacheData.Inst.URL_TERMS_PRIVACY, _webViewFrame);
                // 流程中（送登入/註冊）先藏起，避免蓋到錯誤彈窗。
                if (_isEmailLoginSending || _isRegisterSending)
                {
                    InAppWebView.SetVisible(false);
                }
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Cancels any pending resume, so a closed web view is not shown again once the delay
            // ends.
            _webViewHideVersion++;
            InAppWebView.Close();
        }

        #endregion

        #region Initialization Methods

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _toggleAgree = RootTransformCache.Select(transform, NodeToggleAgree).GetComponent<Toggle>();
            _txtLogin = RootTransformCache.Select(transform, NodeTxtLogin).GetComponent<Text>();
            _imgLogin = RootTransformCache.Select(transform, NodeImgLogin).GetComponent<Image>();
            _backgroundCloseActor = RootTransformCache.Select(transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Background close runs OnClose rather than a plain hide, so the user is routed back
            // to the screen they came from.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The login button is the only path that saves consent and sends requests.
            RootTransformCache.Select(transform, NodeBtnLogin).AddComponent<ClickEventWithSound>().OnClickCall = OnLogin;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasLoginEvent>(this);
            EventMGR.Subscribe<EmailCreateResponseEvent>(this);
            EventMGR.Subscribe<EmailLoginResponseEvent>(this);
            EventMGR.Subscribe<TipEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
            EventMGR.UnSubscribe<EmailCreateResponseEvent>(this);
            EventMGR.UnSubscribe<EmailLoginResponseEvent>(this);
            EventMGR.UnSubscribe<TipEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden; this also closes the web view and increments the counter.
            HideCanvas();
        }

        #endregion

        #region Private Methods

        private void ApplyLocalizedText()
        {
            foreach (var (path, key) in LocalizedTexts)
            {
                var target = RootTransformCache.Select(transform, path)?.GetComponent<Text>();
                var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
                if (target != null && !string.IsNullOrEmpty(text))
                {
                    target.text = text;
                }
            }
        }

        private void CommitAgree()
        {
            // Saves consent so that later ShowCanvas calls start with the toggle on. It then
            // broadcasts Agree with true, which this canvas's own CanvasLoginEvent handler applies
            // to the toggle.
            LocalConfig.Inst.GetData().PrivacyPolicy = true;
            LocalConfig.Inst.SaveConfig();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.Agree, LoginEventType.Agree, LoginEventType.Agree, true);
        }

        #endregion

        #region Event Handlers

        private void OnClose()
        {
            HideCanvas();
            // Closes the logo as well, then raises the event for the previous screen. For example,
            // a _loginBackType of EmailLogin reopens the account login through DoAccountLogin.
            CanvasLoginEvent.Trigger(CanvasLoginEventType.CloseLogo);
            switch (_loginBackType)
            {
                case LoginEventType.GuestLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin);
                    break;
                case LoginEventType.EmailLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoAccountLogin);
                    break;
                case LoginEventType.Register:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoRegister);
                    break;
                case LoginEventType.AppleLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoAppleLogin);
                    break;
                case LoginEventType.GoogleLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoGoogleLogin);
                    break;
                case LoginEventType.FBLogin:
                    CanvasLoginEvent.Trigger(CanvasLoginEventType.DoFacebookLogin);
                    break;
            }
        }

        private void OnLogin()
        {
            // Without agreement it shows the tip and stops; nothing is saved or sent.
            if (!_toggleAgree.isOn)
            {
                TipEvent.Trigger(TipEventType.Fade, TipNotAgreed);
                return;
            }

            if (!_isTosAgreeSent)
            {
                _isTosAgreeSent = true;
                AnalyticsAccountTracker.LogTosAgree("terms_privacy");
            }

            // Consent is saved before any request is sent, so even a failed login leaves
            // PrivacyPolicy set to true.
            CommitAgree();
            switch (_loginEventType)
            {
                case LoginEventType.GuestLogin:
                    GuestLoginTip();
                    break;
                case LoginEventType.EmailLogin:
                    if (_isEmailLoginSending)
                    {
                        return;
                    }

                    _isEmailLoginSending = true;
                    // The view is hidden before the request is raised, so any error tip the
                    // response produces is not covered.
                    HideWebViewWhileSending();
                    EmailLoginRequestEvent.Trigger(EmailLoginRequestEventType.DoEmailLoginAPI, _emailLoginRequestData);
                    break;
                case LoginEventType.Register:
                    OnRegister();
                    break;
                case LoginEventType.Agree:
                    // An agree-only visit saves consent and then routes back like a close.
                    OnClose();
                    break;
            }
        }

        private void GuestLoginTip()
        {
            // Closes this canvas and the login canvas before handing off to the guest-login tip.
            HideCanvas();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.CloseLogin);
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoGuestLoginTip);
        }

        private void OnRegister()
        {
            if (_isRegisterSending)
            {
                return;
            }

            _isRegisterSending = true;
            HideWebViewWhileSending();
            EmailCreateRequestEvent.Trigger(EmailCreateRequestEventType.DoEmailCreateAPI, _emailCreateRequestData);
        }

        private void OnEmailCreateComplete()
        {
            // Without both the create data and the password captured from DoPrivacyPolicy, the
            // verify request cannot be built. The success is then dropped and the canvas stays as
            // it is.
            if (_emailCreateRequestData == null || _password == null)
            {
                return;
            }

            var requestData = new EmailVerifyRequestData
            {
                EmailAccount = _emailCreateRequestData.EmailAccount,
                Password = _password
            };

            // The order matters here. DoRegister shows CanvasRegister, whose ShowCanvas resets it
            // to step one, and the Register event that follows advances it to the verify step with
            // requestData.
            HideCanvas();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.CloseLogo);
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoRegister);
            EmailCreateResponseEvent.Trigger(EmailCreateResponseEventType.Register, null, requestData);
        }

        private void OnEmailCreateFailed(int e = 0)
        {
            // The resume is scheduled before the tip is raised. If the tip reaches this canvas's
            // TipEvent handler, that handler schedules a newer resume and this one is cancelled.
            ResumeWebViewLater();
            // 依後端錯誤碼顯示對應訊息（例如 802 信箱已存在）；其餘一律顯示系統錯誤。
            if (e == ErrEmailExists)
            {
                TipEvent.Trigger(TipEventType.Fade, TipEmailExists);
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, TipSystemError);
        }

        /// <summary>
        /// 送出登入/註冊時立即把隱私權 WebView 藏起，避免在錯誤彈窗上層覆蓋。
        /// </summary>
        private void HideWebViewWhileSending()
        {
            _webViewHideVersion++;
            InAppWebView.SetVisible(false);
        }

        /// <summary>
        /// 延後 TipFadeDurationMs 恢復 WebView，讓提示先完整顯示；
        /// 若此期間 WebView 已被重開或隱藏（version 改變）則取消。
        /// </summary>
        private void ResumeWebViewLater()
        {
            // The pre-increment makes scheduling itself cancel older pending resumes. For example,
            // a counter at 4 gives this resume 5; a send or show before the delay ends moves it to
            // 6, so this resume exits.
            _ = ResumeWebViewAsync(++_webViewHideVersion);
        }

        private async UniTaskVoid ResumeWebViewAsync(int version)
        {
            await UniTask.Delay(TipFadeDurationMs, ignoreTimeScale: true);
            // this == null uses Unity's overloaded equality, which is true once the component is
            // destroyed. A hidden canvas is also skipped.
            if (this == null || version != _webViewHideVersion || !IsShow)
            {
                return;
            }

            // 若期間已送出新的登入/註冊，WebView 應維持隱藏等下一輪結果。
            if (_isEmailLoginSending || _isRegisterSending)
            {
                return;
            }

            InAppWebView.SetVisible(true);
        }

        #endregion
    }
}
