/*
 * Lets a list cell be dragged sideways. When released past a minimum distance it slides a fixed
 * offset with DOTween and can fade an image toward a target colour, and a later press slides it
 * back. Drags that begin mostly vertical go to an optional parent LoopScrollRect so the list can
 * still scroll. OnBeginDrag picks the route, OnDrag moves the target, OnEndDrag settles it, and
 * events report each step.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;
using System;

#nullable enable
namespace Utility.UI
{
    public class SwipeEffect : MonoBehaviour,
        IInitializePotentialDragHandler,
        IBeginDragHandler,
        IEndDragHandler,
        IDragHandler,
        IPointerDownHandler,
        IPointerUpHandler
    {
        [Header("目標物件")]
        public Transform Target;

        [Header("補間速度 (秒)")]
        public float TransitionTime = 0.3f;

        /// <summary>
        /// Release threshold: a drag shorter than this snaps back without animation, for example 25
        /// with the default of 30.
        /// </summary>
        [Header("最小滑動距離")]
        public int MinSwipeDistance = 30;

        /// <summary>
        /// Serves both as the limit for manual dragging and as the fixed slide offset once swiped.
        /// </summary>
        [Header("最大滑動距離")]
        public int MaxSwipeDistance = 100;

        [Header("開啟左滑")]
        public bool EnableLeftSwipe = true;

        [Header("開啟右滑")]
        public bool EnableRightSwipe = true;

        [Header("開啟顏色效果 (Optional)")]
        public bool EnableColorEffect = true;

        [Header("顏色效果目標物")]
        public Image? ColorEffectImage;

        [Header("目標顏色")]
        public Color TargetColor = new Color(1, 1, 1, 0);

        private Color initializeColor;
        /// <summary>
        /// Captured once in Awake; every snap, slide and reset is measured from this position.
        /// </summary>
        private Vector3 initializePos;
        private float distanceMoved;
        private bool isDraging;
        /// <summary>
        /// Set when a slide starts and cleared only when the reset tween completes. While it is
        /// true, drags do not move the target.
        /// </summary>
        private bool isSwiped;

        [Header("ParentScrollRect (Optional)")]
        [SerializeField] private UnityEngine.UI.LoopScrollRect? parentScrollRect;
        private bool routeToParent;

        public event System.Action? OnInitialized;
        public event System.Action? OnBeginDragEvent;
        public event System.Action? OnDragEvent;
        public event System.Action? OnEndDragEvent;
        public event System.Action<bool, bool>? OnClickEvent;
        public event System.Action? OnSwipeComplete;
        public event System.Action? OnResetEvent;
        public event System.Action? OnRouteToParent;

        void Awake()
        {
            if (Target == null)
            {
                Target = transform;
            }
            initializePos = Target.localPosition;
            OnInitialized?.Invoke();
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (parentScrollRect != null)
            {
                parentScrollRect.OnInitializePotentialDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (routeToParent)
            {
                if (parentScrollRect != null)
                {
                    parentScrollRect.OnDrag(eventData);
                    return;
                }
            }
            else
            {
                if (isSwiped) return;

                if (EnableColorEffect && ColorEffectImage == null)
                {
                    Debug.LogError("ColorEffectImage reference not set to an instance of an object");
                    return;
                }

                if (!EnableLeftSwipe && !EnableRightSwipe)
                {
                    Debug.LogWarning("Swipe is not enabled");
                    return;
                }

                // Frames moving in a disabled direction are dropped one by one, so with right
                // swipes off the target cannot be dragged back rightward.
                if (!EnableLeftSwipe && eventData.delta.x < 0) return;
                if (!EnableRightSwipe && eventData.delta.x > 0) return;

                OnDragEvent?.Invoke();

                isDraging = true;
                distanceMoved = Mathf.Abs(Target.localPosition.x - initializePos.x);

                // Distance is checked before moving, so the target can overshoot MaxSwipeDistance
                // by one frame's delta: from -98, a -10 step reaches -108.
                if (distanceMoved < MaxSwipeDistance)
                {
                    Target.localPosition = new Vector2(Target.localPosition.x + eventData.delta.x, Target.localPosition.y);
                }
                else
                {
                    // Reaching the limit settles the swipe at once through OnEndDrag, which clears
                    // isDraging. isDraging is then restored so the release still reports a drag.
                    OnEndDrag(eventData);
                    isDraging = true;
                }
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!EnableLeftSwipe && !EnableRightSwipe)
            {
                Debug.LogWarning("Swipe is not enabled");
                return;
            }

            // Uses this frame's delta rather than the total displacement. Ties stay with the
            // swipe, and a parent that does not scroll vertically never takes the drag.
            if (parentScrollRect != null && parentScrollRect.vertical && Math.Abs(eventData.delta.x) < Math.Abs(eventData.delta.y))
            {
                routeToParent = true;
            }
            else
            {
                routeToParent = false;
            }

            if (routeToParent)
            {
                if (parentScrollRect != null)
                {
                    parentScrollRect.OnBeginDrag(eventData);
                    OnRouteToParent?.Invoke();
                }
            }
            else
            {
                OnBeginDragEvent?.Invoke();
                // The colour is captured only when the item is not already swiped, so ResetEffect
                // restores the pre-swipe colour.
                if (!isSwiped && EnableColorEffect && ColorEffectImage != null)
                {
                    initializeColor = ColorEffectImage.color;
                }
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!EnableLeftSwipe && !EnableRightSwipe)
            {
                Debug.LogWarning("Swipe is not enabled");
                return;
            }

            if (routeToParent)
            {
                if (parentScrollRect != null)
                {
                    parentScrollRect.OnEndDrag(eventData);
                }
            }
            else
            {
                OnEndDragEvent?.Invoke();

                distanceMoved = Mathf.Abs(Target.localPosition.x - initializePos.x);
                // Once swiped, a release changes nothing. Otherwise, with Min 30 and Max 100, a
                // release at -25 snaps to 0 and a release at -40 slides to -100.
                if (!isSwiped)
                {
                    if (distanceMoved < MinSwipeDistance)
                    {
                        Target.localPosition = initializePos;
                    }
                    else
                    {
                        MoveItem();
                    }
                }
                isDraging = false;
            }
            routeToParent = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Any press on a swiped item starts the slide back. A second press before that tween
            // completes starts another return tween, because isSwiped is still true.
            if (isSwiped)
            {
                ResetEffect();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Routed drags always report true as the drag flag. Unity's standard input modules
            // send pointer-up before end-drag, so both flags still describe the gesture being
            // released.
            if (routeToParent)
            {
                OnClickEvent?.Invoke(isSwiped, true);
                return;
            }
            else
            {
                OnClickEvent?.Invoke(isSwiped, isDraging);
            }
        }

        public void ResetEffect()
        {
            // SetLink kills the tween if the target's GameObject is destroyed. The colour is
            // restored instantly rather than tweened.
            Target.DOLocalMoveX(initializePos.x, TransitionTime).SetLink(Target.gameObject).OnComplete(OnReset);

            if (EnableColorEffect)
            {
                ColorEffectImage!.color = initializeColor;
            }
        }

        public void SetParentScrollRect(UnityEngine.UI.LoopScrollRect scrollRect)
        {
            parentScrollRect = scrollRect;
        }

        void MoveItem()
        {
            // The direction comes from the sign of the displacement. If neither flag holds,
            // nothing slides and isSwiped stays false, though the colour tween below still runs.
            bool isLeftSwipe = EnableLeftSwipe && (initializePos.x - Target.localPosition.x > 0);
            bool isRightSwipe = EnableRightSwipe && (initializePos.x - Target.localPosition.x < 0);

            if (isLeftSwipe)
            {
                isSwiped = true;
                Target.DOLocalMoveX(initializePos.x - MaxSwipeDistance, TransitionTime).SetLink(Target.gameObject).OnComplete(OnMoveLeftComplete);
            }
            else if (isRightSwipe)
            {
                isSwiped = true;
                Target.DOLocalMoveX(initializePos.x + MaxSwipeDistance, TransitionTime).SetLink(Target.gameObject).OnComplete(OnMoveRightComplete);
            }

            if (EnableColorEffect)
            {
                ColorEffectImage!.DOColor(TargetColor, TransitionTime).SetLink(ColorEffectImage.gameObject);
            }
        }

        void OnMoveLeftComplete()
        {
            // Pins the exact end position after the tween and sets z to 0.
            Target.localPosition = new Vector3(initializePos.x - MaxSwipeDistance, Target.localPosition.y, 0);
            OnSwipeComplete?.Invoke();
        }

        void OnMoveRightComplete()
        {
            Target.localPosition = new Vector3(initializePos.x + MaxSwipeDistance, Target.localPosition.y, 0);
            OnSwipeComplete?.Invoke();
        }

        void OnReset()
        {
            isSwiped = false;
            OnResetEvent?.Invoke();
        }
    }
}
