// Stand-in of FancyScrollView's Scroller: a scroll position in item units, moved by ScrollTo (eased over time) or by
// drags (snapping to the nearest item), reported through OnValueChanged and OnSelectionChanged.
using System;
using EasingCore;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FancyScrollView
{
    public class Scroller : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private RectTransform viewport = default;
        [SerializeField] private ScrollDirection scrollDirection = ScrollDirection.Vertical;
        [SerializeField] private MovementType movementType = MovementType.Elastic;
        [SerializeField] private float scrollSensitivity = 1f;
        [SerializeField] private float snapDuration = 0.3f;
        [SerializeField] private bool draggable = true;

        private Action<float> _onValueChanged;
        private Action<int> _onSelectionChanged;
        private int _totalCount;
        private float _position;
        private bool _dragging;

        // The running ScrollTo, if any.
        private bool _autoScrolling;
        private float _startPosition;
        private float _endPosition;
        private float _duration;
        private float _elapsed;
        private EasingFunction _easing;
        private Action _onComplete;

        public MovementType MovementType { get => movementType; set => movementType = value; }

        public bool Draggable { get => draggable; set => draggable = value; }

        public float Position
        {
            get => _position;
            set
            {
                _autoScrolling = false;
                UpdatePosition(value);
            }
        }

        public void OnValueChanged(Action<float> callback) => _onValueChanged = callback;

        public void OnSelectionChanged(Action<int> callback) => _onSelectionChanged = callback;

        public void SetTotalCount(int totalCount) => _totalCount = totalCount;

        public void ScrollTo(float position, float duration, Ease easing = Ease.OutCubic, Action onComplete = null)
        {
            if (duration <= 0f)
            {
                // A zero duration jumps to the rounded index, and does nothing if that index is
                // out of range, whereas FancyScrollView sets the exact position at once.
                JumpTo(Mathf.RoundToInt(position));
                onComplete?.Invoke();
                return;
            }

            _autoScrolling = true;
            _startPosition = _position;
            _endPosition = NearestEquivalent(position);
            _duration = duration;
            _elapsed = 0f;
            _easing = Easing.Get(easing);
            _onComplete = onComplete;
            UpdateSelection(Mathf.RoundToInt(position));
        }

        public void JumpTo(int index)
        {
            // An index out of range is ignored here, where FancyScrollView throws
            // ArgumentOutOfRangeException.
            if (index < 0 || index > _totalCount - 1) return;
            _autoScrolling = false;
            UpdateSelection(index);
            UpdatePosition(index);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!draggable) return;
            _dragging = true;
            _autoScrolling = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!draggable || !_dragging) return;
            float viewSize = ViewSize;
            if (viewSize <= 0f) return;
            float delta = scrollDirection == ScrollDirection.Horizontal ? -eventData.delta.x : eventData.delta.y;
            UpdatePosition(_position + delta / viewSize * scrollSensitivity);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            _dragging = false;
            // Release always snaps straight to the nearest item: there is no inertia, and snapping
            // cannot be turned off, unlike FancyScrollView.
            ScrollTo(Mathf.Round(_position), snapDuration, Ease.OutCubic);
        }

        private void Update()
        {
            if (!_autoScrolling) return;
            _elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(_elapsed / _duration);
            UpdatePosition(Mathf.LerpUnclamped(_startPosition, _endPosition, _easing(t)));
            if (t < 1f) return;
            _autoScrolling = false;
            var onComplete = _onComplete;
            _onComplete = null;
            onComplete?.Invoke();
        }

        private float ViewSize
        {
            get
            {
                var rect = viewport != null ? viewport : (RectTransform)transform;
                return scrollDirection == ScrollDirection.Horizontal ? rect.rect.width : rect.rect.height;
            }
        }

        // On an unrestricted (looping) list, the copy of the target nearest to the current position.
        private float NearestEquivalent(float position)
        {
            if (movementType != MovementType.Unrestricted || _totalCount <= 0) return position;
            float target = Circular(position);
            float current = Circular(_position);
            float delta = target - current;
            if (delta > _totalCount * 0.5f) delta -= _totalCount;
            if (delta < -_totalCount * 0.5f) delta += _totalCount;
            return _position + delta;
        }

        private float Circular(float position) =>
            _totalCount <= 0 ? position : ((position % _totalCount) + _totalCount) % _totalCount;

        private void UpdatePosition(float position)
        {
            if (movementType != MovementType.Unrestricted)
            {
                // Elastic is clamped the same as Clamped here, so a drag stops at the ends instead
                // of stretching past them and springing back as FancyScrollView's Elastic does.
                position = Mathf.Clamp(position, 0f, Mathf.Max(0, _totalCount - 1));
            }

            _position = position;
            _onValueChanged?.Invoke(_position);
        }

        private void UpdateSelection(int index)
        {
            if (_totalCount <= 0) return;
            int selected = movementType == MovementType.Unrestricted
                ? ((index % _totalCount) + _totalCount) % _totalCount
                : Mathf.Clamp(index, 0, _totalCount - 1);
            _onSelectionChanged?.Invoke(selected);
        }
    }
}
