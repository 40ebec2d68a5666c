/*
 * Bridges the launch sequence to the login canvas. While registered through the base class hooks,
 * it listens for LaunchEvent, and on StartLoadLoginAddressable it resets the auth loading display
 * and calls InitializeUI on the assigned LoginCanvasController.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using Utility.Event;

namespace Utility
{
    public class LoginMGR : BaseUIController, IEventListener<LaunchEvent>
    {
        [FormerlySerializedAs("actorScript")]
        [SerializeField]
        private LoginCanvasController _actorScript;
        
        public void OnEventTrigger(LaunchEvent events)
        {
            if(events.Type == LaunchEventType.StartLoadLoginAddressable)
            {
                // Shows the tip and resets progress bar and loading size to zero before the login
                // canvas starts loading.
                AuthLoadingEvent.Trigger(AuthLoadingEventType.ShowTip);
                AuthLoadingEvent.Trigger(AuthLoadingEventType.SetProgressbar, 0);
                AuthLoadingEvent.Trigger(AuthLoadingEventType.SetLoadingSize, 0, "0");
                CloneLogin();
            }
        }
        
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }
        
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }
        
        private void CloneLogin()
        {
            if (_actorScript != null)
            {
                // The returned UniTask is dropped; InitializeUI returns at once and leaves loading
                // to its coroutine, and with no controller assigned only the display reset
                // happens.
                _actorScript.InitializeUI();
            }
        }
    }
}
