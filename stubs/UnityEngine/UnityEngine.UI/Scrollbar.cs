// Stand-in of Unity's Scrollbar (UI): value and size as plain values with onValueChanged.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Stores a clamped value, snapped to steps when read, and raises onValueChanged when the
    /// stepped value changes; nothing moves a handle.
    /// </summary>
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;
        [SerializeField] private int m_NumberOfSteps;
        [SerializeField] private ScrollEvent m_OnValueChanged = new ScrollEvent();

        protected Scrollbar() { }

        public Direction direction { get => m_Direction; set => m_Direction = value; }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                return v;
            }
            set => Set(value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback = true)
        {
            float old = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (old == value) return;
            if (sendCallback) m_OnValueChanged.Invoke(value);
        }

        /// <summary>
        /// Empty, unlike Unity, where dragging the handle changes the value.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
