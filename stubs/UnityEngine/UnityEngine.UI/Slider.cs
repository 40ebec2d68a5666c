// Stand-in of Unity's Slider (UI): value clamped to its range with onValueChanged; the fill rect follows the value.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] protected float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        protected Slider() { }

        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public virtual float value
        {
            get => wholeNumbers ? Mathf.Round(m_Value) : m_Value;
            set => Set(value);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            return wholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = ClampValue(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }

        /// <summary>
        /// The fill is always sized by its anchors here. Unity's Slider instead sets fillAmount
        /// when the fill rect carries an Image of type Filled, and moves anchors only otherwise.
        /// </summary>
        private void UpdateVisuals()
        {
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            bool horizontal = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft;
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                float from = reverse ? 1f - n : 0f, to = reverse ? 1f : n;
                m_FillRect.anchorMin = horizontal ? new Vector2(from, 0f) : new Vector2(0f, from);
                m_FillRect.anchorMax = horizontal ? new Vector2(to, 1f) : new Vector2(1f, to);
            }
            if (m_HandleRect != null)
            {
                float at = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = horizontal ? new Vector2(at, 0f) : new Vector2(0f, at);
                m_HandleRect.anchorMax = horizontal ? new Vector2(at, 1f) : new Vector2(1f, at);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        // No pointer positions here: a drag leaves the value as it is.
        public virtual void OnDrag(PointerEventData eventData) { }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
