/*
 * Runs the two-step email binding panel: a register layout collects email, password and an
 * agreement toggle, and a verify layout collects a six-character code. SettingEvent, BackEvent and
 * LobbyEvent open the panel, switch its layout and close it. The button handlers validate input,
 * start a waiting indicator and call ClientSend, and the EmailVerity and BindEmailFinish events
 * end that wait. A CharacterCountDown module on _character drives the resend button through
 * refresh and complete listeners, keeping it disabled for up to 300 seconds. Closing plays the
 * CharacterScale scale-out, waits 300 ms, clears the inputs and then hides.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 绑定邮箱
    /// </summary>
    public class CanvasBindAccount : BaseUIController, IEventListener<SettingEvent>, IEventBase,
        IEventListener<BackEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Milliseconds OnQuitCanvas waits after starting the scale-out before it clears inputs and
        /// hides, so the scale-out runs while the canvas is still shown.
        /// </summary>
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;
        /// <summary>
        /// Length of the resend cooldown in seconds; CheckCDTime subtracts the seconds elapsed
        /// since the given timestamp from it.
        /// </summary>
        private const int COUNTDOWN_FROM_SECONDS = 300;

        /// <summary>
        /// Sprite for the resend image, applied by OpenBtnSend. If it is left unassigned, the image
        /// keeps its current sprite.
        /// </summary>
        [FormerlySerializedAs("spriteSendON")] [SerializeField] private Sprite _spriteSendOn;

        /// <summary>
        /// Sprite applied by StopBtnSend; if it is unassigned, the image keeps its current sprite.
        /// </summary>
        [FormerlySerializedAs("spriteSendOFF")] [SerializeField]
        private Sprite _spriteSendOff;

        /// <summary>
        /// Holds the CharacterScale modules animated on open and close and the CharacterCountDown
        /// module used for the resend cooldown. It is initialized in InitializeUI.
        /// </summary>
        [FormerlySerializedAs("_character")] [SerializeField] private Character _character;

        private InputField _inputFieldEmail;
        private InputField _inputFieldPassword;

        private GameObject _layoutRegister;
        private GameObject _layoutVerify;

        private Toggle _toggleAgree;

        private Text _txtTitleEmail;

        private InputField _inputFieldCode;

        /// <summary>
        /// Six display boxes, one per code character, filled by OnValueChangedCode and cleared on
        /// close.
        /// </summary>
        private Text _txtCode0;
        private Text _txtCode1;
        private Text _txtCode2;
        private Text _txtCode3;
        private Text _txtCode4;
        private Text _txtCode5;
        private Text _txtSend;
        private Image _imgReSend;
        private Button _btnReSend;

        /// <summary>
        /// Last whole second written to the send label, so CountdownRefreshEvent rewrites the text
        /// only when the floored value changes.
        /// </summary>
        private float _beforeTime;

        /// <summary>
        /// Localized strings read in ShowCanvas: this one is placed before the email in the verify
        /// title, and the resend one labels the send button.
        /// </summary>
        private string _verificationCode;
        private string _resendVerificationCode;

        private BackgroundCloseActor _backgroundCloseActor;

        #region 事件俩听

        /// <summary>
        /// A CloseCanvas lobby event hides at once, with no scale-out and no clearing of the
        /// inputs.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.CloseCanvas)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// The back event goes through OnClose, so it gets the same scale-out and reset as a
        /// background tap.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseBindAccount)
            {
                OnClose();
            }
        }

        public void OnEventTrigger(SettingEvent events)
        {
            switch (events.Type)
            {
                // Shows the register step and hides the verify step before the canvas is displayed
                // and the background close is armed.
                case SettingEventType.OpenBindAccount:
                    _layoutRegister.SetActive(true);
                    _layoutVerify.SetActive(false);
                    CacheData.Inst.SetNowPosition(NowPosition.BindAccount);
                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                    foreach (var characterModule in _character.FindModules<CharacterScale>())
                    {
                        characterModule.DoScale();
                    }

                    break;

                // Moves to the verify step: ends the waiting state and titles the step with the
                // localized prefix plus the typed email. CheckCDTime is passed the current time,
                // so the count is 300 - 0 = 300 seconds, and the resend button is disabled again
                // right after OpenBtnSend enabled it.
                case SettingEventType.EmailVerity:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    _txtTitleEmail.text = _verificationCode + _inputFieldEmail.text;
                    _layoutRegister.SetActive(false);
                    _layoutVerify.SetActive(true);
                    OpenBtnSend();
                    CheckCDTime(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    break;

                // Ends waiting, closes through the animated path and shows a localized fade tip.
                case SettingEventType.BindEmailFinish:
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    OnClose();
                    TipEvent.Trigger(TipEventType.Fade,
                        LocalizationMGR.Inst.GetLocalizedString("356"));
                    break;
            }
        }

        /// <summary>
        /// Scales every CharacterScale module out and waits CHAR_SCALE_OUT_DELAY_MS. It then runs
        /// cb and only then hides, so cb runs while the canvas is still shown.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas(Action cb)
        {
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.DoScaleOut();
            }

            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            cb();
            HideCanvas();
        }

        #endregion

        #region 继承function

        /// <summary>
        /// Reads both localized strings before base.ShowCanvas, so the verify title and send label
        /// use the language active when the canvas is shown.
        /// </summary>
        public override void ShowCanvas()
        {
            _verificationCode = LocalizationMGR.Inst.GetLocalizedString("436");
            _resendVerificationCode = LocalizationMGR.Inst.GetLocalizedString("432");
            base.ShowCanvas();
        }

        /// <summary>
        /// Besides hiding, this hides the verify layout, stops any running cooldown and resets the
        /// scale modules.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            _layoutVerify.SetActive(false);
            _character.FindModule<CharacterCountDown>().StopCountdown();
            foreach (var characterModule in _character.FindModules<CharacterScale>())
            {
                characterModule.ResetModule();
            }
        }

        #endregion

        #region UI

        /// <summary>
        /// Looks up the children by name through RootTransformCache. It hooks the code field to
        /// OnValueChangedCode and routes background close taps to OnClose.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _layoutRegister = RootTransformCache.Select(transform, "layout_Register");
            _layoutVerify = RootTransformCache.Select(transform, "layout_Verify");
            _inputFieldEmail = RootTransformCache.Select(transform, "inputField_Email").GetComponent<InputField>();
            _inputFieldPassword =
                RootTransformCache.Select(transform, "inputField_Password").GetComponent<InputField>();
            _txtTitleEmail = RootTransformCache.Select(transform, "txt_TitleEmail").GetComponent<Text>();
            _inputFieldCode = RootTransformCache.Select(transform, "inputField_Code").GetComponent<InputField>();
            _inputFieldCode.onValueChanged.AddListener(OnValueChangedCode);
            _toggleAgree = RootTransformCache.Select(transform, "toggle_Agree").GetComponent<Toggle>();
            _txtCode0 = RootTransformCache.Select(transform, "txt_Code (0)").GetComponent<Text>();
            _txtCode1 = RootTransformCache.Select(transform, "txt_Code (1)").GetComponent<Text>();
            _txtCode2 = RootTransformCache.Select(transform, "txt_Code (2)").GetComponent<Text>();
            _txtCode3 = RootTransformCache.Select(transform, "txt_Code (3)").GetComponent<Text>();
            _txtCode4 = RootTransformCache.Select(transform, "txt_Code (4)").GetComponent<Text>();
            _txtCode5 = RootTransformCache.Select(transform, "txt_Code (5)").GetComponent<Text>();
            _imgReSend = RootTransformCache.Select(transform, "img_Send").GetComponent<Image>();
            _txtSend = RootTransformCache.Select(transform, "txt_Send").GetComponent<Text>();
            _btnReSend = RootTransformCache.Select(transform, "btn_Send").GetComponent<Button>();
            _character.Initialization();
            _backgroundCloseActor =
                RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>
        /// Both the register button and btn_Send call OnRegisterEmail, so a resend repeats the full
        /// validation and sends a new bind request with the current email.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache
                .Select(transform, "btn_RegisterEmail")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnRegisterEmail;
            RootTransformCache
                .Select(transform, "btn_Send")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnRegisterEmail;
            RootTransformCache
                .Select(transform, "btn_Submit")
                .GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSubmitEmail;
        }

        /// <summary>
        /// The countdown listeners are added here and removed in UnregisterEvent with the same
        /// method groups, keeping the pair balanced.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SettingEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            _character.FindModule<CharacterCountDown>().CountdownRefreshEvent.AddListener(CountdownRefreshEvent);
            _character.FindModule<CharacterCountDown>().CountdownCompleteEvent.AddListener(CountdownCompleteEvent);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SettingEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            _character.FindModule<CharacterCountDown>().CountdownRefreshEvent.RemoveListener(CountdownRefreshEvent);
            _character.FindModule<CharacterCountDown>().CountdownCompleteEvent.RemoveListener(CountdownCompleteEvent);
        }

        /// <summary>
        /// Hides during data setup so the canvas starts hidden.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        #endregion

        /// <summary>
        /// 验证码显示部分
        /// </summary>
        /// <param name="code"></param>
        private void OnValueChangedCode(string code)
        {
            // Spreads the code over the six boxes. For "12", box 0 shows 1, box 1 shows 2 and
            // boxes 2 to 5 are empty; characters past the sixth are not shown.
            var arrayText = new[] { _txtCode0, _txtCode1, _txtCode2, _txtCode3, _txtCode4, _txtCode5 };
            for (int i = 0; i < arrayText.Length; i++)
            {
                arrayText[i].text = i < code.Length ? $"{code[i]}" : string.Empty;
            }
        }

        /// <summary>
        /// 退出
        /// </summary>
        private void OnClose()
        {
            // Sets the navigation position before the scale-out starts. The inputs, code boxes and
            // toggle are cleared in the callback, after the delay, just before the canvas hides.
            CacheData.Inst.SetNowPosition(NowPosition.AccountManage);
            OnQuitCanvas(() =>
            {
                _inputFieldEmail.text = "";
                _inputFieldPassword.text = "";
                _inputFieldCode.text = "";
                _txtCode0.text = "";
                _txtCode1.text = "";
                _txtCode2.text = "";
                _txtCode3.text = "";
                _txtCode4.text = "";
                _txtCode5.text = "";
                _toggleAgree.isOn = false;
            }).Forget();
        }

        /// <summary>
        /// 绑定信箱
        /// </summary>
        private void OnRegisterEmail()
        {
            // Checks run in order and stop at the first failure with its own localized tip: empty
            // email, malformed email, empty password, password rule, agreement not ticked.
            if (_inputFieldEmail.text == "")
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("334"));
                return;
            }

            if (!CheckEmailString(_inputFieldEmail.text))
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("417"));
                return;
            }

            if (_inputFieldPassword.text == "")
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("333"));
                return;
            }

            if (!CheckPasswordString(_inputFieldPassword.text))
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("420"));
                return;
            }

            if (!_toggleAgree.isOn)
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("369"));
                return;
            }

            // Only the email is sent at this step; the password goes with the code in
            // OnSubmitEmail.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.BindingEmail(_inputFieldEmail.text);
        }

        /// <summary>
        /// 验证码提交
        /// </summary>
        private void OnSubmitEmail()
        {
            // Requires a non-empty email and a code of exactly six characters; "12345" or
            // "1234567" shows the tip and sends nothing.
            if (_inputFieldEmail.text == "" || _inputFieldCode.text == "" || _inputFieldCode.text.Length != 6)
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString("407"));
                return;
            }

            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            ClientSend.Inst.BindingEmailVerify(_inputFieldEmail.text, _inputFieldPassword.text, _inputFieldCode.text);
        }

        /// <summary>
        /// Passes when the text has at least one ASCII digit and at least one ASCII letter, and
        /// every other character is one of + * / _ -. For example, "abc123" and "Ab1_+" pass.
        /// "abc123!" fails because "!" remains after letters and digits are removed, "123456" fails
        /// for lacking a letter, and an empty string fails for lacking a digit.
        /// </summary>
        private bool CheckPasswordString(string str)

        {
            System.Text.RegularExpressions.Regex containsNumber =
                new System.Text.RegularExpressions.Regex("[0-9]+");
            System.Text.RegularExpressions.Regex containsUpper =
                new System.Text.RegularExpressions.Regex("[A-Z]+");
            System.Text.RegularExpressions.Regex containsLower =
                new System.Text.RegularExpressions.Regex("[a-z]+");
            bool contains = containsNumber.IsMatch(str) &&
                            (containsUpper.IsMatch(str) || containsLower.IsMatch(str));
            // Applied to what is left after deleting letters and digits; an empty remainder means
            // no symbols were used and is accepted.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[+*/_-]+$");
            string symbols = System.Text.RegularExpressions.Regex.Replace(str, "[a-zA-Z0-9]", "");
            bool isExist = symbols == string.Empty || regex.IsMatch(symbols);
            return contains && isExist;
        }

        /// <summary>
        /// 验证email是否符合要求
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private bool CheckEmailString(string str)
        {
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(str, pattern);
        }

        #region 倒數秒數

        /// <summary>
        /// 倒數秒數
        /// </summary>
        /// <param name="cd"></param>
        private void CheckCDTime(long cd = 0)
        {
            // The label first shows the full 300 seconds; a call with cd of 0 or less stops here
            // and leaves the countdown and button untouched.
            _txtSend.text =
                $"{_resendVerificationCode}({COUNTDOWN_FROM_SECONDS}<size=20>S</size>)";

            if (cd <= 0)
            {
                return;
            }

            // Seconds left of the cooldown begun at cd: if cd was 40 seconds ago, count is 300 -
            // 40 = 260. The countdown is stopped and the button disabled first, and a new
            // countdown starts only when count is positive.
            var count = COUNTDOWN_FROM_SECONDS - (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cd);
            _character.FindModule<CharacterCountDown>().StopCountdown();
            StopBtnSend();
            if (count > 0)
            {
                _character.FindModule<CharacterCountDown>().CountdownFrom = count;
                _character.FindModule<CharacterCountDown>().ResetCountdown();
                _character.FindModule<CharacterCountDown>().StartCountdown();
            }
        }

        /// <summary>
        /// When the countdown ends, the resend button is enabled again and its label drops the
        /// seconds.
        /// </summary>
        private void CountdownCompleteEvent()
        {
            OpenBtnSend();
        }

        private void OpenBtnSend()
        {
            _txtSend.text = _resendVerificationCode;
            _btnReSend.interactable = true;
            _imgReSend.raycastTarget = true;
            if (_spriteSendOn != null)
            {
                _imgReSend.sprite = _spriteSendOn;
            }
        }

        private void StopBtnSend()
        {
            _btnReSend.interactable = false;
            _imgReSend.raycastTarget = false;
            if (_spriteSendOff != null)
            {
                _imgReSend.sprite = _spriteSendOff;
            }
        }

        /// <summary>
        /// time is floored, so 259.7 shows 259, and the label is rewritten only when that whole
        /// number differs from _beforeTime.
        /// </summary>
        private void CountdownRefreshEvent(float time)
        {
            var floorTime = Mathf.FloorToInt(time);
            if (floorTime != _beforeTime)
            {
                _beforeTime = floorTime;
                _txtSend.text =
                    $"{_resendVerificationCode}({floorTime}<size=20>S</size>)";
            }
        }

        #endregion
    }
}
