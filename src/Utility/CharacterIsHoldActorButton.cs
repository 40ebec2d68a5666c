/*
 * Tells a long press from a tap using MonoBehaviour Invoke timers. A press schedules a hold check
 * after 3 seconds when OnHoldCallback is set. A release schedules the click 0.5 seconds later, and
 * that click runs only if the hold has not fired. A new press while a click is still pending runs
 * that click at once. OnScrolling cancels a pending hold.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace Utility
{
    public class CharacterIsHoldActorButton : Button
    {
        public Action OnHoldCallback;
        public Action OnClickCallback;

        private const float HoldDelaySeconds = 3f;

        private const float ClickDelaySeconds = 0.5f;

        //Invoke parameter
        private const string InvokeHoldCheck = "OnPointerDownHoldCheck";
        /// <summary>
        /// Invoke looks up methods by name, so these strings must match the private method names
        /// exactly.
        /// </summary>
        private const string InvokeClickCallback = "OnClickCallBack";

        private bool _isHold;

        public void OnScrolling()
        {
            if (OnHoldCallback != null)
            {
                if (IsInvoking(InvokeHoldCheck))
                    CancelInvoke(InvokeHoldCheck);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // Runs the previous tap's pending click at once so that a quick second press does not
            // cancel it.
            if (IsInvoking(InvokeClickCallback))
            {
                CancelInvoke(InvokeClickCallback);
                OnClickCallBack();
            }

            // Cleared on every press so that an earlier hold cannot suppress this press's click.
            _isHold = false;

            if (OnHoldCallback != null)
                Invoke(InvokeHoldCheck, HoldDelaySeconds);
        }
        
        public override void OnPointerUp(PointerEventData eventData)
        {
            DailyMissionProgressEvent.Trigger(DailyMissionProgressType.CloseTip);
            Invoke(InvokeClickCallback, ClickDelaySeconds);
        }

        private void OnPointerDownHoldCheck()
        {
            _isHold = true;
            OnHoldCallback();
        }

        private void OnClickCallBack()
        {
            if (_isHold == false)
            {
                if (IsInvoking(InvokeHoldCheck))
                    CancelInvoke(InvokeHoldCheck);
                
                OnClickCallback?.Invoke();
            }
               
        }
    }
}
