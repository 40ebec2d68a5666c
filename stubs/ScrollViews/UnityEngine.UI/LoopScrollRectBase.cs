// Stand-in of LoopScrollRect's LoopScrollRectBase: a scroll view that keeps cells only for the items in view, taking them
// from the prefab source as children of the content, placing them along the axis and giving them back when they leave.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Keeps cells only for the items whose lines overlap the view. Each position change clamps the
    /// offset, gives back the cells that left the view, takes new ones from prefabSource, fills and
    /// measures them, and then places the content and the cells itself instead of leaving that to a
    /// layout group. LoopScrollRect copies Unity's ScrollRect and so has inertia, elastic and
    /// unrestricted movement, and scrollbars; this stub has none of these.
    /// </summary>
    public abstract class LoopScrollRectBase : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler,
        IEndDragHandler, IScrollHandler
    {
        public enum ScrollMode
        {
            ToStart,
            JustAppear,
            ToCenter,
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private const float DefaultItemSize = 100f;

        public LoopScrollPrefabSource prefabSource;
        public LoopScrollSizeHelper sizeHelper;
        public int totalCount;

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        // The cells shown, in item order from _firstItem on.
        private readonly List<Transform> _cells = new List<Transform>();
        private int _firstItem;
        // Sizes measured on filled cells, by line, for lists without a size helper.
        private readonly Dictionary<int, float> _measured = new Dictionary<int, float>();
        // How far the view is scrolled from the start of the list, along the axis.
        private float _position;
        private Vector2 _velocity;
        private bool _dragging;
        private readonly HashSet<int> _filled = new HashSet<int>();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// Setting velocity moves nothing in this stub. In LoopScrollRect, as in Unity's
        /// ScrollRect, the content keeps scrolling by its velocity after a drag ends when inertia
        /// is on.
        /// </summary>
        public Vector2 velocity { get => _velocity; set => _velocity = value; }

        /// <summary>1 at the top of the list, 0 at the bottom (Unity's convention).</summary>
        public float verticalNormalizedPosition
        {
            get => IsVertical ? 1f - Normalized : 0f;
            set
            {
                if (IsVertical) SetNormalized(1f - value);
            }
        }

        /// <summary>0 at the left of the list, 1 at the right.</summary>
        public float horizontalNormalizedPosition
        {
            get => IsVertical ? 0f : Normalized;
            set
            {
                if (!IsVertical) SetNormalized(value);
            }
        }

        public Vector2 normalizedPosition => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);

        protected abstract void ProvideData(Transform transform, int index);

        #region Layout

        private bool IsVertical => m_Vertical || !m_Horizontal;

        private int Axis => IsVertical ? 1 : 0;

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        private float ViewSize => ViewRect.rect.size[Axis];

        private GridLayoutGroup Grid => m_Content != null ? m_Content.GetComponent<GridLayoutGroup>() : null;

        // Items per line: the fixed column (or row) count of a grid content, else one.
        private int PerLine
        {
            get
            {
                var grid = Grid;
                if (grid == null) return 1;
                var fixedAlongLine = IsVertical ? GridLayoutGroup.Constraint.FixedColumnCount : GridLayoutGroup.Constraint.FixedRowCount;
                return grid.constraint == fixedAlongLine ? Mathf.Max(1, grid.constraintCount) : 1;
            }
        }

        private int LineCount => totalCount <= 0 ? 0 : (totalCount + PerLine - 1) / PerLine;

        private float Spacing
        {
            get
            {
                if (m_Content == null) return 0f;
                var grid = Grid;
                if (grid != null) return grid.spacing[Axis];
                var group = m_Content.GetComponent<HorizontalOrVerticalLayoutGroup>();
                return group != null ? group.spacing : 0f;
            }
        }

        private float PaddingStart
        {
            get
            {
                var group = m_Content != null ? m_Content.GetComponent<LayoutGroup>() : null;
                if (group == null || group.padding == null) return 0f;
                return IsVertical ? group.padding.top : group.padding.left;
            }
        }

        private float PaddingEnd
        {
            get
            {
                var group = m_Content != null ? m_Content.GetComponent<LayoutGroup>() : null;
                if (group == null || group.padding == null) return 0f;
                return IsVertical ? group.padding.bottom : group.padding.right;
            }
        }

        private float LineSize(int line)
        {
            var grid = Grid;
            if (grid != null) return grid.cellSize[Axis];
            if (sizeHelper != null) return sizeHelper.GetItemsSize(line, line + 1);
            if (_measured.TryGetValue(line, out float size)) return size;
            if (_measured.Count == 0) return DefaultItemSize;
            float sum = 0f;
            foreach (float s in _measured.Values) sum += s;
            return sum / _measured.Count;
        }

        // Distance from the start of the content to the start of a line.
        private float LineStart(int line)
        {
            float start = PaddingStart + line * Spacing;
            if (sizeHelper != null && Grid == null) return start + (line > 0 ? sizeHelper.GetItemsSize(0, line) : 0f);
            for (int l = 0; l < line; l++) start += LineSize(l);
            return start;
        }

        private float ContentSize
        {
            get
            {
                int lines = LineCount;
                return lines == 0 ? PaddingStart + PaddingEnd : LineStart(lines - 1) + LineSize(lines - 1) + PaddingEnd;
            }
        }

        private float MaxPosition => Mathf.Max(0f, ContentSize - ViewSize);

        private float Normalized
        {
            get
            {
                float max = MaxPosition;
                return max <= 0f ? 0f : Mathf.Clamp01(_position / max);
            }
        }

        private void SetNormalized(float value)
        {
            SetPosition(value * MaxPosition);
        }

        #endregion

        #region Cells

        public void RefillCells(int startItem = 0, float contentOffset = 0f)
        {
            ReturnAllCells();
            if (totalCount <= 0)
            {
                SetPosition(0f);
                return;
            }

            startItem = Mathf.Clamp(startItem, 0, totalCount - 1);
            // The second call places the start item again with the sizes measured by the first.
            SetPosition(LineStart(startItem / PerLine) - PaddingStart + contentOffset);
            SetPosition(LineStart(startItem / PerLine) - PaddingStart + contentOffset);
        }

        /// <summary>Fills so that the item endItem places before the last one ends at the end of the view (or, with
        /// alignStart, starts at the start of it).</summary>
        public void RefillCellsFromEnd(int endItem = 0, bool alignStart = false)
        {
            ReturnAllCells();
            if (totalCount <= 0)
            {
                SetPosition(0f);
                return;
            }

            int item = Mathf.Clamp(totalCount - 1 - endItem, 0, totalCount - 1);
            int line = item / PerLine;
            float Position() => alignStart
                ? LineStart(line) - PaddingStart
                : LineStart(line) + LineSize(line) + (line == LineCount - 1 ? PaddingEnd : 0f) - ViewSize;
            // The second call places the item again with the sizes measured by the first.
            SetPosition(Position());
            SetPosition(Position());
        }

        /// <summary>Fills every cell in view again from the data source, after the data or totalCount changed.</summary>
        public void RefreshCells()
        {
            float before = _position;
            UpdateCells();
            for (int i = 0; i < _cells.Count; i++)
            {
                int item = _firstItem + i;
                if (!_filled.Contains(item)) ProvideData(_cells[i], item);
            }
            Layout();
            if (!Mathf.Approximately(before, _position)) m_OnValueChanged.Invoke(normalizedPosition);
        }

        /// <summary>The first item in view, and how far the view has scrolled past its start.</summary>
        public int GetFirstItem(out float offset)
        {
            offset = 0f;
            if (_cells.Count == 0) return -1;
            offset = _position - (LineStart(_firstItem / PerLine) - PaddingStart);
            return _firstItem;
        }

        /// <summary>The last item in view, and how far it reaches past the end of the view.</summary>
        public int GetLastItem(out float offset)
        {
            offset = 0f;
            if (_cells.Count == 0) return -1;
            int last = _firstItem + _cells.Count - 1;
            int line = last / PerLine;
            offset = LineStart(line) + LineSize(line) - (_position + ViewSize);
            return last;
        }

        /// <summary>The content's total size and the position of its start in the view's local space.</summary>
        public void GetVerticalOffsetAndSize(out float totalSize, out float offset)
        {
            totalSize = ContentSize;
            offset = ViewRect.rect.yMax + _position;
        }

        public void ScrollToCell(int index, float speed, float offset = 0f, ScrollMode mode = ScrollMode.ToStart)
        {
            float distance = Mathf.Abs(TargetPosition(index, offset, mode) - _position);
            ScrollToCellWithinTime(index, speed > 0f ? distance / speed : 0f, offset, mode);
        }

        public void ScrollToCellWithinTime(int index, float time, float offset = 0f, ScrollMode mode = ScrollMode.ToStart)
        {
            if (totalCount <= 0 || index < 0 || index >= totalCount) return;
            StopAllCoroutines();
            float target = TargetPosition(index, offset, mode);
            if (time <= 0f || !isActiveAndEnabled)
            {
                SetPosition(target);
                return;
            }
            StartCoroutine(ScrollTo(target, time));
        }

        public virtual void StopMovement()
        {
            _velocity = Vector2.zero;
        }

        /// <summary>Takes the current position as the resting one (nothing is in motion between frames here).</summary>
        protected void UpdatePrevData()
        {
            _velocity = Vector2.zero;
        }

        private float TargetPosition(int index, float offset, ScrollMode mode)
        {
            int line = Mathf.Clamp(index, 0, Mathf.Max(0, totalCount - 1)) / PerLine;
            float start = LineStart(line) - PaddingStart;
            float size = LineSize(line);
            switch (mode)
            {
                case ScrollMode.ToCenter:
                    return start + size * 0.5f - ViewSize * 0.5f + offset;
                case ScrollMode.JustAppear:
                    if (start < _position) return start + offset;
                    if (start + size > _position + ViewSize) return start + size - ViewSize + offset;
                    return _position;
                default:
                    return start + offset;
            }
        }

        private IEnumerator ScrollTo(float target, float time)
        {
            float from = _position;
            float elapsed = 0f;
            while (elapsed < time)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / time);
                SetPosition(Mathf.Lerp(from, target, t * (2f - t)));
                yield return null;
            }
            SetPosition(target);
        }

        private void SetPosition(float position)
        {
            float before = _position;
            _position = position;
            UpdateCells();
            Layout();
            if (!Mathf.Approximately(before, _position)) m_OnValueChanged.Invoke(normalizedPosition);
        }

        // Clamps the position, gives back the cells that left the view and creates those that entered it; the items
        // filled by this call are kept in _filled.
        private void UpdateCells()
        {
            _filled.Clear();
            if (m_Content == null && m_Viewport != null && m_Viewport.childCount > 0)
            {
                m_Content = m_Viewport.GetChild(0) as RectTransform;
            }

            if (m_Content == null || prefabSource == null) return;

            // Sizes measured on filled cells can move the range, so it is settled in a few passes.
            for (int pass = 0; pass < 3; pass++)
            {
                // The position is always held inside the content here, as with the Clamped
                // movement type. LoopScrollRect's default Elastic movement lets a drag pull past
                // either end and then springs back.
                _position = Mathf.Clamp(_position, 0f, MaxPosition);
                VisibleItems(out int first, out int end);

                while (_cells.Count > 0 && (_firstItem < first || _firstItem >= end))
                {
                    ReturnCell(0);
                    _firstItem++;
                }
                while (_cells.Count > 0 && _firstItem + _cells.Count > end)
                {
                    ReturnCell(_cells.Count - 1);
                }

                if (_cells.Count == 0) _firstItem = first;
                bool added = false;
                while (_firstItem > first && AddCell(_firstItem - 1, true))
                {
                    _firstItem--;
                    added = true;
                }
                while (_firstItem + _cells.Count < end && AddCell(_firstItem + _cells.Count, false))
                {
                    added = true;
                }

                if (!added) break;
            }
        }

        // Items whose lines overlap the view.
        private void VisibleItems(out int first, out int end)
        {
            int lines = LineCount;
            first = end = 0;
            if (lines == 0) return;
            float viewStart = _position;
            float viewEnd = _position + Mathf.Max(ViewSize, 1f);
            int firstLine = lines - 1;
            int lastLine = 0;
            float start = PaddingStart;
            float spacing = Spacing;
            for (int l = 0; l < lines; l++)
            {
                float size = LineSize(l);
                if (start + size > viewStart && l < firstLine) firstLine = l;
                if (start < viewEnd) lastLine = l;
                else break;
                start += size + spacing;
            }
            lastLine = Mathf.Max(lastLine, firstLine);
            first = firstLine * PerLine;
            end = Mathf.Min(totalCount, (lastLine + 1) * PerLine);
        }

        // False when the prefab source has no object to give.
        private bool AddCell(int item, bool atStart)
        {
            GameObject go = prefabSource.GetObject(item);
            if (go == null) return false;
            Transform cell = go.transform;
            cell.SetParent(m_Content, false);
            go.SetActive(true);
            if (atStart)
            {
                cell.SetAsFirstSibling();
                _cells.Insert(0, cell);
            }
            else
            {
                cell.SetAsLastSibling();
                _cells.Add(cell);
            }

            ProvideData(cell, item);
            _filled.Add(item);
            Measure(cell, item);
            return true;
        }

        private void Measure(Transform cell, int item)
        {
            if (sizeHelper != null || Grid != null || !(cell is RectTransform rect)) return;
            float size = LayoutUtility.GetPreferredSize(rect, Axis);
            if (size <= 0f) size = rect.rect.size[Axis];
            int line = item / PerLine;
            _measured[line] = _measured.TryGetValue(line, out float known) ? Mathf.Max(known, size) : size;
        }

        private void ReturnCell(int index)
        {
            Transform cell = _cells[index];
            _cells.RemoveAt(index);
            if (cell != null) prefabSource?.ReturnObject(cell);
        }

        private void ReturnAllCells()
        {
            StopAllCoroutines();
            while (_cells.Count > 0) ReturnCell(_cells.Count - 1);
            _firstItem = 0;
            _measured.Clear();
        }

        // Places the content at the scroll position and each cell at its line's start, as the layout group would.
        private void Layout()
        {
            if (m_Content == null) return;
            var startEdge = IsVertical ? RectTransform.Edge.Top : RectTransform.Edge.Left;
            m_Content.SetInsetAndSizeFromParentEdge(startEdge, -_position, ContentSize);

            var grid = Grid;
            int perLine = PerLine;
            for (int i = 0; i < _cells.Count; i++)
            {
                if (!(_cells[i] is RectTransform cell)) continue;
                int item = _firstItem + i;
                int line = item / perLine;
                cell.SetInsetAndSizeFromParentEdge(startEdge, LineStart(line), LineSize(line));
                if (grid != null)
                {
                    var crossEdge = IsVertical ? RectTransform.Edge.Left : RectTransform.Edge.Top;
                    int cross = 1 - Axis;
                    float crossPadding = IsVertical ? grid.padding.left : grid.padding.top;
                    cell.SetInsetAndSizeFromParentEdge(crossEdge,
                        crossPadding + (item % perLine) * (grid.cellSize[cross] + grid.spacing[cross]), grid.cellSize[cross]);
                }
            }
        }

        #endregion

        #region Input

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            _velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            // Every pointer button starts a drag in this stub. Unity's ScrollRect ignores any
            // button but the left one.
            StopAllCoroutines();
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging) return;
            // The raw screen-pixel delta is used here, so canvas scaling is ignored. Unity's
            // ScrollRect converts the pointer into the view's local space before it moves the
            // content.
            float delta = IsVertical ? eventData.delta.y : -eventData.delta.x;
            SetPosition(_position + delta);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            _dragging = false;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            float delta = IsVertical ? -data.scrollDelta.y : data.scrollDelta.x;
            StopAllCoroutines();
            SetPosition(_position + delta * m_ScrollSensitivity);
        }

        #endregion
    }
}
