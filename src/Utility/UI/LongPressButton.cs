/*
 * Separates a long press from a click. OnPointerDown stamps the unscaled time, and Update fires
 * OnLongPress once the press has lasted HoldSeconds. OnPointerClick calls OnClick only if no long
 * press fired during that press.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility.UI
{
    /// <summary>
    /// 長按判定：「按下」後持續按住 HoldSeconds 觸發 OnLongPress，
    /// 已觸發長按時不再觸發 OnClick。
    /// </summary>
    public class LongPressButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public float     HoldSeconds = 0.8f;
        public Action    OnClick;
        public Action    OnLongPress;

        bool  _pressing;
        bool  _longFired;
        float _downTime;

        public void OnPointerDown(PointerEventData eventData)
        {
            _pressing = true;
            _longFired = false;
            // Unscaled time keeps the hold timer running while Time.timeScale is 0.
            _downTime = Time.unscaledTime;
        }

        void Update()
        {
            // Example with HoldSeconds 0.8: held for one second, OnLongPress fires at 0.8 and the
            // following click is dropped; released at 0.5, nothing fires here and the click
            // reaches OnClick.
            if (!_pressing || _longFired) return;
            if (Time.unscaledTime - _downTime >= HoldSeconds)
            {
                _longFired = true;
                OnLongPress?.Invoke();
            }
        }

        public void OnPointerUp(PointerEventData eventData) => _pressing = false;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_longFired) return;
            OnClick?.Invoke();
        }
    }
}
