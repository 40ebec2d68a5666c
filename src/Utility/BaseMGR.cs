/*
 * A UI controller that gives its two layer transforms to the BaseCreate singleton when its UI
 * initializes. While registered, it listens for launch events. When the event to start loading the
 * base addressables arrives, it shows the loading tip, restarts launch progress and marks the base
 * phase done. It then triggers the login-addressable load, which moves launch on to its next
 * stage.
 */
using QUAMEDOR;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public class BaseMGR : BaseUIController, IEventListener<LaunchEvent>
    {
        public Transform Layer;
        public Transform LoadingLayer;
        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type == LaunchEventType.StartLoadBaseAddressable)
            {
                CavLoadingEvent.Trigger(CavLoadingEventType.ShowTip);
                // Progress is reset before the report, so the base phase is recorded as fully
                // complete (1f) from a fresh start.
                LaunchProgress.Reset();
                LaunchProgress.Report(LaunchPhase.Base, 1f);

                LaunchEvent.Trigger(LaunchEventType.StartLoadLoginAddressable);
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // Both transforms come from the serialized fields above; if a field is left
            // unassigned, the singleton receives that unassigned reference.
            Singleton<BaseCreate>.Inst.Layer = Layer;
            Singleton<BaseCreate>.Inst.Layer_Loading = LoadingLayer;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            
            EventMGR.Subscribe<LaunchEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            EventMGR.UnSubscribe<LaunchEvent>(this);
        }

        private void Log(string msg)
        {

        }
    }
}
