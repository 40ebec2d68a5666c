/*
 * Runs the three-step forgotten-password popup: send, verify and finish. Each step is a layout
 * registered as a module of a Character component and looked up by type. The send and verify
 * modules report back through ActionSend and ActionVerify, and each success advances the step
 * indicators and opens the next module with the request data. The popup is shown on
 * DoForgetPassword and hidden on DefaultLogin or background close. Hiding puts the indicators back
 * on step one and resets all three modules.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;

namespace Login
{
    public class CanvasForgotPassword : BaseUIController, IEventListener<CanvasLoginEvent>
    {
        #region - NodePath -

        /// <summary>
        /// Node names of the three step layouts, which become the Character's additional modules.
        /// </summary>
        private const string NodeLayoutSend = "layout_Send";
        private const string NodeLayoutVerify = "layout_Verify";
        private const string NodeLayoutFinish = "layout_Finish";

        /// <summary>
        /// Step indicator toggles. HideCanvas turns the first one on and the other two off.
        /// </summary>
        private const string NodeToggleRegister = "toggle_Register";
        private const string NodeToggleVerify = "toggle_Verify";
        private const string NodeToggleFinish = "toggle_Finish";

        /// <summary>
        /// The step images are enabled as each step is passed. The number images are white once
        /// their step is reached and gray otherwise.
        /// </summary>
        private const string NodeImgStep01 = "img_Step01";
        private const string NodeImgStep02 = "img_Step02";
        private const string NodeImgRegisterNumber = "img_Register_number";
        private const string NodeImgVerifyNumber = "img_Verify_number";
        private const string NodeImgFinishNumber = "img_Finish_number";
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";

        #endregion

        #region - Variable -

        #region - UI -

        /// <summary>
        /// Created in InitializeUI. Every module lookup goes through it, so it must exist before
        /// InitializeData or HideCanvas runs.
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
        #endregion

        #endregion

        // UI 번역 키 매핑 (경로-키 쌍)
        private static readonly (string path, string key)[] LocalizedTexts = new[]
        {
            ("txt_EnterAcademy", "7004"),
            ("toggle_Register/txt_Register", "424"),
            ("layout_Send/EmailAndPassword/Email/txt_EmailTitle", "8415"),
            ("layout_Send/EmailAndPassword/Password/txt_PasswordTitle", "8416"),
            ("layout_Finish/EmailAndPassword/Email/txt_EmailTitle", "8415"),
            ("layout_Finish/EmailAndPassword/Password/txt_PasswordTitle", "438"),
            ("layout_Verify/EmailAndPassword (1)/Password/txt_PasswordTitle", "438"),
            ("layout_Verify/Code/txt_TipVerify", "437"),
            ("layout_Verify/txt_StepVerify", "431")
        };

        #region - Implementation of IEventListener -

        /// <summary>
        /// Opens on DoForgetPassword, the event that CanvasAccountLogin raises from its
        /// forgot-password button and answers by hiding itself. DefaultLogin hides this popup only
        /// when it is shown.
        /// </summary>
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            switch (events.Type)
            {
                case CanvasLoginEventType.DoForgetPassword:
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.DefaultLogin:
                    if (IsShow)
                    {
                        HideCanvas();
                    }
                    break;
                    
            }
        }

        #endregion

        #region - Override and Virtual Function -

        /// <summary>
        /// Arms the background closer, broadcasts DoEmailLogin and activates the send module's
        /// object. OnSend and OnVerify open the later steps.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyLocalizedText();
            _backgroundCloseActor.OpenBackgroundClose();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoEmailLogin, LoginEventType.Agree, LoginEventType.Agree);
            _character.FindModule<ForgetPasswordSendModule>().gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns the wizard to step one: first toggle on, step images hidden, first number white
        /// and the rest gray, and all three modules reset. It also raises DoLogin, which
        /// CanvasAccountLogin ignores unless it is shown.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            EmailLoginResponseEvent.Trigger(EmailLoginResponseEventType.DoLogin);

            _toggleRegister.isOn = true;
            _toggleVerify.isOn = false;
            _toggleFinish.isOn = false;

            _imgStep01.enabled = false;
            _imgStep02.enabled = false;
            _imgRegisterNumber.color = Color.white;
            _imgVerifyNumber.color = Color.gray;
            _imgFinishNumber.color = Color.gray;

            _character.FindModule<ForgetPasswordSendModule>().Reset();
            _character.FindModule<ForgotPasswordVerifyModule>().Reset();
            _character.FindModule<ForgetPasswordFinishModule>().Reset();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // The layout list is assigned before Initialization is called. FindModule later looks
            // the modules up by type through this component.
            _character = gameObject.AddComponent<Character>();
            var layoutSend = Utilities.Select(RootTransformCache, transform, NodeLayoutSend);
            var layoutVerify = Utilities.Select(RootTransformCache, transform, NodeLayoutVerify);
            var layoutFinish = Utilities.Select(RootTransformCache, transform, NodeLayoutFinish);
            _character.AdditionalModuleList = new System.Collections.Generic.List<GameObject> { layoutSend, layoutVerify, layoutFinish };
            _character.Initialization();

            _toggleRegister = Utilities.Select(RootTransformCache, transform, NodeToggleRegister)
                .GetComponent<Toggle>();
            _toggleVerify = Utilities.Select(RootTransformCache, transform, NodeToggleVerify)
                .GetComponent<Toggle>();
            _toggleFinish = Utilities.Select(RootTransformCache, transform, NodeToggleFinish)
                .GetComponent<Toggle>();

            _imgStep01 = Utilities.Select(RootTransformCache, transform, NodeImgStep01)
                .GetComponent<Image>();
            _imgStep02 = Utilities.Select(RootTransformCache, transform, NodeImgStep02)
                .GetComponent<Image>();
            _imgRegisterNumber = Utilities.Select(RootTransformCache, transform, NodeImgRegisterNumber)
                .GetComponent<Image>();
            _imgVerifyNumber = Utilities.Select(RootTransformCache, transform, NodeImgVerifyNumber)
                .GetComponent<Image>();
            _imgFinishNumber = Utilities.Select(RootTransformCache, transform, NodeImgFinishNumber)
                .GetComponent<Image>();
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasLoginEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
        }

        /// <summary>
        /// Wires the send and verify callbacks, then hides the canvas so it starts on step one. The
        /// finish module gets no callback here.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            _character.FindModule<ForgetPasswordSendModule>().ActionSend = OnSend;
            _character.FindModule<ForgotPasswordVerifyModule>().ActionVerify = OnVerify;
            HideCanvas();
        }

        #endregion

        #region - Localization - 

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
        /// Background-close callback. It hides this popup, then broadcasts DefaultLogin, which
        /// CanvasAccountLogin also answers by hiding if it is shown.
        /// </summary>
        private void OnClose()
        {
            HideCanvas();
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin);
        }

        /// <summary>
        /// Does nothing when sending failed or the popup is hidden. On success it marks step two as
        /// reached, resets the send and finish modules, and opens the verify module with the data
        /// from the send step.
        /// </summary>
        private void OnSend(bool isSuccess, EmailForgotPasswordVerifyRequestData data)
        {
            if (!isSuccess || !IsShow)
            {
                return;
            }

            _toggleVerify.isOn = true;
            _imgStep01.enabled = true;
            _imgVerifyNumber.color = Color.white;

            _character.FindModule<ForgetPasswordSendModule>().Reset();
            _character.FindModule<ForgetPasswordFinishModule>().Reset();
            _character.FindModule<ForgotPasswordVerifyModule>().Open(data);
        }

        /// <summary>
        /// Advances only when verification succeeded, the popup is shown and the verify module's
        /// object is active. It then marks step three as reached, resets the verify module and
        /// opens the finish module with the same data.
        /// </summary>
        private void OnVerify(bool isSuccess, EmailForgotPasswordVerifyRequestData data)
        {
            var verifyModule = _character.FindModule<ForgotPasswordVerifyModule>();
            if (!isSuccess || !IsShow || !verifyModule.gameObject.activeSelf)
            {
                return;
            }

            _toggleFinish.isOn = true;
            _imgStep02.enabled = true;
            _imgFinishNumber.color = Color.white;

            verifyModule.Reset();
            _character.FindModule<ForgetPasswordFinishModule>().Open(data);
        }

        #endregion
    }
}
