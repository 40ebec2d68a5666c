/*
 * Runs the email verification step: Open shows the target address, keeps the request data and
 * starts a resend cooldown; typing spreads the code over one Text per digit box, and Submit sends
 * it in an EmailVerifyRequestEvent. Send triggers another create request for the same address,
 * disabling the button until a failed response or the end of the countdown from the
 * CharacterCountDown module re-enables it. Verify results either reach ActionVerify or show a
 * localized tip. Open must have run with valid data before Submit or Send, since both use the
 * stored request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;

namespace Login
{
    public class VerifyModule : CharacterModule, IEventListener<EmailVerifyResponseEvent>, IEventListener<EmailCreateResponseEvent>
    {
        /// <summary>
        /// Called with true and the stored request, now holding the typed code, only when
        /// verification completes while the panel is visible.
        /// </summary>
        public Action<bool, EmailVerifyRequestData> ActionVerify;
        
        #region Node

        private const string NodeInputFieldCode = "inputField_Code";
        private const string NodeTxtTitleEmail = "txt_TitleEmail";
        private const string NodeBtnSubmit = "btn_Submit";
        private const string NodeBtnSend = "btn_Send";
        private const string NodeImgSend = "img_Send";
        private const string NodeTxtSend = "txt_Send";

        #endregion
        
        #region Data
        /// <summary>
        /// Resend cooldown length in seconds.
        /// </summary>
        private const int CountdownFrom = 300;
        /// <summary>
        /// Used only when editing ends; typing enables Submit by the number of digit boxes instead.
        /// </summary>
        private const int VerifyCodeLength = 6;
        private const int ErrorCodeProcessing = 98;
        private const int ErrorCodeVerifyFailed = 801;
        private const int ErrorCodeVerifyMismatch = 802;
        
        [SerializeField] private Sprite spriteSendON;
        [SerializeField] private Sprite spriteSendOFF;
        #endregion

        private InputField _inputFieldCode;
        private Text _txtTitleEmail;
        private Button _btnSubmit;
        private Button _btnSend;
        private Image _imgSend;
        private Text _txtSend;
        /// <summary>
        /// One Text per digit box, in the order of the code input's children.
        /// </summary>
        private List<Text> _textVerifys = new List<Text>();
        
        private EmailVerifyRequestData _emailVerifyRequestData;
        /// <summary>
        /// Last whole second shown, so the send label is rewritten only when the number changes.
        /// </summary>
        private float _beforeTime = 0f;
        /// <summary>
        /// Looked up on every access rather than cached.
        /// </summary>
        private static string ResendButtonText => LocalizationMGR.Inst.GetLocalizedString("432");
        
        public void OnEventTrigger(EmailVerifyResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailVerifyResponseEventType.OnEmailVerifyComplete:
                    // The waiting indicator is ended before the visibility check, so it is cleared
                    // even when a hidden panel ignores the result.
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    if (!gameObject.activeSelf)
                    {
                        return;
                    }
                    OnEmailVerifyComplete();
                    break;
                case EmailVerifyResponseEventType.OnEmailVerifyFailed:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                    // A response without data counts as code 0 and gets the default tip.
                    OnEmailVerifyFailed(events.EmailVerifyResponseData?.e ?? 0);
                    break;
            }
        }
        
        public void OnEventTrigger(EmailCreateResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailCreateResponseEventType.OnEmailCreateComplete:
                    if (!gameObject.activeSelf)
                    {
                        return;
                    }
                    // Passing the current time makes the elapsed time 0, so the cooldown restarts
                    // at the full 300 seconds.
                    CheckCDTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    break;
                case EmailCreateResponseEventType.OnEmailCreateFailed:
                    if (gameObject.activeSelf)
                    {
                        // Re-enables Send that OnClickSend disabled, so the user can retry at
                        // once.
                        OpenBtnSend();
                    }
                    break;
            }
        }
        
        public void Reset()
        {
            // Leaves Send enabled and Submit disabled, empties the code and every digit box, then
            // hides the panel.
            OpenBtnSend();
            StopBtnSubmit();
            _inputFieldCode.text = "";
            foreach (var verify in _textVerifys)
            {
                verify.text = "";
            }

            gameObject.SetActive(false);
        }

        public void Open(EmailVerifyRequestData emailVerifyRequestData)
        {
            // With no data or no email address the panel stays hidden and nothing is stored.
            if (emailVerifyRequestData == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(emailVerifyRequestData.EmailAccount))
            {
                return;
            }
            
            gameObject.SetActive(true);
            _txtTitleEmail.text = LocalizationMGR.Inst.GetLocalizedStringFormat("436", emailVerifyRequestData.EmailAccount);
            _emailVerifyRequestData = emailVerifyRequestData;
            // Each Open restarts the full cooldown, so Send stays disabled for 300 seconds after
            // the panel appears.
            CheckCDTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        public override void Initialization()
        { 
            base.Initialization();
            InitializeUI();
            InitializeUIClickEvent();
            
            Reset();
        }

        public override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<EmailVerifyResponseEvent>(this);
            EventMGR.Subscribe<EmailCreateResponseEvent>(this);
            
            // The countdown comes from the CharacterCountDown module on the same Character; these
            // listeners are removed again in UnregisterEvent.
            Character.FindModule<CharacterCountDown>().CountdownRefreshEvent.AddListener(CountdownRefreshEvent);
            Character.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(CountdownCompleteEvent);
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EmailVerifyResponseEvent>(this);
            EventMGR.UnSubscribe<EmailCreateResponseEvent>(this);
            
            Character.FindModule<CharacterCountDown>().CountdownRefreshEvent.RemoveListener(CountdownRefreshEvent);
            Character.FindModule<CharacterCountDown>().CountdownCompleteEvent.RemoveListener(CountdownCompleteEvent);
        }

        private void InitializeUI()
        {
            _inputFieldCode = Utilities.Select(transform, NodeInputFieldCode).GetComponent<InputField>();
            _txtTitleEmail = Utilities.Select(transform, NodeTxtTitleEmail).GetComponent<Text>();
            _btnSubmit = Utilities.Select(transform, NodeBtnSubmit).GetComponent<Button>();
            _btnSend = Utilities.Select(transform, NodeBtnSend).GetComponent<Button>();
            _imgSend = Utilities.Select(transform, NodeImgSend).GetComponent<Image>();
            _txtSend = Utilities.Select(transform, NodeTxtSend).GetComponent<Text>();

            _textVerifys = new List<Text>();
            // Only direct children of the code input that have an Image count as digit boxes, and
            // each such box's first child must carry the Text; child order sets digit order.
            for (int i = 0; i < _inputFieldCode.transform.childCount; i++)
            {
                var img = _inputFieldCode.transform.GetChild(i).GetComponent<Image>();
                if (img != null)
                {
                    var txt = img.transform.GetChild(0).GetComponent<Text>();
                    _textVerifys.Add(txt);
                }
            }
        }

        private void InitializeUIClickEvent()
        {
            Utilities.Select(transform, NodeBtnSubmit).AddComponent<ClickEventWithSound>().OnClickCall = OnClickSubmit;
            Utilities.Select(transform, NodeBtnSend).AddComponent<ClickEventWithSound>().OnClickCall = OnClickSend;
            _inputFieldCode.onValueChanged.AddListener(OnValueChangedCode);
            _inputFieldCode.onEndEdit.AddListener(OnEndEditCode);
        }
        
        private void OnValueChangedCode(string code)
        {
            // With six boxes, typing "12" fills boxes 0 and 1 and clears 2 to 5. Submit is enabled
            // only when the length equals the box count, so a shorter or longer code keeps it
            // disabled.
            for (int i = 0; i < _textVerifys.Count; i++)
            {
                if (i < code.Length)
                {
                    _textVerifys[i].text = code[i].ToString();
                }
                else
                {
                    _textVerifys[i].text = "";
                }
            }
            _btnSubmit.interactable = code.Length == _textVerifys.Count;
        }

        private void OnEndEditCode(string code)
        {
            // This only enables Submit; it never disables it.
            if (code.Length == VerifyCodeLength)
            {
                _btnSubmit.interactable = true;
            }
        }

        private void OnClickSubmit()
        {
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            // The code is written into the stored request object, which ActionVerify later
            // receives.
            _emailVerifyRequestData.VerifyCode = _inputFieldCode.text;
            EmailVerifyRequestEvent.Trigger(EmailVerifyRequestEventType.DoEmailVerifyAPI, _emailVerifyRequestData);
        }

        private void OnClickSend()
        {
            // Disabled before the request is sent; a create failure or the end of the restarted
            // countdown enables it again.
            StopBtnSend();
            var emailCreateRequestData = new EmailCreateRequestData();
            emailCreateRequestData.EmailAccount = _emailVerifyRequestData.EmailAccount;
            EmailCreateRequestEvent.Trigger(EmailCreateRequestEventType.DoEmailCreateAPI, emailCreateRequestData);
        }
            
        private void CheckCDTime(long cd = 0)
        {
            // cd is the Unix time in seconds at which the cooldown started; zero or less leaves
            // everything unchanged.
            if (cd <= 0)
            {
                return;
            }
            // Remaining seconds are 300 minus the time since cd: a start 10 seconds ago gives 290.
            // When 300 or more seconds have passed, the running countdown is only stopped and the
            // Send button keeps its current state.
            var countdown = CountdownFrom - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cd);
            Character.FindModule<CharacterCountDown>().StopCountdown();
            if (countdown > 0)
            {
                StopBtnSend();
                Character.FindModule<CharacterCountDown>().CountdownFrom = countdown;
                Character.FindModule<CharacterCountDown>().ResetCountdown();
                Character.FindModule<CharacterCountDown>().StartCountdown();
            }
        }
        
        private void CountdownCompleteEvent()
        {
            OpenBtnSend();
        }

        private void CountdownRefreshEvent(float time)
        {
            // Fractional seconds are dropped: 289.7 shows as 289, with the S suffix drawn smaller
            // through a rich-text size tag.
            int element = Mathf.FloorToInt(time);
            if (element != _beforeTime)
            {
                _beforeTime = element;
                _txtSend.text =
                    $"{ResendButtonText}({element}<size=20>S</size>)";
            }
        }
        
        private void OpenBtnSend()
        {
            _txtSend.text = ResendButtonText;
            _btnSend.interactable = true;
            // The image catches clicks only while the button is enabled.
            _imgSend.raycastTarget = true;
            _imgSend.sprite = spriteSendON;
        }
        
        private void StopBtnSend()
        {
            _btnSend.interactable = false;
            _imgSend.raycastTarget = false;
            _imgSend.sprite = spriteSendOFF;
        }

        private void StopBtnSubmit()
        {
            _btnSubmit.interactable = false;
        }

        private void OnEmailVerifyComplete()
        {
            ActionVerify?.Invoke(true, _emailVerifyRequestData);
        }

        private void OnEmailVerifyFailed(int e)
        {
            switch (e)
            {
                // 98, 801 and 802 each map to a tip; any other code, including 0, gets the same
                // tip as 801.
                case ErrorCodeProcessing:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7005"));
                    break;
                case ErrorCodeVerifyFailed:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("407"));
                    break;
                case ErrorCodeVerifyMismatch:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("7008"));
                    break;
                default:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("407"));
                    break;
            }
        }
    }
}
