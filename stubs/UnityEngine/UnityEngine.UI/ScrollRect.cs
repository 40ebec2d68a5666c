// Stand-in of Unity's ScrollRect (UI): normalized positions computed from the content and viewport rects; content moves by
// drags, scrolls and inertia; onValueChanged is raised in LateUpdate when the content has moved.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Scrolls by moving content.anchoredPosition, with normalized positions derived from the
    /// content's world corners seen in the viewport's space, and reports each move from LateUpdate
    /// to the scrollbars and onValueChanged.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_Elasticity = 0.1f;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private float m_DecelerationRate = 0.135f;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private Scrollbar m_HorizontalScrollbar;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        private Vector2 _velocity;
        private bool _dragging;
        private Vector2 _prevPosition;

        protected ScrollRect() { }

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float elasticity { get => m_Elasticity; set => m_Elasticity = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Vector2 velocity { get => _velocity; set => _velocity = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set
            {
                SetNormalizedPosition(value.x, 0);
                SetNormalizedPosition(value.y, 1);
            }
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        private void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        // The view's and the content's extents along an axis, in the view's local space.
        private void GetExtents(int axis, out float viewMin, out float viewMax, out float contentMin, out float contentMax)
        {
            var view = viewRect;
            var r = view.rect;
            viewMin = axis == 0 ? r.xMin : r.yMin;
            viewMax = axis == 0 ? r.xMax : r.yMax;
            if (m_Content == null)
            {
                contentMin = viewMin;
                contentMax = viewMax;
                return;
            }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            contentMin = float.MaxValue;
            contentMax = float.MinValue;
            foreach (var corner in corners)
            {
                Vector3 p = view.InverseTransformPoint(corner);
                float v = axis == 0 ? p.x : p.y;
                contentMin = Mathf.Min(contentMin, v);
                contentMax = Mathf.Max(contentMax, v);
            }
        }

        private float GetNormalizedPosition(int axis)
        {
            GetExtents(axis, out var viewMin, out var viewMax, out var contentMin, out var contentMax);
            float hidden = (contentMax - contentMin) - (viewMax - viewMin);
            if (hidden <= 0f) return viewMin > contentMin + 0.001f ? 1f : 0f;
            return (viewMin - contentMin) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            GetExtents(axis, out var viewMin, out var viewMax, out var contentMin, out var contentMax);
            float hidden = (contentMax - contentMin) - (viewMax - viewMin);
            // Unlike Unity, setting a position does not zero the velocity on that axis, so inertia
            // keeps running after it.
            float delta = (viewMin - value * hidden) - contentMin;
            if (Mathf.Abs(delta) <= 0.001f) return;
            MoveContent(axis == 0 ? new Vector2(delta, 0f) : new Vector2(0f, delta), viewRect);
        }

        // Moves the content by a delta given in the space of 'space' (null: the content's parent space).
        private void MoveContent(Vector2 delta, Transform space)
        {
            Vector3 d = delta;
            if (space != null)
            {
                d = space.TransformVector(d);
                var parent = m_Content.parent;
                if (parent != null) d = parent.InverseTransformVector(d);
            }
            m_Content.anchoredPosition = m_Content.anchoredPosition + new Vector2(d.x, d.y);
        }

        public virtual void StopMovement() => _velocity = Vector2.zero;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            if (m_Content != null) _prevPosition = m_Content.anchoredPosition;
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            _dragging = false;
            _velocity = Vector2.zero;
            base.OnDisable();
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            float dt = Time.unscaledDeltaTime;
            // Velocity comes only from the velocity setter, since drags never measure it as in
            // Unity; Elastic content snaps back as with Clamped rather than easing back with
            // SmoothDamp, and only while inertia runs.
            if (!_dragging && m_Inertia && _velocity.sqrMagnitude > 0f && dt > 0f)
            {
                var v = new Vector2(m_Horizontal ? _velocity.x : 0f, m_Vertical ? _velocity.y : 0f);
                m_Content.anchoredPosition = m_Content.anchoredPosition + v * dt;
                v *= Mathf.Pow(m_DecelerationRate, dt);
                _velocity = v.magnitude < 1f ? Vector2.zero : v;
                if (m_MovementType != MovementType.Unrestricted) ClampToBounds();
            }
            var position = m_Content.anchoredPosition;
            // Only a change of anchoredPosition fires the event; Unity also fires it when the
            // content or view bounds change.
            if (position.x != _prevPosition.x || position.y != _prevPosition.y)
            {
                _prevPosition = position;
                var n = normalizedPosition;
                // Only the scrollbar values are set; Unity also resizes the handles.
                if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(n.x);
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(n.y);
                m_OnValueChanged.Invoke(n);
            }
        }

        private void ClampToBounds()
        {
            for (int axis = 0; axis < 2; axis++)
            {
                float n = GetNormalizedPosition(axis);
                if (n < 0f || n > 1f)
                {
                    SetNormalizedPosition(Mathf.Clamp01(n), axis);
                    _velocity = axis == 0 ? new Vector2(0f, _velocity.y) : new Vector2(_velocity.x, 0f);
                }
            }
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => _velocity = Vector2.zero;

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || m_Content == null) return;
            // The screen-pixel delta goes into anchoredPosition unconverted, so canvas scale is
            // ignored, and Elastic adds no rubber-band resistance, both unlike Unity.
            var d = new Vector2(m_Horizontal ? eventData.delta.x : 0f, m_Vertical ? eventData.delta.y : 0f);
            MoveContent(d, null);
            if (m_MovementType == MovementType.Clamped) ClampToBounds();
        }

        public virtual void OnEndDrag(PointerEventData eventData) => _dragging = false;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            var delta = data.scrollDelta;
            // Unlike Unity, a vertical-only view does not turn horizontal wheel input into
            // vertical scrolling.
            delta.y *= -1f;
            var d = new Vector2(m_Horizontal ? delta.x : 0f, m_Vertical ? delta.y : 0f) * m_ScrollSensitivity;
            MoveContent(d, null);
            if (m_MovementType == MovementType.Clamped) ClampToBounds();
        }
    }
}
