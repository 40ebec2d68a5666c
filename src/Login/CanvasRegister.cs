/*
 * Runs the email registration wizard in three steps: account entry, verification and finish. Each
 * step is a layout driven as a module of a Character component added in InitializeUI. Module
 * callbacks wired in InitializeData move the wizard forward: OnRegister opens verification and
 * OnVerify opens the finish step. Step toggles, connector images and number colors (white for
 * reached, gray for pending) track progress. The verify step is also reached through the Register
 * response that CanvasPrivacyPolicy raises after an account is created. FinishModule keeps the
 * verified account and sends an email login when its enter button is pressed.
 */
using System.Collections.Generic;
using UnityEngine;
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
    /// ui register
    /// </summary>
    public class CanvasRegister : BaseUIController , IEventListener<CanvasLoginEvent>, IEventListener<EmailCreateResponseEvent>,
        IEventListener<LobbyEvent>
    {
        #region Constants

        private const string NodeLayoutRegister = "layout_Register";
        private const string NodeLayoutVerify = "layout_Verify";
        private const string NodeLayoutFinish = "layout_Finish";
        private const string NodeToggleRegister = "toggle_Register";
        private const string NodeToggleVerify = "toggle_Verify";
        private const string NodeToggleFinish = "toggle_Finish";
        private const string NodeImgStep01 = "img_Step01";
        private const string NodeImgStep02 = "img_Step02";
        private const string NodeImgRegisterNumber = "img_Register_number";
        private const string NodeImgVerifyNumber = "img_Verify_number";
        private const string NodeImgFinishNumber = "img_Finish_number";
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";

        /// <summary>
        /// Child path and localization key pairs, reapplied on every show. A missing node or an
        /// empty localized string leaves the label as it was.
        /// </summary>
        private static readonly (string path, string key)[] LocalizedTexts =
        {
            ("btn_Register/img_Register/txt_Register", "422"),
            ("toggle_Register/txt_Register", "422"),
            ("img_TitleFrame/txt_Title", "8414"),
            ("layout_Register/EmailAndPassword/Email/txt_EmailTitle", "8415"),
            ("layout_Register/EmailAndPassword/Password/txt_PasswordTitle", "8416"),
            ("layout_Verify/Code/txt_TipVerify", "437"),
            ("layout_Verify/txt_StepVerify", "431"),
            ("layout_Finish/txt_StepFinish", "426")
        };

        #endregion

        #region Private Fields

        /// <summary>
        /// Added at runtime. Each FindModule lookup relies on the three layouts having been
        /// registered in InitializeUI before Initialization ran.
        /// </summary>
        private Character _character;
        private Toggle _toggleRegister;
        private Toggle _toggleVerify;
        private Toggle _toggleFinish;
        private Image _imgStep01;
        private Image _imgStep02;
        private Image _imgRegisterNumber;
        private Image _imgVerifyNumber;
        private Image _imgFinishNumber;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Set when the user leaves for the privacy step while this canvas is shown. The next
        /// HideCanvas then keeps the register module's input, and ShowCanvas clears the flag.
        /// </summary>
        private bool _isDoPrivacyPolicy;

        #endregion

        #region Public Event Methods

        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                case CanvasLoginEventType.DoRegister:
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.DefaultLogin:
                    if (IsShow)
                    {
                        HideCanvas();
                    }

                    break;
                case CanvasLoginEventType.DoPrivacyPolicy:
                    if (IsShow)
                    {
                        // The flag is set only when the canvas is shown, so a DoPrivacyPolicy
                        // while hidden still resets the register module in the HideCanvas that
                        // follows.
                        _isDoPrivacyPolicy = true;
                    }

                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(EmailCreateResponseEvent events)
        {
            // Only the Register type is handled, and it is always treated as a success carrying
            // the verify data built by CanvasPrivacyPolicy.
            if (events.Type == EmailCreateResponseEventType.Register)
            {
                OnRegister(true, events.EmailVerifyRequestData);
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.DoLogin:
                case LobbyEventType.DoLogOut:
                    // Logging in or out from the lobby closes the wizard and resets its modules.
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region BaseUIController Implementation

        public override void ShowCanvas()
        {
            // Every show starts at step one, so a wizard reopened mid-flow returns to account
            // entry.
            base.ShowCanvas();
            ApplyLocalizedText();
            _toggleRegister.isOn = true;
            _toggleVerify.isOn = false;
            _toggleFinish.isOn = false;
            _imgStep01.enabled = false;
            _imgStep02.enabled = false;
            _imgRegisterNumber.color = Color.white;
            _imgVerifyNumber.color = Color.gray;
            _imgFinishNumber.color = Color.gray;
            _backgroundCloseActor.OpenBackgroundClose();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoEmailLogin);
            // The register module is opened before the flag is cleared.
            _character.FindModule<RegisterModule>().Open();
            _isDoPrivacyPolicy = false;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            // Raised on every hide, including the first one from InitializeData.
            EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.DoLogin);

            if (!_isDoPrivacyPolicy)
            {
                // Skipped after a detour to the privacy step, so the email and password entered
                // earlier survive until the user returns.
                _character.FindModule<RegisterModule>().Reset();
            }

            // Verification is always reset and the finish step always hidden, so nothing from an
            // unfinished flow carries into the next one.
            _character.FindModule<VerifyModule>().Reset();
            _character.FindModule<FinishModule>().gameObject.SetActive(false);
        }

        #endregion

        #region Initialization Methods

        protected override void InitializeUI()
        {
            base.InitializeUI();
            
            _character = gameObject.AddComponent<Character>();
            var layoutRegister = RootTransformCache.Select(transform, NodeLayoutRegister);
            var layoutVerify = RootTransformCache.Select(transform, NodeLayoutVerify);
            var layoutFinish = RootTransformCache.Select(transform, NodeLayoutFinish);
            // The modules must be listed before Initialization is called, or FindModule will not
            // find them.
            _character.AdditionalModuleList = new List<GameObject>
            {
                layoutRegister,
                layoutVerify,
                layoutFinish
            };
            _character.Initialization();
            _toggleRegister = RootTransformCache.Select(transform, NodeToggleRegister).GetComponent<Toggle>();
            _toggleVerify = RootTransformCache.Select(transform, NodeToggleVerify).GetComponent<Toggle>();
            _toggleFinish = RootTransformCache.Select(transform, NodeToggleFinish).GetComponent<Toggle>();
            _imgStep01 = RootTransformCache.Select(transform, NodeImgStep01).GetComponent<Image>();
            _imgStep02 = RootTransformCache.Select(transform, NodeImgStep02).GetComponent<Image>();
            _imgRegisterNumber = RootTransformCache.Select(transform, NodeImgRegisterNumber).GetComponent<Image>();
            _imgVerifyNumber = RootTransformCache.Select(transform, NodeImgVerifyNumber).GetComponent<Image>();
            _imgFinishNumber = RootTransformCache.Select(transform, NodeImgFinishNumber).GetComponent<Image>();
            _backgroundCloseActor = RootTransformCache.Select(transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasLoginEvent>(this);
            EventMGR.Subscribe<EmailCreateResponseEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
            EventMGR.UnSubscribe<EmailCreateResponseEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Depends on the fields and the Character set in InitializeUI, so that method must run
            // first.
            _toggleRegister.isOn = true;
            _toggleVerify.isOn = false;
            _toggleFinish.isOn = false;
            _imgStep01.enabled = false;
            _imgStep02.enabled = false;
            _imgRegisterNumber.color = Color.white;
            _imgVerifyNumber.color = Color.gray;
            _imgFinishNumber.color = Color.gray;
            // Wires the step callbacks once. RegisterModule reports through OnRegister and
            // VerifyModule through OnVerify.
            _character.FindModule<RegisterModule>().ActionRegister = OnRegister;
            _character.FindModule<VerifyModule>().ActionVerify = OnVerify;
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

        #endregion

        #region Event Handlers

        private void OnClose()
        {
            // Resets the indicators explicitly, because HideCanvas resets modules but not the step
            // images or colors.
            _imgStep01.enabled = false;
            _imgStep02.enabled = false;
            _imgRegisterNumber.color = Color.white;
            _imgVerifyNumber.color = Color.gray;
            _imgFinishNumber.color = Color.gray;
            HideCanvas();
            // Returns to the default login screen; CanvasPrivacyPolicy also hides on this event if
            // it is shown.
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin);
        }

        private void OnRegister(bool isSuccess, EmailVerifyRequestData emailVerifyRequestData)
        {
            // On failure the wizard stays on the current step.
            if (!isSuccess)
            { 
                return;
            }
            // Marks step two as reached: its toggle, the first connector and the verify number
            // turn on.
            _toggleVerify.isOn = true;
            _imgStep01.enabled = true;
            _imgVerifyNumber.color = Color.white;
            // Clears the account entry once creation has succeeded, then opens verification with
            // the account data.
            _character.FindModule<RegisterModule>().Reset();
            _character.FindModule<VerifyModule>().Open(emailVerifyRequestData);
        }

        private void OnVerify(bool isSuccess, EmailVerifyRequestData data)
        {
            if (!isSuccess)
            { 
                return;
            }

            // Marks step three as reached, clears the verify module and opens the finish step with
            // the verified data.
            _toggleFinish.isOn = true;
            _imgStep02.enabled = true;
            _imgFinishNumber.color = Color.white;
            _character.FindModule<VerifyModule>().Reset();
            _character.FindModule<FinishModule>().Open(data);
        }
        #endregion
    }
    
    /// <summary>
    /// Final wizard step. It stays hidden until Open supplies the verified account, then logs in
    /// with that account when the enter button is pressed.
    /// </summary>
    public class FinishModule : CharacterModule
    {
        #region Constants

        private const string NodeBtnEnterAcademy = "btn_EnterAcademy";

        #endregion

        #region Private Fields

        private EmailVerifyRequestData _emailVerifyRequestData;

        #endregion

        #region Public Methods

        public override void Initialization()
        {
            base.Initialization();
            InitializeUIClickEvent();
            // Starts hidden; only Open makes it visible.
            gameObject.SetActive(false);
        }

        public void Open(EmailVerifyRequestData data)
        {
            _emailVerifyRequestData = data;
            gameObject.SetActive(true);
        }

        #endregion

        #region Private Methods

        private void InitializeUIClickEvent()
        {
            NodeCache.Select(transform, NodeBtnEnterAcademy).AddComponent<ClickEventWithSound>().OnClickCall = OnClickEnter;
        }

        #endregion

        #region Event Handlers

        private void OnClickEnter()
        {
            // Nothing happens if Open has not supplied data yet.
            if(_emailVerifyRequestData == null)
                return;
            // Starts the waiting state, then logs in with the just-verified account and password
            // plus the device OS information.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            var data = new EmailLoginRequestData
            {
                EmailAccount = _emailVerifyRequestData.EmailAccount,
                Password = _emailVerifyRequestData.Password,
                OsDevice = StaticData.Inst.OsDevice(),
                OsVersion = StaticData.Inst.OsVersion()
            };
            EmailLoginRequestEvent.Trigger(EmailLoginRequestEventType.DoEmailLoginAPI, data);
        }

        #endregion
    }
}
