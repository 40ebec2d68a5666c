/*
 * UI controller that starts hidden, closes from a btn_CloseView button and listens for
 * TemplateEvent notifications. It subscribes to EventMGR in RegisterEvent and unsubscribes in
 * UnregisterEvent. The other overrides only forward to the base class.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 基本樣版
    /// </summary>
    public class CanvasTemplate : BaseUIController, IEventListener<TemplateEvent>
    {
        const string BTN_CLOSE = "btn_CloseView";

        #region IEventListener
        /// <summary>
        /// Only TemplateEventType.None is listed, and it does nothing. Other values fall through
        /// with no action.
        /// </summary>
        public void OnEventTrigger(TemplateEvent events)
        {
            switch (events.Type)
            {
                case TemplateEventType.None: break;
            }
        }
        #endregion

        #region BaseUIController
        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Finds the close button under the cached root, adds a ClickEventWithSound to it and
            // points its callback at OnCloseCanvas.
            Utilities.Select(RootTransformCache, this.transform, BTN_CLOSE).AddComponent<ClickEventWithSound>().OnClickCall = OnCloseCanvas;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this as IEventListener<TemplateEvent>);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this as IEventListener<TemplateEvent>);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Hiding runs after the base data setup, so the canvas starts hidden.
            HideCanvas();
        }
        #endregion

        #region Event
        /// <summary>
        /// 關閉自己 Event
        /// </summary>
        private void OnCloseCanvas()
        {
            HideCanvas();
        }
        #endregion
    }

    /// <summary>
    /// 內容
    /// </summary>
    public struct TemplateEvent
    {
        public TemplateEventType Type;
        /// <summary>
        /// One static instance is reused for every Trigger. Only Type is set before it goes to
        /// EventMGR.SendNotify.
        /// </summary>
        static TemplateEvent _event;

        public static void Trigger(TemplateEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
