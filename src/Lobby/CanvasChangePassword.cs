/*
 * Drives a password-change panel with three input fields. It is hidden and cleared at start, by
 * both of its buttons, and hidden by a lobby QuitCanvas event. DoClose is its single exit: it
 * hides the canvas and empties every field so the next opening shows blank inputs.
 */
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    public class CanvasChangePassword : BaseUIController
        , IEventListener<LobbyEvent>
    {
        private InputField _inputFieldOldPassword;
        private InputField _inputFieldNewPassword;
        private InputField _inputFieldReplitNewPassword;

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // QuitCanvas only hides the panel and leaves the typed text in the fields.
                case LobbyEventType.QuitCanvas:

                    HideCanvas();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _inputFieldOldPassword = RootTransformCache.Select(transform, "OldPassword").GetComponent<InputField>();
            _inputFieldNewPassword = RootTransformCache.Select(transform, "NewPassword").GetComponent<InputField>();
            _inputFieldReplitNewPassword =
                RootTransformCache.Select(transform, "ReplitNewPassword").GetComponent<InputField>();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache.Select(transform, "btn_Close").AddComponent<ClickEventWithSound>().OnClickCall =
                DoClose;

            // This button also calls DoClose, and no field value is read anywhere in this class.
            RootTransformCache.Select(transform, "btn_ChangePassword").AddComponent<ClickEventWithSound>()
                .OnClickCall = DoClose;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Runs the same hide-and-clear as the buttons, so the panel starts hidden with empty
            // fields.
            DoClose();
        }

        private void DoClose()
        {
            HideCanvas();
            _inputFieldOldPassword.text = "";
            _inputFieldNewPassword.text = "";
            _inputFieldReplitNewPassword.text = "";
        }
    }
}
