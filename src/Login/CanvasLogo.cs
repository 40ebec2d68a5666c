/*
 * Shows or hides the logo canvas in response to login-flow events. OpenLogo shows it, CloseLogo
 * hides it, and every other CanvasLoginEvent type is ignored. It subscribes when events are
 * registered and starts hidden once data initialization runs.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.UI;

namespace Login
{
    /// <summary>
    /// ui logo
    /// </summary>
	public class CanvasLogo : BaseUIController , IEventListener<CanvasLoginEvent>
	{
        public void OnEventTrigger(CanvasLoginEvent events)
        {
            // Other types, such as DoPrivacyPolicy, pass through this switch without effect.
            switch (events.Type)
            {
                case CanvasLoginEventType.OpenLogo:
                    ShowCanvas();
                    break;
                case CanvasLoginEventType.CloseLogo:
                    HideCanvas();
                    break;
            } 
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CanvasLoginEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            // Unsubscribing here stops a torn-down canvas from still receiving login events.
            EventMGR.UnSubscribe<CanvasLoginEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden, so the logo appears only after an OpenLogo event.
            HideCanvas();
        }
    }
}
