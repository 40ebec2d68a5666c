/*
 * Drives the login-method selection canvas. A CanvasLoginEvent of DoLoginSelect opens it. Seven
 * other CanvasLoginEvent types close it, including the ones that move on to account login,
 * registration, forgotten password or the privacy policy. On setup it initializes the embedded
 * account-login page as a Character and wires the background close. Each show refreshes three
 * button captions from LocalizationMGR.
 */
using Login;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    public class CanvasLoginSelect : BaseUIController, IEventListener<CanvasLoginEvent>
    {
        private const string NodeAccountLoginPage = "AccountLoginPage";
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";
        
        private GameObject _objAccountLoginPage;
        private BackgroundCloseActor _backgroundCloseActor;

        /// <summary>
        /// Pairs of child path and localization key, applied in order by ApplyLocalizedText. The
        /// paths include the legacy Text child under each button.
        /// </summary>
        private static readonly (string Node, string LocKey)[] LocalizedTexts = new[]
        {
            ("btn_Login/Text (Legacy)", "7004"),
            ("btn_Register/Text (Legacy)", "422"),
            ("btn_ForgotPassword/Text (Legacy)", "423")
        };

        #region EventTrigger

        public void OnEventTrigger(CanvasLoginEvent events)
        {
            // Any event type not listed is ignored, and the canvas keeps its current visibility.
            switch (events.Type)
            {
                case CanvasLoginEventType.DoLoginSelect:
                    ShowCanvas();
                    break;
                
                case CanvasLoginEventType.DoForgetPassword:
                case CanvasLoginEventType.DoAccountLogin:
                case CanvasLoginEventType.DoRegister:
                // DefaultLogin is also what this canvas's own OnClose sends, so a background tap
                // hides it through this branch once the event comes back to its own subscription.
                case CanvasLoginEventType.DefaultLogin:
                case CanvasLoginEventType.DoPrivacyPolicy:
                case CanvasLoginEventType.LoginPacketFail:
                case CanvasLoginEventType.CloseLogin:
                    HideCanvas();
                    break;
            }
        }

        #endregion

        #region Override

        public override void ShowCanvas()
        {
            base.ShowCanvas();

            ApplyLocalizedText();
            
            _backgroundCloseActor.OpenBackgroundClose();
        }

        #endregion

        #region Initialization

        protected override void InitializeUI()
        {
            base.InitializeUI();
            
            _objAccountLoginPage = Utilities.Select(RootTransformCache, transform, NodeAccountLoginPage);
            // The account-login page is driven as a Character; its Initialization runs once here,
            // when the selection canvas sets up.
            _objAccountLoginPage.GetOrAddComponent<Character>().Initialization();

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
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
        /// Starts hidden until a DoLoginSelect event arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
        
        private void ApplyLocalizedText()
        {
            foreach (var (node, locKey) in LocalizedTexts)
            {
                // A missing node or a null or empty localized string leaves that caption as it is.
                // Example: if key "422" returns "", the Register label keeps its previous text.
                var text = Utilities.Select(RootTransformCache, transform, node)?.GetComponent<Text>();
                var result = LocalizationMGR.Inst.GetLocalizedString(locKey);
                if (text != null && !string.IsNullOrEmpty(result))
                {
                    text.text = result;
                }
            }
        }

        #endregion

        #region Function

        /// <summary>
        /// Does not hide directly; it only raises DefaultLogin, and the DefaultLogin case in
        /// OnEventTrigger does the hiding.
        /// </summary>
        private void OnClose()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin, LoginEventType.Agree, LoginEventType.Agree, false);
        }

        #endregion
    }
}
