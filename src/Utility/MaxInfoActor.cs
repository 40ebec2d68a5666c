/*
 * Forwards pointer press and release on its object to the DownCallback and UpCallback delegates,
 * and does nothing for a delegate that is unset.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    public class MaxInfoActor : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public Action DownCallback;
        public Action UpCallback;

        public void OnPointerDown(PointerEventData eventData)
        {
            DownCallback?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            UpCallback?.Invoke();
        }
    }
}
