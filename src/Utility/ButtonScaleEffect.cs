/*
 * Plays a press animation on UI buttons: a pointer down shrinks the rect to 90%, and when that
 * tween completes it grows back. Both steps scale around the rect's center, so the button does not
 * drift toward its pivot. The helper extensions keep the center fixed by shifting localPosition by
 * the scale change times the rect center, rotated by the local rotation.
 */
using DG.Tweening;
using Utility.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility
{
    public static class CenterScaleTween
    {
        public static void SetScaleAroundCenter(this RectTransform rect, float scale)
        {
            if (rect == null)
                return;

            Vector3 currentScale = rect.localScale;
            Vector2 center = rect.rect.center;
            // Example: center (0, 50) with scale going from 1 to 0.9 shifts the position by 5
            // along local y, so the center lands where it was; z is never offset.
            Vector3 offset = new Vector3(
                (currentScale.x - scale) * center.x,
                (currentScale.y - scale) * center.y,
                0f);
            rect.localPosition += rect.localRotation * offset;
            rect.localScale = new Vector3(scale, scale, scale);
        }

        public static void SetScaleAroundCenter(this RectTransform rect, Vector3 scale)
        {
            if (rect == null)
                return;

            Vector3 currentScale = rect.localScale;
            Vector2 center = rect.rect.center;
            Vector3 offset = new Vector3(
                (currentScale.x - scale.x) * center.x,
                (currentScale.y - scale.y) * center.y,
                0f);
            rect.localPosition += rect.localRotation * offset;
            rect.localScale = scale;
        }
    }

    public class ButtonScaleEffect : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private const float PressScaleRatio = 0.9f;

        public bool isInteractable = true;
        private float speed = 0.1f;
        private RectTransform rect;
        private bool isPointerDown = false;
        private bool isPointerExited = false;
        private Tween _scaleTween;
        private Vector3 _baseScale = Vector3.one;
        private Selectable _selectable;

        private void Awake()
        {
            rect = GetComponent<RectTransform>();
            _selectable = GetComponent<Selectable>();
        }

        /// <summary>
        /// Disabling mid-animation kills the tween and snaps back to the rest scale, so the button
        /// is not left shrunken.
        /// </summary>
        private void OnDisable()
        {
            if (_scaleTween == null || !_scaleTween.IsActive())
                return;

            _scaleTween.Kill();
            _scaleTween = null;
            if (rect != null)
                rect.SetScaleAroundCenter(_baseScale);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            isPointerDown = true;
            if (!isInteractable)
                return;
            PlayScale();
        }

        /// <summary>
        /// 由於ClickEffect中，會轉移EventSystem來模擬多數情況的按下按鈕事件
        /// 所以當PointUP時，會轉移事件並不正確
        /// </summary>
        /// <param name="eventData"></param>
        public void OnPointerUp(PointerEventData eventData)
        {
        }

        /// <summary>
        /// 無須eventData時 使用
        /// </summary>
        public void OnPointerDown()
        {
            isPointerDown = true;
            if (!isInteractable)
                return;
            PlayScale();
        }

        private void PlayScale()
        {
            if (rect == null)
                return;

            // 不可互動時不要做回彈動畫
            if (_selectable != null && !_selectable.IsInteractable())
                return;

            // The rest scale is captured only when no tween runs, so a press during the animation
            // returns to the true rest scale instead of a shrunken one.
            if (_scaleTween == null || !_scaleTween.IsActive())
            {
                _baseScale = rect.localScale;
            }

            if(_baseScale.x == 0 || _baseScale.y == 0)
                return;
            // 如果在动画过程中点击，先取消之前的动画
            _scaleTween?.Kill();
            // SetLink ties the tween to this GameObject; the completion handler swaps _scaleTween
            // for the return tween, so OnDisable and the next press act on it.
            _scaleTween = rect.DOScaleAroundCenter(_baseScale * PressScaleRatio, speed).SetLink(gameObject);
            _scaleTween.onComplete += () =>
            {
                _scaleTween = rect.DOScaleAroundCenter(_baseScale, speed).SetLink(gameObject);
            };
        }
    }
}
