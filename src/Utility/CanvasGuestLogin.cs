/*
 * Shows a guest-login confirmation prompt when a CanvasLoginEvent of type DoGuestLoginTip arrives,
 * and reports the player's choice back on the same event channel. Confirm sends DoGuestLogin;
 * Cancel and the full-screen background close both send DefaultLogin. Either choice then hides the
 * canvas. The canvas hides itself during data initialization and appears only through the event.
 * Its two captions are re-read from LocalizationMGR every time it opens.
 */
using Login;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Utility.Localization;

namespace Utility
{
    public class CanvasGuestLogin : BaseUIController, IEventListener<CanvasLoginEvent>
    {
        private const string NodeBackgroundClose = "BackgroundCloseFullScreenScaler";
        private const string NodeBtnCancel = "btn_Cancel";
        private const string NodeBtnConfirm = "btn_Confirm";
        private const string NodeTxtCancel = "txt_Cancel";
        private const string NodeTxtConfirm = "txt_Confirm";

        private const string LocKeyCancel = "14";
        private const string LocKeyConfirm = "71";

        /// <summary>
        /// The full-screen background close; tapping it routes to OnClose, just like the Cancel
        /// button.
        /// </summary>
        private BackgroundCloseActor _backgroundCloseActor;
        private Text _txtCancel;
        private Text _txtConfirm;

        #region EventTrigger

        public void OnEventTrigger(CanvasLoginEvent events)
        {
            if (events.Type == CanvasLoginEventType.DoGuestLoginTip)
            {
                ShowCanvas();
            }
        }

        #endregion

        #region Override

        /// <summary>
        /// Base show runs first so the canvas is active before the background close opens and the
        /// captions are filled in.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
            ApplyLocalizedText();
        }

        #endregion

        #region Initialization

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Node lookups by name assume these children exist under the canvas. The background
            // node is dereferenced directly, so a missing node throws here.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundClose).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;

            // The caption lookups use ?. so a missing node leaves the field null, and
            // ApplyLocalizedText then skips it instead of failing.
            _txtCancel = Utilities.Select(RootTransformCache, transform, NodeTxtCancel)?.GetComponent<Text>();
            _txtConfirm = Utilities.Select(RootTransformCache, transform, NodeTxtConfirm)?.GetComponent<Text>();
        }

        /// <summary>
        /// Runs on every show, not once at setup, so the captions always take the strings
        /// LocalizationMGR returns at that moment.
        /// </summary>
        private void ApplyLocalizedText()
        {
            if (_txtCancel != null)
            {
                _txtCancel.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyCancel);
            }
            if (_txtConfirm != null)
            {
                _txtConfirm.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyConfirm);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            
            Utilities.Select(RootTransformCache, transform, NodeBtnCancel).AddComponent<ClickEventWithSound>().OnClickCall = OnClose;
            Utilities.Select(RootTransformCache, transform, NodeBtnConfirm).AddComponent<ClickEventWithSound>().OnClickCall = OnConfirm;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Paired with the UnSubscribe in UnregisterEvent, so the listener is not left
            // registered after the controller unregisters.
            EventMGR.Subscribe<CanvasLoginEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden; the only way this canvas opens is OnEventTrigger receiving
            // DoGuestLoginTip.
            HideCanvas();
        }

        #endregion

        #region Function

        /// <summary>
        /// Declining guest login falls back to DefaultLogin; the canvas hides itself here rather
        /// than waiting for an event.
        /// </summary>
        private void OnClose()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin, LoginEventType.Agree, LoginEventType.Agree, false);
            HideCanvas();
        }
        
        private void OnConfirm()
        {
            CanvasLoginEvent.Trigger(CanvasLoginEventType.DoGuestLogin, LoginEventType.Agree, LoginEventType.Agree, false);
            HideCanvas();
        }

        #endregion
    }
}
