/*
 * Drives the email registration form: it marks the email and password fields valid or invalid when
 * editing ends and, on Register, checks them in order before requesting account creation. Consent
 * needs both the saved PrivacyPolicy flag in LocalConfig and the agree toggle; without it the
 * click is routed to the privacy-policy screen through CanvasLoginEvent. EmailCreateResponseEvent
 * then ends the waiting indicator and either passes the entered credentials to ActionRegister or
 * shows a localized tip. Initialization must run before RegisterEvent, since RegisterEvent calls
 * Reset, which uses the UI references found during initialization.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;

namespace Login
{
    /// <summary>
    /// Listens to CanvasLoginEvent only to mirror Agree broadcasts onto the toggle, and to
    /// EmailCreateResponseEvent to finish or report account creation.
    /// </summary>
    public class RegisterModule : CharacterModule, IEventListener<CanvasLoginEvent>, IEventListener<EmailCreateResponseEvent>
    {
        /// <summary>
        /// Called with true and the entered email and password after a create request succeeds;
        /// this class never passes false.
        /// </summary>
        public Action<bool, EmailVerifyRequestData> ActionRegister;
        
        #region Node

        private const string NodeInputFieldPassword = "inputField_Password";
        private const string NodeInputFieldEmail = "inputField_Email";
        private const string NodeToggleAgree = "toggle_Agree";
        private const string NodeTxtEmailError = "txt_EmailError";
        private const string NodeTxtPasswordError = "txt_PasswordError";
        private const string NodeImgEmailError = "img_EmailError";
        private const string NodeImgPasswordError = "img_PasswordError";
        private const string NodeImgEmailOk = "img_EmailOk";
        private const string NodeImgPasswordOk = "img_PasswordOk";
        private const string NodeBtnRegister = "btn_Register";
        private const string NodeBtnPrivacyPolicy = "btn_PrivacyPolicy";
        private const string NodeBtnServicPolicy = "btn_ServicPolicy";

        #endregion

        #region Data
        private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        private const int MinPasswordLength = 6;
        /// <summary>
        /// Error codes from the create response, each mapped to its own tip in OnEmailCreateFailed;
        /// unknown codes get the same tip as 802.
        /// </summary>
        private const int ErrorCodeVerifyFailed = 801;
        private const int ErrorCodeCreateFailed = 802;
        private const int ErrorCodeVerifySendFailed = 803;
        #endregion

        private InputField _inputFieldEmail;
        private InputField _inputFieldPassword;
        private Toggle _toggleAgree;
        private Text _txtEmailError;
        private Text _txtPasswordError;
        private Image _imgEmailError;
        private Image _imgPasswordError;
        private Image _imgEmailOk;
        private Image _imgPasswordOk;
        /// <summary>
        /// Kept false while Initialization attaches listeners, so OnPrivacyPolicy ignores toggle
        /// changes until setup is done.
        /// </summary>
        private bool _isInitialize;
        
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            if (events.Type == CanvasLoginEventType.Agree)
            {
                // Set without notify, so a broadcast does not re-enter OnPrivacyPolicy, which
                // itself triggers Agree events and would loop back here.
                _toggleAgree.SetIsOnWithoutNotify(events.Agree);
            }
        }

        public void OnEventTrigger(EmailCreateResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailCreateResponseEventType.OnEmailCreateComplete:
                    OnEmailCreateComplete();
                    break;
                case EmailCreateResponseEventType.OnEmailCreateFailed:
                    // A response without data counts as code 0 and gets the default tip.
                    OnEmailCreateFailed(events.EmailCreateResponseData?.e ?? 0);
                    break;
            }
        }
        
        public override void Initialization()
        {
            base.Initialization();

            _isInitialize = false;

            InitializeUI();
            InitializeUIClickEvent();

            _isInitialize = true;
        }

        public override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<EmailCreateResponseEvent>(this);
            EventMGR.Subscribe<CanvasLoginEvent>(this);

            // Reset clears both fields and hides the form, so after registering the form stays
            // hidden until Open is called.
            Reset();
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<EmailCreateResponseEvent>(this);
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
        }

        public void Reset()
        {
            _inputFieldPassword.text = "";
            _inputFieldEmail.text = "";
            _txtEmailError.gameObject.SetActive(false);
            _txtPasswordError.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _imgEmailOk.gameObject.SetActive(false);
            _imgPasswordOk.gameObject.SetActive(false);
            _toggleAgree.SetIsOnWithoutNotify(LocalConfig.Inst.GetData().PrivacyPolicy);
            gameObject.SetActive(false);
        }

        public void Open()
        {
            gameObject.SetActive(true);
            // Re-synced on every open because the saved consent may have changed while the form
            // was hidden.
            _toggleAgree.SetIsOnWithoutNotify(LocalConfig.Inst.GetData().PrivacyPolicy);
        }

        private void InitializeUI()
        {
            _inputFieldPassword = Utilities.Select(transform, NodeInputFieldPassword).GetComponent<InputField>();
            _inputFieldEmail = Utilities.Select(transform, NodeInputFieldEmail).GetComponent<InputField>();
            _toggleAgree = Utilities.Select(transform, NodeToggleAgree).GetComponent<Toggle>();
            _txtEmailError = Utilities.Select(transform, NodeTxtEmailError).GetComponent<Text>();
            _txtPasswordError = Utilities.Select(transform, NodeTxtPasswordError).GetComponent<Text>();
            _imgEmailError = Utilities.Select(transform, NodeImgEmailError).GetComponent<Image>();
            _imgPasswordError = Utilities.Select(transform, NodeImgPasswordError).GetComponent<Image>();
            _imgEmailOk = Utilities.Select(transform, NodeImgEmailOk).GetComponent<Image>();
            _imgPasswordOk = Utilities.Select(transform, NodeImgPasswordOk).GetComponent<Image>();
        }

        private void InitializeUIClickEvent()
        {
            Utilities.Select(transform, NodeBtnRegister).AddComponent<ClickEventWithSound>().OnClickCall = OnClickRegister;
            Utilities.Select(transform, NodeBtnPrivacyPolicy).AddComponent<ClickEventWithSound>().OnClickCall = OnClickPrivacyPolicy;
            Utilities.Select(transform, NodeBtnServicPolicy).AddComponent<ClickEventWithSound>().OnClickCall = OnClickServicPolicy;
            // Typing only clears markers; validation runs when editing ends, so no marker shows
            // while the user is still typing.
            _inputFieldEmail.onValueChanged.AddListener(OnValueChangedEmail);
            _inputFieldEmail.onEndEdit.AddListener(OnEndEditEmail);
            _inputFieldPassword.onValueChanged.AddListener(OnValueChangedPassword);
            _inputFieldPassword.onEndEdit.AddListener(OnEndEditPassword);
            _toggleAgree.onValueChanged.AddListener(OnPrivacyPolicy);
        }

        /// <summary>
        /// Handles only user clicks while the form is visible. On with saved consent does nothing;
        /// on without consent unticks the box and opens the privacy-policy screen with Register as
        /// the back target; off with saved consent clears and saves it and broadcasts Agree false;
        /// off without consent matches no branch and does nothing.
        /// </summary>
        private void OnPrivacyPolicy(bool isOn)
        {
            if (!_isInitialize || !gameObject.activeSelf)
            {
                return;
            }

            if (isOn && LocalConfig.Inst.GetData().PrivacyPolicy)
            {
                return;
            }

            if (isOn && !LocalConfig.Inst.GetData().PrivacyPolicy)
            {
                // Unticked again at once; the box only becomes checked through an Agree broadcast
                // handled in OnEventTrigger.
                _toggleAgree.SetIsOnWithoutNotify(false);
				CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.Agree, LoginEventType.Register);
            }
            else  if (!isOn && LocalConfig.Inst.GetData().PrivacyPolicy)
            {
                LocalConfig.Inst.GetData().PrivacyPolicy = isOn;
                LocalConfig.Inst.SaveConfig();
                CanvasLoginEvent.Trigger(CanvasLoginEventType.Agree, LoginEventType.Agree, LoginEventType.Agree, isOn);
            }
        }
        
        private void OnValueChangedEmail(string email)
        {
            // The email error text is left as is here, so a message from an earlier failed edit
            // stays until editing next ends.
            _imgEmailOk.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
        }

        private void OnEndEditEmail(string email)
        {
            if (CheckEmailString(email))
            {
                _txtEmailError.gameObject.SetActive(false);
                _imgEmailOk.gameObject.SetActive(true);
                return;
            }

            _txtEmailError.gameObject.SetActive(true);
            _imgEmailError.gameObject.SetActive(true);
        }
        
        private void OnValueChangedPassword(string password)
        {
            _imgPasswordOk.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _txtPasswordError.gameObject.SetActive(false);
        }

        private void OnEndEditPassword(string password)
        {
            // Both rules must hold: "abc12" passes the character check but is too short, "abcdef"
            // is long enough but has no digit.
            if (CheckPasswordString(password) && password.Length >= MinPasswordLength)
            {
                _imgPasswordOk.gameObject.SetActive(true);
                return;
            }

            _imgPasswordError.gameObject.SetActive(true);
            _txtPasswordError.gameObject.SetActive(true);
        }
        
        private void OnClickRegister()
        {
            // Checks run in a fixed order and the first failure stops the click: empty email,
            // empty password, email format, password rules, then consent.
            if (string.IsNullOrEmpty(_inputFieldEmail.text))
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7006"));
                return;
            }
            if (string.IsNullOrEmpty(_inputFieldPassword.text))
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7010"));
                return;
            }
            if (!CheckEmailString(_inputFieldEmail.text))
            {
                // Reuses the end-edit handlers to show the same error markers the user would see
                // after leaving the field.
                OnEndEditEmail(_inputFieldEmail.text);
                return;
            }
            var password = _inputFieldPassword.text;
            if (!CheckPasswordString(password) || password.Length < MinPasswordLength)
            {
                OnEndEditPassword(password);
                return;
            }

            var emailCreateRequestData = new EmailCreateRequestData();
            // Only EmailAccount is set here; the password travels alongside only in the consent
            // path below, and on success it is read back from the field.
            emailCreateRequestData.EmailAccount = _inputFieldEmail.text;
            
            // Both the toggle and the saved flag must be on. Otherwise the request data and
            // password go out in a DoPrivacyPolicy event with Register as both event and back
            // type, and no create request is sent.
            if (!_toggleAgree.isOn || !LocalConfig.Inst.GetData().PrivacyPolicy)
            {
                CanvasLoginEvent.Trigger(CanvasLoginEventType.DoPrivacyPolicy, LoginEventType.Register, LoginEventType.Register, false, null, emailCreateRequestData, _inputFieldPassword.text);
                return;
            }
            // The waiting indicator started here is ended by both the complete and the failed
            // handler.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            EmailCreateRequestEvent.Trigger(EmailCreateRequestEventType.DoEmailCreateAPI, emailCreateRequestData);
        }

        private void OnClickPrivacyPolicy()
        {
            // Both policy buttons open the same URL and differ only in the localized title passed
            // to the web view.
            MobileInterface.Inst.WebView(CacheData.Inst.URL_TERMS_PRIVACY, "0", "0", LocalizationMGR.Inst.GetLocalizedString("483"));
        }
        
        private void OnClickServicPolicy()
        {
            MobileInterface.Inst.WebView(CacheData.Inst.URL_TERMS_PRIVACY, "0", "0", LocalizationMGR.Inst.GetLocalizedString("487"));
        }

        private void OnEmailCreateComplete()
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            var emailVerifyRequestData = new EmailVerifyRequestData();
            // Email and password are read from the fields when the response arrives, not at click
            // time; no visibility check is made, so this runs for any create-complete response
            // received while subscribed.
            emailVerifyRequestData.EmailAccount = _inputFieldEmail.text;
            emailVerifyRequestData.Password = _inputFieldPassword.text;
            ActionRegister?.Invoke(true, emailVerifyRequestData);
        }

        private void OnEmailCreateFailed(int e = 0)
        {
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            switch (e)
            {
                case ErrorCodeVerifyFailed:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("407"));
                    break;
                case ErrorCodeCreateFailed:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7011"));
                    break;
                case ErrorCodeVerifySendFailed:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7012"));
                    break;
                default:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7011"));
                    break;
            }
        }
        
        private bool CheckPasswordString(string str)
        {
            // Needs at least one digit and one ASCII letter; any other characters must come from +
            // * / _ -. "abc123" and "abc-12" pass, "123456" fails for lack of a letter, and "abc
            // 12" fails on the space. Length is not checked here.
            Regex hasNumber = new Regex(@"[0-9]+");
            Regex hasUpper = new Regex(@"[A-Z]+");
            Regex hasLower = new Regex(@"[a-z]+");

            var numLetterCheck = hasNumber.IsMatch(str) && (hasUpper.IsMatch(str) || hasLower.IsMatch(str));

            var allowedSpecialCharacters = Regex.Replace(str, @"[a-zA-Z0-9]", "");
            Regex onlyAllowedSpecialChar = new Regex(@"^[+*/_-]+$");
            // An all-alphanumeric password leaves an empty remainder, which counts as allowed.
            bool specialCheck = (allowedSpecialCharacters == String.Empty || onlyAllowedSpecialChar.IsMatch(allowedSpecialCharacters));
			return numLetterCheck && specialCheck;
        }
        
        private bool CheckEmailString(string str)
        {
            return Regex.IsMatch(str, EmailPattern);
        }
    }
}
