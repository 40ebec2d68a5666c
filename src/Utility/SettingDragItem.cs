/*
 * Turns pointer input on its object into two callbacks: a tap (a press and release with no drag
 * between them) reports the press position, and a finished drag reports only that it ended. Awake
 * adds the handlers to an EventTrigger. Press and drag-start record the pointer in
 * _previousMousePosition, in the local space of the parent RectTransform, and the _isPointDown and
 * _isDragging flags decide which callback fires.
 */
using UnityEngine;
using UnityEngine.Serialization;
using System; // 为了使用 Action
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility
{
	public class SettingDragItem : MonoBehaviour
	{
		#region Fields
		[FormerlySerializedAs("rectTransform")] [SerializeField]
		private RectTransform _rectTransform;

		[FormerlySerializedAs("img_FillAmount")] [SerializeField]
		private Image _imgFillAmount;

		// 用于存储拖动的起始位置
		private Vector2 _previousMousePosition;
		// 标记是否正在拖动中
		private bool _isDragging;
        // 标记是否已按下
        private bool _isPointDown;
        
        // 定义拖动结束回调（向外暴露 Action）
        public Action dragEndCallback;
        public Action<Vector2> pointEndCallback;
        #endregion


        #region Unity Methods
        // 在 Awake 方法中动态添加 EventTrigger 组件及其触发器
        void Awake()
		{
			// 获取或添加 EventTrigger 组件
			var trigger = gameObject.GetComponent<EventTrigger>();
			// If an EventTrigger is already on the object, it is reused, so these entries are
			// added to its list instead of replacing it.
			if (trigger == null)
			{
				trigger = gameObject.AddComponent<EventTrigger>();
			}

			// 添加 PointerDown 事件触发器
			var pointerDownEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
			pointerDownEntry.callback.AddListener((data) => OnPointerDown((PointerEventData)data));
			trigger.triggers.Add(pointerDownEntry);
			
			var pointerUpEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
			pointerUpEntry.callback.AddListener((data) => OnPointerUp());
			trigger.triggers.Add(pointerUpEntry);

			// 添加 BeginDrag (拖动开始) 触发器
			var beginDragEntry = new EventTrigger.Entry { eventID = EventTriggerType.BeginDrag };
			beginDragEntry.callback.AddListener((data) => OnDragStart((PointerEventData)data));
			trigger.triggers.Add(beginDragEntry);

			// 添加 Drag (拖动中) 触发器
			var dragEntry = new EventTrigger.Entry {eventID = EventTriggerType.Drag};
			dragEntry.callback.AddListener((data) => OnDrag((PointerEventData)data));
			trigger.triggers.Add(dragEntry);
			
			var endDragEntry = new EventTrigger.Entry {eventID = EventTriggerType.EndDrag};
			endDragEntry.callback.AddListener((data) => OnDragEnd());
			trigger.triggers.Add(endDragEntry);
		}
		#endregion

		#region Event Logic
		// 拖动开始时的事件处理函数
		private void OnDragStart(PointerEventData eventData)
		{
			_isDragging = true;
			// Clearing the press flag makes the PointerUp that follows do nothing, so a drag is
			// never also reported as a tap.
			_isPointDown = false;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform.parent as RectTransform, eventData.position, eventData.pressEventCamera, out _previousMousePosition);
		}

		// 拖动中的事件处理函数
		private void OnDrag(PointerEventData eventData)
		{
			// Drag events are ignored unless this handler has seen a BeginDrag first.
			if (!_isDragging) return;

			RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform.parent as RectTransform, eventData.position, eventData.pressEventCamera, out var currentMousePosition);
			_previousMousePosition = currentMousePosition;
		}
		
		// 拖动结束时的事件处理函数
		private void OnDragEnd()
		{
			_isDragging = false;
			
			// 在这里调用外面的 Action！
			dragEndCallback?.Invoke(); // 这是C# 6.0之后的空值检查写法，如果回调为空则不执行
		}

		// 按下时的事件处理函数
		private void OnPointerDown(PointerEventData eventData)
		{
			// The position is in the parent's local space. SoundStateActor.DragPointEnd maps this
			// frame against the width of its fill image.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform.parent as RectTransform, eventData.position, eventData.pressEventCamera, out _previousMousePosition);
			_isPointDown = true;
		}

		// 抬起时的事件处理函数
		private void OnPointerUp()
		{
			// Only a release that follows a press with no drag in between reaches
			// pointEndCallback.
			if (!_isPointDown) return;

			_isPointDown = false;
			
			// 在这里调用外面的 Action + _previousMousePosition！
			pointEndCallback?.Invoke(_previousMousePosition); // 这是C# 6.0之后的空值检查写法，如果回调为空则不执行
		}
		#endregion
	}
}
