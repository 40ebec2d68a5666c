/*
 * Drives a community panel that starts hidden and hides on its close button or on a lobby
 * QuitCanvas event. Its Facebook and Instagram buttons call ShowFacebook and ShowInstagram, which
 * are wired in InitializeUIClickEvent alongside the close button.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.UI;

namespace Lobby
{
    public class CanvasCommunity : BaseUIController
        , IEventListener<LobbyEvent>
    {
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                // Any lobby QuitCanvas hides this panel whether or not it is shown.
                case LobbyEventType.QuitCanvas:

                    HideCanvas();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The close button calls HideCanvas directly, because this panel has no fields or
            // state to reset.
            RootTransformCache.Select(transform, "btn_Close").AddComponent<ClickEventWithSound>().OnClickCall =
                HideCanvas;
            RootTransformCache.Select(transform, "btn_Facebook").AddComponent<ClickEventWithSound>().OnClickCall =
                ShowFacebook;
            RootTransformCache.Select(transform, "btn_Instagram").AddComponent<ClickEventWithSound>().OnClickCall =
                ShowInstagram;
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
            // The panel stays hidden after initialization until another caller shows it.
            HideCanvas();
        }

        private void ShowFacebook()
        {
        }

        private void ShowInstagram()
        {
        }
    }
}
