using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif
using Utility.Singleton;
using Application = UnityEngine.Application;
using Random = UnityEngine.Random;

namespace Utility
{
    public class ClickEffect : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        public RectTransform rect_SkeletonGraphic;
        public SkeletonGraphic skeletonGraphic;
        private int random;
        private bool isDraging;
        private bool isClickDraging;

        public void OnPointerDown()
        {
            random = Random.Range(1, 3);
            skeletonGraphic.gameObject.SetActive(true);
            skeletonGraphic.Initialize(true);
            skeletonGraphic.AnimationState.SetAnimation(0, $"system_touch{random}", false).Complete += (v) =>
            {
                skeletonGraphic.gameObject.SetActive(false);
            };
        }

        public void OnPointerUp()
        {
            random = random == 1 ? 2 : 1;
            skeletonGraphic.gameObject.SetActive(true);
            skeletonGraphic.Initialize(true);
            skeletonGraphic.AnimationState.SetAnimation(0, $"system_touch{random}", false).Complete += (v) =>
            {
                skeletonGraphic.gameObject.SetActive(false);
            };
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(this.transform as RectTransform, eventData.position, eventData.pressEventCamera, out var canvasPos);
            rect_SkeletonGraphic.localPosition = canvasPos;
            OnPointerDown();
            ForwardPointerEvent(eventData, ExecuteEvents.pointerDownHandler);
            ForwardPointerEvent(eventData, ExecuteEvents.initializePotentialDrag);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            ForwardPointerEvent(eventData, ExecuteEvents.pointerUpHandler);
            ForwardPointerEvent(eventData, ExecuteEvents.pointerClickHandler);
        }

        public void OnDrag(PointerEventData eventData)
        {
            ForwardPointerEvent(eventData, ExecuteEvents.dragHandler);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            ForwardPointerEvent(eventData, ExecuteEvents.beginDragHandler);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            ForwardPointerEvent(eventData, ExecuteEvents.endDragHandler);
        }

        private void ForwardPointerEvent<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> handler)
            where T : IEventSystemHandler
        {
            var forwardEventData = new PointerEventData(EventSystem.current)
            {
                position       = eventData.position,
                pressPosition  = eventData.pressPosition,
                pointerPressRaycast = eventData.pointerPressRaycast,
                pointerDrag    = eventData.pointerDrag,
                button         = eventData.button
            };

            var results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(forwardEventData, results);
            
            if (typeof(T) == typeof(IPointerDownHandler))
            {
                if (isDraging && !isClickDraging)
                {
                    return;
                }
                DoPointDownRaycast(forwardEventData, handler, results);
            }
            if (typeof(T) == typeof(IPointerUpHandler))
            {
                if (isDraging && !isClickDraging)
                {
                    return;
                }
                DoPointUpRaycast(forwardEventData, handler, results);
            }
            if (typeof(T) == typeof(IPointerClickHandler))
            {
                if (isDraging)
                {
                    isDraging = false;
                    return;
                }
                DoPointClickRaycast(forwardEventData, handler, results);
            }
            if (typeof(T) == typeof(IBeginDragHandler))
            {
                DoDragRaycast(forwardEventData, handler, results);
            }
            if (typeof(T) == typeof(IDragHandler))
            {
                isDraging = true;
                DoDragRaycast(forwardEventData, handler, results);
            }
            if (typeof(T) == typeof(IEndDragHandler))
            {
                DoDragRaycast(forwardEventData, handler, results);
            }
        }

        private void DoPointDownRaycast<T>(PointerEventData pointerEventData, ExecuteEvents.EventFunction<T> handler,
            List<RaycastResult> raycastResults)
            where T : IEventSystemHandler
        {
            foreach (var raycastResult in raycastResults)
            {
                if (raycastResult.gameObject == gameObject)
                    continue;
                //發現擋住的UI
                if (raycastResult.gameObject.tag == TagType.Block.ToString())
                {
                    Log("觸發 點擊Down 阻擋 " + raycastResult.gameObject.name);
                    return;
                }
                if (raycastResult.gameObject.tag == TagType.PointDownUp.ToString())
                {
                    Log("觸發 點擊Down " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
                if (raycastResult.gameObject.tag == TagType.ButtonScale.ToString())
                {
                    Log("觸發 點擊Down ButtonScale " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
                if (raycastResult.gameObject.tag == TagType.ClickDrag.ToString())
                {
                    Log("觸發 點擊Down 拖曳 " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
            }
        }
        
        private void DoPointUpRaycast<T>(PointerEventData pointerEventData, ExecuteEvents.EventFunction<T> handler,
            List<RaycastResult> raycastResults)
            where T : IEventSystemHandler
        {
            foreach (var raycastResult in raycastResults)
            {
                if (raycastResult.gameObject == gameObject)
                    continue;
                //發現擋住的UI
                if (raycastResult.gameObject.tag == TagType.Block.ToString())
                {
                    Log("觸發 點擊Up 阻擋 " + raycastResult.gameObject.name);
                    return;
                }
                if (raycastResult.gameObject.tag == TagType.PointDownUp.ToString())
                {
                    Log("觸發 點擊Up " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
                if (raycastResult.gameObject.tag == TagType.ClickDrag.ToString())
                {
                    Log("觸發 點擊Up 拖曳 " + raycastResult.gameObject.name);
                    isClickDraging = false;
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
            }
        }
        
        private void DoPointClickRaycast<T>(PointerEventData pointerEventData, ExecuteEvents.EventFunction<T> handler,
            List<RaycastResult> raycastResults)
            where T : IEventSystemHandler
        {
            foreach (var raycastResult in raycastResults)
            {
                if (raycastResult.gameObject == gameObject)
                    continue;
                //發現擋住的UI
                if (raycastResult.gameObject.tag == TagType.Block.ToString())
                {
                    Log("觸發 點擊Button 阻擋 " + raycastResult.gameObject.name);
                    return;
                }
                
                if (raycastResult.gameObject.tag == TagType.Button.ToString())
                {
                    Log("觸發 點擊Button " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
            }
        }
        
        private void DoDragRaycast<T>(PointerEventData pointerEventData, ExecuteEvents.EventFunction<T> handler,
            List<RaycastResult> raycastResults)
            where T : IEventSystemHandler
        {
            foreach (var raycastResult in raycastResults)
            {
                if (raycastResult.gameObject == gameObject)
                    continue;
                
                if (raycastResult.gameObject.tag == TagType.LoopScroll.ToString())
                {
                    Log("觸發 拖曳 " + raycastResult.gameObject.name);
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
                
                if (raycastResult.gameObject.tag == TagType.ClickDrag.ToString())
                {
                    Log("觸發 點擊拖曳 " + raycastResult.gameObject.name);
                    isClickDraging = true;
                    ExecuteEvents.Execute(raycastResult.gameObject, pointerEventData, handler);
                    return;
                }
            }
        }

        private void Log(string msg)
        {
        }
    }
}
