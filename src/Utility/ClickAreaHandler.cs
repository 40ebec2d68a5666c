/*
 * Listens for base service events through EventMGR while registered. ShowClickEffect shows the
 * canvas, and HideClickEffect only stops it blocking raycasts, leaving it visible. The canvas
 * starts hidden once data is initialized.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility
{
    public class ClickAreaHandler : BaseUIController, Event.IEventListener<BaseService.BaseServiceEvent>, IPointerDownHandler
    {
        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            switch (events.Type)
            {
                case BaseService.BaseServiceEventType.ShowClickEffect:
                {
                    ShowCanvas();
                    break;
                }
                case BaseService.BaseServiceEventType.HideClickEffect:
                {
                    CanvasGroup.blocksRaycasts = false;
                    break;
                }
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Paired with UnSubscribe in UnregisterEvent, so events stop arriving once
            // unregistered.
            Event.EventMGR.Subscribe(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Event.EventMGR.UnSubscribe(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        /// <summary>
        /// Logs each press at error level and does nothing else.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            // 點擊
            Debug.LogError($"OnPointerDown");
        }
    }
}
