/*
 * Runs the verification step of a password reset. Open receives the request data carrying the
 * email, shows it in the title and starts a 300-second resend cooldown. The code is typed into one
 * hidden input and mirrored into separate digit boxes. Submit enables only when the code has 6
 * characters and the new password passes the rule check. Submit raises a verify request event; on
 * success ActionVerify gets true plus the request data, and on failure the error code becomes a
 * localized tip. Send asks for a new code, and its success restarts the cooldown through the
 * Character's CharacterCountDown module.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cysharp.Threading.Tasks.Triggers;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class ForgotPasswordVerifyModule : CharacterModule, IEventListener<EmailForgotPasswordVerifyResponseEvent>,IEventListener<EmailForgotPasswordResponseEvent>
    {
        private const string NodeInputFieldCode = "inputField_Code";
        private const string NodeTxtTitleEmail = "txt_TitleEmail";
        
        private const string NodeBtnSubmit = "btn_Submit";
        
        private const string NodeBtnSend = "btn_Send";
        private const string NodeImgSend = "img_Send";
        private const string NodeTxtSend = "txt_Send";

        private const string NodeInputFieldPassword = "inputField_Password";
        private const string NodeTxtPasswordError = "txt_PasswordError";
        private const string NodeImgPasswordError = "img_PasswordError";
        private const string NodeImgPasswordOk = "img_PasswordOk";
        
        private const string NodeImgSubmit = "img_Submit";

        private const string EmailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        
        //驗證code數量
        private const int VerifyCodeLength = 6;
        //驗證password最少長度
        private const int MinPasswordLength = 6;
        
        private const string LocKeyResend = "432";
        private const string LocKeySentTo = "436";
        private const string LocKeyErrorProcessing = "7005";
        private const string LocKeyErrorCodeNotFound = "7007";
        private const string LocKeyErrorCodeMismatch = "7008";
        private const string LocKeyErrorUnknown = "7009";
        
        /// <summary>
        /// A property, so every read fetches the current localized string.
        /// </summary>
        private static string ResendButtonText => LocalizationMGR.Inst.GetLocalizedString(LocKeyResend);
        
        /// <summary>
        /// Cooldown length in seconds, counted from the timestamp passed to CheckCDTime.
        /// </summary>
        private const int CountdownFrom = 300;
        
        // Error Code 常數
        private const int ErrorCodeProcessing = 98;       // 處理中
        private const int ErrorCodeVerifyNotFound = 801;  // 驗證碼不存在
        private const int ErrorCodeVerifyMismatch = 802;  // 驗證碼不符
        private const int ErrorCodeNetwork = -1;          // 網路遠端錯誤

        /// <summary>
        /// Only called on a successful verify, always with true.
        /// </summary>
        public Action<bool, EmailForgotPasswordVerifyRequestData> ActionVerify;
        
        [SerializeField] private Sprite spriteSendON;
        [SerializeField] private Sprite spriteSendOFF;

        private InputField _inputFieldCode;
        private Text _txtTitleEmail;
        private Button _btnSubmit;
        private Button _btnSend;
        private Text _txtSend;
        private InputField _inputFieldPassword;
        private Text _txtPasswordError;
        private Image _imgSubmit;
        private Image _imgPasswordError;
        private Image _imgPasswordOk;
        private Image _imgSend;
        
        private EmailForgotPasswordVerifyRequestData _emailVerifyRequestData;

        /// <summary>
        /// One Text per digit box, in the input's child order; InitializeUI fills it.
        /// </summary>
        private List<Text> _textVerifys = new();
        /// <summary>
        /// Last whole second written to the Send label; it stops the label being rewritten on every
        /// refresh tick.
        /// </summary>
        private float _beforeTime;
        private static readonly Color DisabledButtonColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        #region Event

        public void OnEventTrigger(EmailForgotPasswordVerifyResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailForgotPasswordVerifyResponseEventType.OnEmailForgotPasswordVerifyComplete:
                    OnEmailVerifyComplete();
                    break;
                case EmailForgotPasswordVerifyResponseEventType.OnEmailForgotPasswordVerifyFailed:
                    // Missing response data becomes -1, which the default branch in
                    // OnEmailVerifyFailed treats as unknown.
                    OnEmailVerifyFailed(events.EmailForgotPasswordVerifyResponseData?.e ?? -1);
                    break;
            }
        }

        public void OnEventTrigger(EmailForgotPasswordResponseEvent events)
        {
            switch (events.Type)
            {
                case EmailForgotPasswordResponseEventType.OnEmailForgotPasswordComplete:
                {
                    // Response events reach this module even while it is hidden, so only the open
                    // page restarts its cooldown or shows a tip.
                    if(gameObject.activeSelf)
                        CheckCDTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                }
                    break;
                case EmailForgotPasswordResponseEventType.OnEmailForgotPasswordFailed:
                {
                    if (gameObject.activeSelf)
                        TipEvent.Trigger(TipEventType.Fade,
                            LocalizationMGR.Inst.GetLocalizedString(LocKeyErrorUnknown));
                }
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Puts the page back to its initial state: Send enabled, Submit disabled, digit boxes,
        /// both inputs and password markers cleared, and the object deactivated.
        /// </summary>
        public void Reset()
        {
            OpenBtnSend();
            StopBtnSubmit();
            for (var i = 0; i < _textVerifys.Count; i++)
            {
                _textVerifys[i].text = "";
            }
            _inputFieldCode.text = "";
            _inputFieldPassword.text = "";
            _txtPasswordError.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _imgPasswordOk.gameObject.SetActive(false);
            
            gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Null data or an empty email returns early and leaves the page unchanged. The stored data
        /// object is what Submit and Send read later.
        /// </summary>
        public void Open(EmailForgotPasswordVerifyRequestData data)
        {
            if(data == null)
                return;
            
            if (string.IsNullOrEmpty(data.EmailAccount))
                return;
            
            gameObject.SetActive(true);
            _txtTitleEmail.text = LocalizationMGR.Inst.GetLocalizedStringFormat(LocKeySentTo,data.EmailAccount);

            _emailVerifyRequestData = data;
            // Passing the current time makes the elapsed time 0, so the countdown starts at the
            // full 300 s.
            CheckCDTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        
        #region Override

        public override void Initialization()
        {
            base.Initialization();
            // Element lookups must come first, because the click wiring and Reset both use the
            // cached fields.
            InitializeUI();
            InitializeUIClickEvent();
            
            Reset();
        }

        public override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<EmailForgotPasswordVerifyResponseEvent>(this);
            EventMGR.Subscribe<EmailForgotPasswordResponseEvent>(this);
            
            // Needs a CharacterCountDown module on the same Character. Refresh ticks update the
            // Send label, and completion re-enables Send.
            Character.FindModule<CharacterCountDown>().CountdownRefreshEvent.AddListener(CountdownRefreshEvent);
            Character.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(CountdownCompleteEvent);
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<EmailForgotPasswordVerifyResponseEvent>(this);
            EventMGR.UnSubscribe<EmailForgotPasswordResponseEvent>(this);
            
            Character.FindModule<CharacterCountDown>().CountdownRefreshEvent.RemoveListener(CountdownRefreshEvent);
            Character.FindModule<CharacterCountDown>().CountdownCompleteEvent.RemoveListener(CountdownCompleteEvent);
        }

        #endregion

        #region Initialization

        private void InitializeUI()
        {
            _inputFieldCode = Utilities.Select(RootTransformCache, transform, NodeInputFieldCode).GetComponent<InputField>();
            _txtTitleEmail = Utilities.Select(RootTransformCache, transform, NodeTxtTitleEmail).GetComponent<Text>();
            _btnSubmit = Utilities.Select(RootTransformCache, transform, NodeBtnSubmit).GetComponent<Button>();
            _btnSend = Utilities.Select(RootTransformCache, transform, NodeBtnSend).GetComponent<Button>();
            _imgSend = Utilities.Select(RootTransformCache, transform, NodeImgSend).GetComponent<Image>();
            _txtSend = Utilities.Select(RootTransformCache, transform, NodeTxtSend).GetComponent<Text>();
            _inputFieldPassword = Utilities.Select(RootTransformCache, transform, NodeInputFieldPassword).GetComponent<InputField>();
            _txtPasswordError = Utilities.Select(RootTransformCache, transform, NodeTxtPasswordError).GetComponent<Text>();
            _imgPasswordError = Utilities.Select(RootTransformCache, transform, NodeImgPasswordError).GetComponent<Image>();
            _imgPasswordOk = Utilities.Select(RootTransformCache, transform, NodeImgPasswordOk).GetComponent<Image>();
            _imgSubmit = Utilities.Select(RootTransformCache, transform, NodeImgSubmit).GetComponent<Image>();

            _textVerifys = new List<Text>();
            // Only children with an Image count as digit boxes, and each one supplies the Text on
            // its first child.
            for (int i = 0; i < _inputFieldCode.transform.childCount; i++)
            {
                var image = _inputFieldCode.transform.GetChild(i).GetComponent<Image>();
                if (image != null)
                {
                    var child0Text = image.transform.GetChild(0).GetComponent<Text>();
                    _textVerifys.Add(child0Text);
                }
            }
        }
        
        private void InitializeUIClickEvent()
        {
            Utilities.Select(RootTransformCache, transform, NodeBtnSubmit).AddComponent<ClickEventWithSound>().OnClickCall = OnClickSubmit;
            Utilities.Select(RootTransformCache, transform, NodeBtnSend).AddComponent<ClickEventWithSound>().OnClickCall = OnClickSend;
    
            _inputFieldCode.onValueChanged.AddListener(OnValueChangedCode);   // 持續輸入
            _inputFieldCode.onEndEdit.AddListener(OnEndEditCode);             // 輸入結束
            
            _inputFieldPassword.onValueChanged.AddListener(OnValueChangedPassword);   // 持續輸入
            _inputFieldPassword.onEndEdit.AddListener(OnEndEditPassword);             // 輸入結束
        }
        
        private void OnValueChangedCode(string code)
        {
            for (int i = 0; i < _textVerifys.Count; i++)
            {
                // Example: code "12" with six boxes shows "1", "2" and then four empty boxes.
                // Characters beyond the box count are not shown.
                _textVerifys[i].text = i < code.Length ? code[i].ToString() : "";
            }
            
            RefreshSubmit();
        }
        
        private void OnEndEditCode(string code)
        {
            RefreshSubmit();
        }

        private void RefreshSubmit()
        {
            // Both conditions are checked again on every code change. A valid password with a
            // 5-character code keeps Submit disabled.
            if (_inputFieldCode.text.Length == VerifyCodeLength && IsPasswordValid(_inputFieldPassword.text))
            {
                OpenBtnSubmit();
            }
            else
            {
                StopBtnSubmit();
            }
        }

        #endregion

        /// <summary>
        /// 檢查密碼字串是否符合規則：
        /// 1. 必須包含數字
        /// 2. 必須包含英文字母（大寫或小寫）
        /// 3. 可以包含特殊字元 _ - + * /
        /// 4. 不可以包含其他未列出的字元
        /// </summary>
        /// <param name="str">要檢查的密碼字串</param>
        /// <returns>符合規則返回 true，否則返回 false</returns>
        private bool CheckPasswordString(string str)
        {
            Regex reNumber = new Regex("[0-9]+");  // 數字正則表達式
            Regex reUpper = new Regex("[A-Z]+");   // 大寫英文正則表達式
            Regex reLower = new Regex("[a-z]+");   // 小寫英文正則表達式
          
            // Needs at least one digit and at least one letter of either case. Example: "abc123"
            // passes this part, and "123456" fails it.
            bool bNumber = reNumber.IsMatch(str) && (reUpper.IsMatch(str) || reLower.IsMatch(str));
            
            string newString = Regex.Replace(str, "[a-zA-Z0-9]", "");  // 移除所有英數字
            
            Regex reChar = new Regex(@"^[\+*/_-]+$");  // 允許的特殊字元正則表達式
            // After removing letters and digits, the rest must be empty or made only of + * / _ -.
            // Example: "abc12_" leaves "_" and passes, while "abc12!" leaves "!" and fails.
            bool bChar = newString == string.Empty || reChar.IsMatch(newString);  // 檢查非英數字部分是否只包含允許的特殊字元
            
            return  bNumber && bChar;
        }
        
        private void OnClickSubmit()
        {
            // Writes into the object stored by Open, so the request carries that email along with
            // the new password and code.
            _emailVerifyRequestData.NewPassword = _inputFieldPassword.text;
            _emailVerifyRequestData.VerifyCode = _inputFieldCode.text;
            EmailForgotPasswordVerifyRequestEvent.Trigger(EmailForgotPasswordVerifyRequestEventType.DoEmailForgotPasswordVerifyAPI, _emailVerifyRequestData);
        }
        
        private void OnClickSend()
        {
            // A new request with only the email asks the server to send another code; the cooldown
            // restarts only when the Complete response arrives.
            EmailForgotPasswordRequestData requestData = new EmailForgotPasswordRequestData();
            requestData.EmailAccount = _emailVerifyRequestData.EmailAccount;
            EmailForgotPasswordEvent.Trigger(EmailForgotPasswordEventType.DoEmailForgotPasswordAPI, requestData);
        }

        /// <summary>
        /// A non-positive timestamp is ignored. Example: cd set 100 s ago gives 300 - 100 = 200 s
        /// remaining. If the result is 0 or less, the countdown stops and Send keeps its current
        /// state.
        /// </summary>
        private void CheckCDTime(long cd = 0)
        {
            if(cd <= 0)
                return;

            var time = CountdownFrom - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cd);
            // Any running countdown is stopped before the new length is set, so two countdowns
            // never overlap.
            Character.FindModule<CharacterCountDown>().StopCountdown();
            if (time > 0)
            {
                StopBtnSend();
                Character.FindModule<CharacterCountDown>().CountdownFrom = time;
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
            // Example: 299.6 floors to 299, and the label changes only when this whole-second
            // value changes.
            var curSec = Mathf.FloorToInt(time);
            if (curSec != _beforeTime)
            {
                _beforeTime = curSec;
                // The rich-text size tag draws the S suffix smaller after the seconds.
                _txtSend.text = $"{ResendButtonText}({curSec}<size=20>S</size>)";
            }
        }

        #region UI

        private void OpenBtnSend()
        {
            // Restores the plain label, dropping the seconds suffix left by the countdown.
            _txtSend.text = ResendButtonText;
            _btnSend.interactable = true;
            _imgSend.raycastTarget = true;
            if(spriteSendON != null)
                _imgSend.sprite = spriteSendON;
        }
        
        private void StopBtnSend()
        {
            _btnSend.interactable = false;
            _imgSend.raycastTarget = false;
            if(spriteSendOFF != null)
                _imgSend.sprite = spriteSendOFF;
        }
        
        private void StopBtnSubmit()
        {
            _btnSubmit.interactable = false;
            _imgSubmit.raycastTarget = false;
            // Greying the image and turning off raycasts makes the disabled state visible and
            // blocks clicks.
            _imgSubmit.color = DisabledButtonColor;
        }
        
        private void OnEmailVerifyComplete()
        {
            ActionVerify?.Invoke(true,_emailVerifyRequestData);
        }

        private void OnEmailVerifyFailed(int e)
        {
            // Ignored while the page is hidden in the hierarchy.
            if (!gameObject.activeInHierarchy)
                return;
            // Codes 98, 801 and 802 each get their own tip. Any other code, including -1 for
            // missing data, gets the generic tip.
            switch (e)
            {
                case ErrorCodeProcessing:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyErrorProcessing));
                    break;
                case ErrorCodeVerifyNotFound:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyErrorCodeNotFound));
                    break;
                case ErrorCodeVerifyMismatch:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyErrorCodeMismatch));
                    break;
                default:
                    TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyErrorUnknown));
                    break;
            }
        }
        
        /// <summary>
        /// Any keystroke hides all markers and disables Submit. OnEndEditPassword validates the
        /// password again once editing ends.
        /// </summary>
        private void OnValueChangedPassword(string password)
        {
            StopBtnSubmit();
            _imgPasswordOk.gameObject.SetActive(false);
            _imgPasswordError.gameObject.SetActive(false);
            _txtPasswordError.gameObject.SetActive(false);
        }
        
        private void OnEndEditPassword(string password)
        {
            if (IsPasswordValid(password))
            {
                _imgPasswordOk.gameObject.SetActive(true);
                RefreshSubmit();
            }
            else
            {
                StopBtnSubmit();
                _imgPasswordError.gameObject.SetActive(true);
                _txtPasswordError.gameObject.SetActive(true);
            }
        }

        private void OpenBtnSubmit()
        {
            // An extra guard: Submit never enables while either input is empty, whatever the
            // caller checked.
            if(string.IsNullOrEmpty(_inputFieldCode.text) || string.IsNullOrEmpty(_inputFieldPassword.text))
                return;

            _btnSubmit.interactable = true;
            _imgSubmit.raycastTarget = true;
            _imgSubmit.color = Color.white;
        }

        private bool IsPasswordValid(string password)
        {
            // Example: "ab12" passes the character rules but has fewer than 6 characters, so it is
            // rejected.
            return CheckPasswordString(password) && password.Length >= MinPasswordLength;
        }

        #endregion
    }
}
