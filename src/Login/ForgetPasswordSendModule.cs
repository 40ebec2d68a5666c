/*
 * Runs a form where the user enters an email and sends a forgotten-password request.
 * Initialization finds the widgets and attaches the listeners. RegisterEvent subscribes to the
 * response event and then calls Reset, which hides the panel, so the panel has to be shown by
 * other code afterwards. Results come in through OnEventTrigger. On success, ActionSend gets the
 * email wrapped in the same data type that ForgetPasswordFinishModule.Open takes. On failure, a
 * localized tip fades in, but only while the panel is showing.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Login
{
    /// <summary>
    /// Receives EmailForgotPasswordResponseEvent through EventMGR between RegisterEvent and
    /// UnregisterEvent.
    /// </summary>
    public class ForgetPasswordSendModule : CharacterModule, IEventListener<EmailForgotPasswordResponseEvent>
    {
        #region 傳入參數

        private const string NodeInputFieldEmail = "inputField_Email";
        private const string NodeImgEmailError = "img_EmailError";
        private const string NodeImgEmailOk = "img_EmailOk";
        private const string NodeBtnSend = "btn_Send";
        private const string NodeImgSend = "img_Send";
        private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        /// <summary>
        /// Used as the failure code when the response carries no data.
        /// </summary>
        private const int ErrorCodeNetwork = -1;
        private static readonly Color DisabledButtonColor = new(0.5f, 0.5f, 0.5f, 1f);

        #endregion

        #region Public

        /// <summary>
        /// Called with true and the entered email after a successful request; no call in this class
        /// passes false.
        /// </summary>
        public Action<bool, EmailForgotPasswordVerifyRequestData> ActionSend;
        #endregion

        #region Private
        
        private InputField _inputFieldEmail;
        private Image _imgEmailError;
        private Image _imgEmailOk;
        private Image _imgSend;
        private Button _btnSend;

        #endregion

        #region Event
        public void OnEventTrigger(EmailForgotPasswordResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailForgotPasswordResponseEventType.OnEmailForgotPasswordComplete:
                    OnEmailForgotPasswordComplete();
                    break;

                case EmailForgotPasswordResponseEventType.OnEmailForgotPasswordFailed:
                    // The ?. and ?? operators turn a missing response object into
                    // ErrorCodeNetwork.
                    OnEmailForgotPasswordFailed(events.EmailForgotPasswordResponseData?.e ?? ErrorCodeNetwork);
                    break;
            }
        }
        #endregion
        
        #region Public
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            InitializeUIClickEvent();
        }
        
        public override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<EmailForgotPasswordResponseEvent>(this);
            // Reset runs on every registration, so each subscription starts with an empty, hidden
            // panel and a disabled send button.
            Reset();
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EmailForgotPasswordResponseEvent>(this);
        }
        
        public void Reset()
        {
            _inputFieldEmail.text = "";
            _imgEmailError.gameObject.SetActive(false);
            _imgEmailOk.gameObject.SetActive(false);
            _btnSend.interactable = false;
            _imgSend.raycastTarget = false;
            _imgSend.color = DisabledButtonColor;
            gameObject.SetActive(false);
        }
        #endregion

        #region Private API

        private void InitializeUI()
        {
            _inputFieldEmail = Utility.Other.Utilities.Select(NodeCache, transform, NodeInputFieldEmail).GetComponent<InputField>();
            _imgEmailError = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgEmailError).GetComponent<Image>();
            _imgEmailOk = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgEmailOk).GetComponent<Image>();
            _btnSend = Utility.Other.Utilities.Select(NodeCache, transform, NodeBtnSend).GetComponent<Button>();
            _imgSend = Utility.Other.Utilities.Select(NodeCache, transform, NodeImgSend).GetComponent<Image>();
        }

        /// <summary>
        /// Must run after InitializeUI, because the listeners attach to the input field found
        /// there.
        /// </summary>
        private void InitializeUIClickEvent()
        {
            Utility.Other.Utilities.Select(NodeCache, transform, NodeBtnSend).AddComponent<ClickEventWithSound>().OnClickCall = OnClickSend;
            _inputFieldEmail.onValueChanged.AddListener(OnValueChangedEmail);
            _inputFieldEmail.onEndEdit.AddListener(OnEndEditEmail);
        }

        /// <summary>
        /// Typing hides both icons but leaves the send button as it was.
        /// </summary>
        private void OnValueChangedEmail(string value)
        {
            _imgEmailOk.gameObject.SetActive(false);
            _imgEmailError.gameObject.SetActive(false);
        }

        private void OnEndEditEmail(string email)
        {
            // A valid email shows the ok icon and enables the button. An invalid one only shows
            // the error icon.
            if (CheckEmailString(email))
            {
                _imgEmailOk.gameObject.SetActive(true);
                _btnSend.interactable = true;
                OpenBtnEmail();
            }
            else
            {
                _imgEmailError.gameObject.SetActive(true);
            }
        }

        private void OpenBtnEmail()
        {
            // The guard returns when the field is empty, which cannot happen right after a
            // successful pattern check.
            if (string.IsNullOrEmpty(_inputFieldEmail.text))
            {
                return;
            }
            _btnSend.interactable = true;
            _imgSend.raycastTarget = true;
            _imgSend.color = Color.white;
        }

        private void OnClickSend()
        {
            // An empty field shows a localized fade tip. A non-empty but invalid email returns
            // with no message, leaving only the icon shown when editing ended.
            if (string.IsNullOrEmpty(_inputFieldEmail.text))
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7006"));
            }
            else
            {
                if (!CheckEmailString(_inputFieldEmail.text))
                {
                    return;
                }
                EmailForgotPasswordRequestData data = new()
                {
                    EmailAccount = _inputFieldEmail.text
                };
                EmailForgotPasswordEvent.Trigger(EmailForgotPasswordEventType.DoEmailForgotPasswordAPI, data);
            }
        }

        private bool CheckEmailString(string str)
        {
            return Regex.IsMatch(str, EmailPattern);
        }

        private void OnEmailForgotPasswordComplete()
        {
            // The email is read from the field when the response arrives, not taken from the
            // request that was sent.
            EmailForgotPasswordVerifyRequestData data = new()
            {
                EmailAccount = _inputFieldEmail.text
            };
            ActionSend?.Invoke(true, data);
        }

        private void OnEmailForgotPasswordFailed(int e)
        {
            // The module stays subscribed while hidden, so this guard stops the tip from appearing
            // when the panel isn't showing.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7009"));
        }
        #endregion
    }
}
