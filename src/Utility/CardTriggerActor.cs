/*
 * Lets a card be pressed, dragged inside a clamped local box and released back to its starting
 * spot, reporting each step through the public callbacks. Initialize must run first: it records
 * the start position and adds PointerDown, PointerUp and Drag entries to the EventTrigger on the
 * same object. One pointer at a time owns the card through _pointerId, multi-touch input is
 * ignored, and IsCloseSelect keeps the card pinned at its start.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    public class CardTriggerActor : MonoBehaviour
    {
        [SerializeField]
        private Canvas _canvas;

        public Action<GameObject> PointDownCallBack;
        public Action<Vector3, GameObject> DragCallBack;
        public Action PointUpCallBack;

        // 是否強制關閉卡片點擊選取（true 時卡片無法被選取）
        public bool IsCloseSelect = false;

        private bool _isPointDown = false;
        private bool _isOtherPointDown = false;
        /// <summary>
        /// int.MinValue marks that no pointer owns the card.
        /// </summary>
        private int _pointerId = int.MinValue;
        private Vector3 _originalPosition;

        /// <summary>
        /// Drag limit on each local axis; e.g. a drag to local x 900 is set back to 840, and y
        /// -1000 to -840.
        /// </summary>
        private Vector2 _v2Limits = new Vector2(840f, 840f);

        public void Initialize()
        {
            _originalPosition = gameObject.transform.localPosition;
            AddDragEvent(GetComponent<EventTrigger>());
            AddPointerDownEvent(GetComponent<EventTrigger>());
            AddPointerUpEvent(GetComponent<EventTrigger>());
        }

        /// <summary>
        /// Drops ownership so a card disabled mid-drag does not stay locked; the position is not
        /// restored here.
        /// </summary>
        void OnDisable()
        {
            _isPointDown = false;
            _pointerId = int.MinValue;
        }

        public void SetIsCloseSelect(bool active)
        {
            IsCloseSelect = active;
            ResetPosition();
        }

        /// <summary>重置卡片到初始位置</summary>
        public void ResetPosition()
        {
            transform.localPosition = _originalPosition;
        }

        /// <summary>
        /// While a press is held, another press is ignored, so the first pointer's ID stays the
        /// owner. With IsCloseSelect the card snaps home and no callback runs.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (Input.touchCount > 1)
            {
                return;
            }

            if (IsCloseSelect)
            {
                ResetPosition();
                return;
            }

            if (_isPointDown)
            {
                return;
            }

            _isPointDown = true;
            _pointerId = eventData.pointerId;
            PointDownCallBack?.Invoke(gameObject);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Input.touchCount > 1)
            {
                return;
            }

            if (IsCloseSelect)
            {
                ResetPosition();
                return;
            }

            //讀取螢幕位置資料
            PointerEventData pointerEventData = eventData;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvas.transform as RectTransform, pointerEventData.position, _canvas.worldCamera, out Vector2 uiLocalPos);

            //UI 座標 換 世界座標
            transform.position = _canvas.transform.TransformPoint(uiLocalPos);

            // Clamping happens in local space after the world move, and local z is forced to 0.
            Vector3 t_Pos = transform.localPosition;
            if (t_Pos.x < -_v2Limits.x)
            {
                t_Pos.x = -_v2Limits.x;
            }
            if (t_Pos.x > _v2Limits.x)
            {
                t_Pos.x = _v2Limits.x;
            }
            if (t_Pos.y < -_v2Limits.y)
            {
                t_Pos.y = -_v2Limits.y;
            }
            if (t_Pos.y > _v2Limits.y)
            {
                t_Pos.y = _v2Limits.y;
            }
            t_Pos.z = 0;
            transform.localPosition = t_Pos;

            //DragCallBack 參數 Vector3 卡片的本地座標, GameObject 卡片物件
            DragCallBack?.Invoke(transform.localPosition, gameObject);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // A release is accepted when at most one touch is active, or when it comes from the
            // owning pointer even during multi-touch, so the owner can still let go while a second
            // finger is down.
            bool isCurrentPointerUp = _isPointDown && eventData.pointerId == _pointerId;
            if (Input.touchCount > 1 && !isCurrentPointerUp)
            {
                return;
            }

            _isPointDown = false;
            _pointerId = int.MinValue;
            transform.localPosition = _originalPosition;
            PointUpCallBack?.Invoke();
        }

        /// <summary>
        /// The cast to PointerEventData relies on the EventTrigger passing pointer data for this
        /// event type.
        /// </summary>
        void AddPointerDownEvent(EventTrigger trigger)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerDown;
            entry.callback.AddListener((data) => { OnPointerDown((PointerEventData)data); });
            trigger.triggers.Add(entry);
        }

        void AddPointerUpEvent(EventTrigger trigger)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.PointerUp;
            entry.callback.AddListener((data) => { OnPointerUp((PointerEventData)data); });
            trigger.triggers.Add(entry);
        }

        void AddDragEvent(EventTrigger trigger)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.Drag;
            entry.callback.AddListener((data) => { OnDrag((PointerEventData)data); });
            trigger.triggers.Add(entry);
        }
    }
}
