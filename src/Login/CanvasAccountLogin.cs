/*
 * Drives the email login popup. It checks the typed email and password, shows an ok or error icon
 * for each field, enables the login button, and turns a click into either a privacy-policy prompt
 * or an email login request event. The popup opens and closes through CanvasLoginEvent messages.
 * On hide it raises EmailLoginResponseEvent DoLogin while _isShow is still true, and its own
 * handler for that event saves the current email and password to LocalConfig. The agree toggle and
 * the stored PrivacyPolicy flag must both be on before a request is sent.
 */
using Utility.Analytics;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Extensions;
using Utility.Localization;

namespace Login
{
    public class CanvasAccountLogin : BaseUIController, IEventListener<CanvasLoginEvent>, IEventListener<EmailLoginResponseEvent>
    {
        #region - NodePath -

        /// <summary>
        /// Child node names that Utilities.Select looks up under the canvas root in InitializeUI
        /// and InitializeUIClickEvent.
        /// </summary>
        private const string NodeInputFieldEmail = "inputField_Email";
        private const string NodeInputFieldPassword = "inputField_Password";
        private const string NodeBtnAccountLogin = "btn_AccountLogin";
        private const string NodeToggleAgree = "toggle_Agree";
        private const string NodeImgEmailError = "img_EmailError";
        private const string NodeImgPasswordError = "img_PasswordError";
        private const string NodeImgEmailOk = "img_EmailOk";
        private const string NodeImgPasswordOk = "img_PasswordOk";
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";
        private const string NodeBtnForgotAccount = "btn_ForgotAccount";
        private const string NodeBtnForgotPassword = "btn_ForgotPassword";
        private const string NodeBtnPrivacyPolicy = "btn_PrivacyPolicy";
        private const string NodeBtnServicPolicy = "btn_ServicPolicy";


        #endregion

        #region - Variable -
        
        #region - Data -

        /// <summary>
        /// OnEndEditPassword rejects anything shorter than this, on top of the character rules in
        /// CheckPasswordString.
        /// </summary>
        private const int MinPasswordLength = 6;
        private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        #endregion

        #region - UI -

        private Toggle _toggleAgree;
        private InputField _inputFieldEmail;
        private InputField _inputFieldPassword;
        private Button _btnAccountLogin;
        private Image _imgEmailError;
        private Image _imgPasswordError;
        private Image _imgEmailOk;
        private Image _imgPasswordOk;
        /// <summary>
        /// Stays false until InitializeData sets it, so OnPrivacyPolicy ignores toggle changes made
        /// while the canvas is being set up.
        /// </summary>
        private bool _isInitialize;
        /// <summary>
        /// Set when a DoPrivacyPolicy event arrives. While it is true, HideCanvas keeps the typed
        /// email and password instead of calling Reset. ShowCanvas clears it again.
        /// </summary>
        private bool _isDoPrivacyPolicy;
        private BackgroundCloseActor _backgroundCloseActor;

        /// <summary>
        /// StopBtnAccountLogin applies this tint to the login button's Image, and
        /// OpenBtnAccountLogin restores white.
        /// </summary>
        private static readonly Color DisabledButtonColor = new Color(0.5f, 0.5f, 0.5f, 1f);
#endregion
        /// <summary>
        /// This class's own visibility flag. It is set at the end of ShowCanvas and HideCanvas and
        /// read by the event handlers. OnPrivacyPolicy reads the base IsShow instead.
        /// </summary>
        private bool _isShow;

        // UI 번역 키 매핑 (경로-키 쌍)
        private static readonly (string path, string key)[] LocalizedTexts = new[]
        {
            ("btn_AccountLogin/Text (Legacy)", "7004"),
            ("img_TitleFrame/txt_Title", "7004"),
            ("txt_ForgotPassword", "423"),
            ("EmailAndPassword/Email/txt_EmailTitle", "8415"),
            ("EmailAndPassword/Password/txt_PasswordTitle", "8416"),
            ("btn_ForgotAccount/txt_ForgotAccount", "8417")
        };
        #endregion
        
        #region - Implementation of IEventListener -
        
        /// <summary>
        /// Saves the field contents to LocalConfig when a DoLogin response arrives while this
        /// canvas is shown. HideCanvas raises this same event before it clears _isShow, so the
        /// values stored are the ones typed before Reset empties the fields.
        /// </summary>
        public void OnEventTrigger(EmailLoginResponseEvent events)
        {
            if (events.Type != EmailLoginResponseEventType.DoLogin)
            {
                return;
            }

            if (!_isShow)
            {
                return;
            }
            
            Singleton<LocalConfig>.Inst.GetData().Email = _inputFieldEmail.text;
            Singleton<LocalConfig>.Inst.GetData().EmailPassword = _inputFieldPassword.text;
            Singleton<LocalConfig>.Inst.SaveConfig();
        }

        /// <summary>
        /// DoAccountLogin opens the popup filled from LocalConfig. DoForgetPassword and DoReset
        /// hide it. DoPrivacyPolicy only records that the privacy step is pending. Agree copies the
        /// reported agreement into the toggle. DefaultLogin hides the popup only when it is shown.
        /// </summary>
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                case CanvasLoginEventType.DoAccountLogin:
                    // Does nothing when the popup is already open, so the saved values don't
                    // overwrite what the user is editing.
                    if (_isShow)
                    {
                        return;
                    }
                    _inputFieldEmail.text = Singleton<LocalConfig>.Inst.GetData().Email;
                    _inputFieldPassword.text = Singleton<LocalConfig>.Inst.GetData().EmailPassword;
                    // Runs the end-of-edit checks on the restored values so the ok and error icons
                    // match them before the canvas appears.
                    OnEndEditEmail(_inputFieldEmail.text);
                    OnEndEditPassword(_inputFieldPassword.text);
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.DoForgetPassword:
                    HideCanvas();
                    break;
                case CanvasLoginEventType.DoPrivacyPolicy:
                    _isDoPrivacyPolicy = true;
                    break;
                case CanvasLoginEventType.Agree:
                    // Setting isOn notifies the toggle listeners, so OnPrivacyPolicy runs if the
                    // value changes.
                    _toggleAgree.isOn = events.Agree;
                    break;
                case CanvasLoginEventType.DoReset:
                    HideCanvas();
                    break;
                case CanvasLoginEventType.DefaultLogin:
                    if (_isShow)
                    {
                        HideCanvas();
                    }
                    break;
            }
        }
        #endregion

        #region - Override and Virtual Function -

        /// <summary>
        /// Localizes the texts and arms the background closer before broadcasting DoEmailLogin. It
        /// then enables the login button if both fields already hold text, clears the pending
        /// privacy flag and finally marks the canvas shown.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyLocalizedText();
            _backgroundCloseActor.OpenBackgroundClose();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoEmailLogin, LoginEventType.Agree, LoginEventType.Agree);
            OpenBtnAccountLogin();
            _isDoPrivacyPolicy = false;
            _isShow = true;
        }

        /// <summary>
        /// Raises DoLogin while _isShow is still true, which lets this class's response handler
        /// save the typed values. The agree toggle is then reset from the stored PrivacyPolicy
        /// value. The fields are cleared only when no privacy step is pending, and _isShow drops to
        /// false last.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.DoLogin);
            _toggleAgree.isOn = Singleton<LocalConfig>.Inst.GetData().PrivacyPolicy;
            if (!_isDoPrivacyPolicy)
            {
                Reset();
            }
            _isShow = false;
        }

        /// <summary>
        /// Caches the input fields, button, toggle and four icon images by node name, then sets up
        /// the full-screen background closer with OnClose as its callback. It ends with HideCanvas,
        /// which uses all of these references, so every lookup must come first.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Input
            _inputFieldEmail = Utilities.Select(RootTransformCache, transform, NodeInputFieldEmail)
                .GetComponent<InputField>();
            _inputFieldPassword = Utilities.Select(RootTransformCache, transform, NodeInputFieldPassword)
                .GetComponent<InputField>();

            // Button
            _btnAccountLogin = Utilities.Select(RootTransformCache, transform, NodeBtnAccountLogin)
                .GetComponent<Button>();

            // Toggle
            _toggleAgree = Utilities.Select(RootTransformCache, transform, NodeToggleAgree)
                .GetComponent<Toggle>();

            // Image
            _imgEmailError = Utilities.Select(RootTransformCache, transform, NodeImgEmailError)
                .GetComponent<Image>();
            _imgPasswordError = Utilities.Select(RootTransformCache, transform, NodeImgPasswordError)
                .GetComponent<Image>();
            _imgEmailOk = Utilities.Select(RootTransformCache, transform, NodeImgEmailOk)
                .GetComponent<Image>();
            _imgPasswordOk = Utilities.Select(RootTransformCache, transform, NodeImgPasswordOk)
                .GetComponent<Image>();
            
            // Flag
            _isInitialize = false;

            // GetOrAddComponent reuses an existing BackgroundCloseActor on the node and adds one
            // only when the node has none.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
            
            HideCanvas();
        }

        /// <summary>
        /// Attaches a ClickEventWithSound to each button node and wires the field and toggle
        /// listeners. A value change clears that field's icons, the end of an edit validates the
        /// field, and toggle changes go to OnPrivacyPolicy.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            
            Utilities.Select(RootTransformCache, transform, NodeBtnForgotAccount)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickForgotAccount;
            Utilities.Select(RootTransformCache, transform, NodeBtnForgotPassword)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickForgotPassword;
            Utilities.Select(RootTransformCache, transform, NodeBtnAccountLogin)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickAccountLogin;
            Utilities.Select(RootTransformCache, transform, NodeBtnPrivacyPolicy)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickPrivacyPolicy;
            Utilities.Select(RootTransformCache, transform, NodeBtnServicPolicy)
                .AddComponent<ClickEventWithSound>().OnClickCall = OnClickServicPolicy;
            
            _inputFieldEmail.onValueChanged.AddListener(OnValueChangedEmail);
            _inputFieldEmail.onEndEdit.AddListener(OnEndEditEmail);
            _inputFieldPassword.onValueChanged.AddListener(OnValueChangedPassword);
            _inputFieldPassword.onEndEdit.AddListener(OnEndEditPassword);
            _toggleAgree.onValueChanged.AddListener(OnPrivacyPolicy);
        }

        /// <summary>
        /// Subscribes to both event types this class implements. UnregisterEvent removes the same
        /// pair.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasLoginEvent>(this);
            EventMGR.Subscribe<EmailLoginResponseEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
            EventMGR.UnSubscribe<EmailLoginResponseEvent>(this);
        }

        /// <summary>
        /// Clears the fields and icons and disables the login button, marks initialization done,
        /// then hides the canvas. Hiding also syncs the agree toggle with the stored PrivacyPolicy
        /// value.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
              
            Reset();
            _isInitialize = true;
            HideCanvas();
        }

        #endregion

        #region - Localization - 

        /// <summary>
        /// Looks up each path from LocalizedTexts under the root and writes the string for its key
        /// into the Text found there. A missing node, a node without a Text, or an empty lookup
        /// result leaves the existing text as it is.
        /// </summary>
        private void ApplyLocalizedText()
        {
            foreach (var (path, key) in LocalizedTexts)
            {
                var textComponent = Utilities.Select(RootTransformCache, transform, path)?.GetComponent<Text>();
                var localizedText = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
                if (textComponent != null && !string.IsNullOrEmpty(localizedText))
                {
                    textComponent.text = localizedText;
                }
            }
        }

        #endregion
        #region - Function -

        /// <summary>
        /// Handles agree-toggle changes only after initialization and while the canvas is shown.
        /// Turning the toggle on when agreement is already stored does nothing. Turning it on
        /// without stored agreement snaps it back off and asks for the privacy-policy step. Turning
        /// it off revokes the stored agreement, saves it and broadcasts Agree.
        /// </summary>
        private void OnPrivacyPolicy(bool isOn)
        {
            if (!_isInitialize || !IsShow)
            {
                return;
            }
            
            if (isOn && Singleton<LocalConfig>.Inst.GetData().PrivacyPolicy)
            {
                return;
            }
            
            if (isOn)
            {
                // SetIsOnWithoutNotify reverts the toggle without running this handler again. The
                // toggle is set from outside later, through the Agree event or HideCanvas.
                _toggleAgree.SetIsOnWithoutNotify(false);
                CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.Agree,
                    LoginEventType.EmailLogin);
            }
            else
            {
                Singleton<LocalConfig>.Inst.GetData().PrivacyPolicy = false;
                Singleton<LocalConfig>.Inst.SaveConfig();
                CanvasLoginEvent.Trigger(CanvasLoginEventType.Agree, LoginEventType.Agree, LoginEventType.Agree);
            }
        }

        /// <summary>
        /// Background-close callback. After HideCanvas, _isShow is already false, so this class's
        /// own DefaultLogin case does not hide the canvas a second time.
        /// </summary>
        private void OnClose()
        {
            HideCanvas();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin);
        }
        
        private void OnClickForgotAccount()
        {
        }

        private void OnClickForgotPassword()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoForgetPassword);
        }

        /// <summary>
        /// Builds the request from the field text and device information, then checks agreement.
        /// The toggle and the stored PrivacyPolicy flag must both be true. Otherwise the request
        /// data travels with a DoPrivacyPolicy event instead of the login API event. Example: with
        /// the toggle on but the stored flag false, the privacy path is still taken.
        /// </summary>
        private void OnClickAccountLogin()
        {
            AnalyticsAccountTracker.LogLoginMethodSelect("email");
            var emailLoginRequestData = new EmailLoginRequestData();
            emailLoginRequestData.EmailAccount = _inputFieldEmail.text;
            emailLoginRequestData.Password = _inputFieldPassword.text;
            emailLoginRequestData.OsDevice = Singleton<StaticData>.Inst.OsDevice();
            emailLoginRequestData.OsVersion = Singleton<StaticData>.Inst.OsVersion();
            
            // 약관 확인
            if (!_toggleAgree.isOn || !Singleton<LocalConfig>.Inst.GetData().PrivacyPolicy)
            {
                CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.EmailLogin, 
                    LoginEventType.EmailLogin, false, emailLoginRequestData);
                return;
            }
            
            EmailLoginRequestEvent.Trigger(EmailLoginRequestEventType.DoEmailLoginAPI, emailLoginRequestData);
        }

        /// <summary>
        /// Opens the terms URL in a web view, titled with the string for key "483".
        /// OnClickServicPolicy opens the same URL with the title for key "487".
        /// </summary>
        private void OnClickPrivacyPolicy()
        {
            MobileInterface.Inst.WebView(Singleton<CacheData>.Inst.URL_TERMS_PRIVACY, "0", "0", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("483"));
        }

        private void OnClickServicPolicy()
        {
            MobileInterface.Inst.WebView(Singleton<CacheData>.Inst.URL_TERMS_PRIVACY, "0", "0", MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("487"));
                    
        }
        
        /// <summary>
        /// Disables the button and greys its Image. Reset and the failing field checks call this.
        /// </summary>
        private void StopBtnAccountLogin()
        {
            _btnAccountLogin.interactable = false;
            _btnAccountLogin.GetComponent<Image>().color = DisabledButtonColor;
        }
        
        /// <summary>
        /// Checks only that both fields are non-empty and never disables the button itself. The
        /// end-of-edit handlers apply the content rules and call this only after their own check
        /// passes.
        /// </summary>
        private void OpenBtnAccountLogin()
        {
            if(string.IsNullOrEmpty(_inputFieldEmail.text) || 
               string.IsNullOrEmpty(_inputFieldPassword.text))
            {
                return;
            }
            
            _btnAccountLogin.interactable = true;
            _btnAccountLogin.GetComponent<Image>().color = Color.white;
        }
        
        /// <summary>
        /// Hides both icons while the user types, so an old verdict stays hidden until
        /// OnEndEditEmail checks the new value.
        /// </summary>
        private void OnValueChangedEmail(string value)
        {
            _imgEmailOk.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// A valid address shows the ok icon and tries to enable the button. An invalid one,
        /// including an empty string, disables the button and shows the error icon.
        /// </summary>
        private void OnEndEditEmail(string email)
        {
            if (CheckEmailString(email))
            {
                _imgEmailOk.gameObject.SetActive(true);
                OpenBtnAccountLogin();
            }
            else
            {
                StopBtnAccountLogin();
                _imgEmailError.gameObject.SetActive(true);
            }
        }

        private void OnValueChangedPassword(string value)
        {
            _imgPasswordOk.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Requires both the character rules and at least MinPasswordLength characters. Example:
        /// "abc12" passes the character check but has only 5 characters, so the error icon shows
        /// and the button is disabled.
        /// </summary>
        private void OnEndEditPassword(string password)
        {
            if (CheckPasswordString(password) &&
                password.Length >= MinPasswordLength)
            {
                _imgPasswordOk.gameObject.SetActive(true);
                OpenBtnAccountLogin();
            }
            else
            {
                StopBtnAccountLogin();
                _imgPasswordError.gameObject.SetActive(true);
            }
        }

        // 영문 대소문자, 숫자 최소 1개 이상 포함해 주세요
        private bool CheckPasswordString(string str)
        {
            var hasNumber = new Regex(@"[0-9]+");
            var hasUpper = new Regex(@"[A-Z]+");
            var hasLower = new Regex(@"[a-z]+");

            // 숫자 포함 체크, 대문자 또는 소문자 포함 체크
            var hasValidCharacters = hasNumber.IsMatch(str) && (hasUpper.IsMatch(str) || hasLower.IsMatch(str));

            // 특수 문자 허용: * / - + _, 허용 이외 문자 포함 체크
            var noDisallowedSpecialCharacters = new Regex("[a-zA-Z0-9]").Replace(str, "");
            // After letters and digits are stripped, whatever is left must consist only of + * / _
            // -. Example: "ab-1" leaves "-" and passes, "ab!1" leaves "!" and fails, and "abc123"
            // leaves an empty string, which is accepted without the pattern check.
            var allowedSpecialCharacters = new Regex(@"^[+*/_-]+$");
            var hasNoDisallowedCharacters = noDisallowedSpecialCharacters == string.Empty || allowedSpecialCharacters.IsMatch(noDisallowedSpecialCharacters);

            // 조건 충족 시 true 반환
            return hasValidCharacters && hasNoDisallowedCharacters;
        }
        
        private bool CheckEmailString(string str)
        {
            // Regex.IsMatch throws ArgumentNullException on null input.
            return Regex.IsMatch(str, EmailPattern);
        }

        /// <summary>
        /// Empties both fields, hides all four icons and disables the login button. Callers then
        /// need a new end-of-edit check before the button can turn on again.
        /// </summary>
        private void Reset()
        {
            _inputFieldPassword.text = "";
            _inputFieldEmail.text = "";
            _imgEmailError.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _imgEmailOk.gameObject.SetActive(false);
            _imgPasswordOk.gameObject.SetActive(false);
            StopBtnAccountLogin();
        }
        #endregion
    }
}
