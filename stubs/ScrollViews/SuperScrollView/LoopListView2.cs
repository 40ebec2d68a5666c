// Stand-in of SuperScrollView's LoopListView2: a top-to-bottom list over the ScrollRect on its object that asks the
// project for the items in view, places them in the content, and recycles the items that leave the view.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperScrollView
{
    /// <summary>
    /// No item snapping and no arrangement but top to bottom are offered, whereas SuperScrollView
    /// can snap items to the view and lay them out in four directions.
    /// </summary>
    public class LoopListView2 : MonoBehaviour, IBeginDragHandler, IEndDragHandler
    {
        private const float DefaultItemSize = 100f;

        [SerializeField] private List<ItemPrefabConfData> mItemPrefabDataList = new List<ItemPrefabConfData>();

        private readonly List<LoopListViewItem2> _shown = new List<LoopListViewItem2>();
        private readonly Dictionary<string, ItemPrefabConfData> _prefabs = new Dictionary<string, ItemPrefabConfData>();
        private readonly Dictionary<string, Stack<LoopListViewItem2>> _pools = new Dictionary<string, Stack<LoopListViewItem2>>();
        // Item sizes (with their gap) by index; NaN until the item has been shown.
        private readonly List<float> _sizes = new List<float>();
        private Func<LoopListView2, int, LoopListViewItem2> _onGetItemByIndex;
        private ScrollRect _scrollRect;
        private int _firstIndex;
        private float _lastPosition;

        public bool mListViewInited { get; private set; }

        public ScrollRect ScrollRect => _scrollRect != null ? _scrollRect : _scrollRect = GetComponent<ScrollRect>();

        public RectTransform ContainerTrans => ScrollRect != null ? ScrollRect.content : null;

        public bool IsDraging { get; private set; }

        public List<LoopListViewItem2> ItemList => _shown;

        public int ShownItemCount => _shown.Count;

        private RectTransform ViewRect =>
            ScrollRect != null && ScrollRect.viewport != null ? ScrollRect.viewport : (RectTransform)transform;

        public void InitListView(int itemTotalCount, Func<LoopListView2, int, LoopListViewItem2> onGetItemByIndex)
        {
            _onGetItemByIndex = onGetItemByIndex;
            foreach (var data in mItemPrefabDataList)
            {
                if (data?.mItemPrefab == null) continue;
                _prefabs[data.mItemPrefab.name] = data;
                // A template placed in the scene stays hidden.
                if (data.mItemPrefab.scene.IsValid()) data.mItemPrefab.SetActive(false);
            }

            mListViewInited = true;
            SetListItemCount(itemTotalCount, true);
        }

        /// <summary>An item made from the template of that name, taken from its pool when one is free.</summary>
        public LoopListViewItem2 NewListViewItem(string itemPrefabName)
        {
            if (_pools.TryGetValue(itemPrefabName, out var pool) && pool.Count > 0)
            {
                var pooled = pool.Pop();
                pooled.gameObject.SetActive(true);
                return pooled;
            }

            ItemPrefabConfData data = FindPrefab(itemPrefabName);
            if (data == null)
            {
                Debug.LogError($"[LoopListView2] no item prefab named {itemPrefabName}");
                return null;
            }

            GameObject go = Instantiate(data.mItemPrefab, ContainerTrans, false);
            go.name = itemPrefabName;
            go.SetActive(true);
            var item = go.GetComponent<LoopListViewItem2>() ?? go.AddComponent<LoopListViewItem2>();
            item.ItemPrefabName = itemPrefabName;
            item.ParentListView = this;
            return item;
        }

        public void SetListItemCount(int itemCount, bool resetPos = true)
        {
            // A negative count gives an empty list here, whereas SuperScrollView treats a negative
            // item count such as -1 as an endless list.
            itemCount = Mathf.Max(0, itemCount);
            while (_sizes.Count > itemCount) _sizes.RemoveAt(_sizes.Count - 1);
            while (_sizes.Count < itemCount) _sizes.Add(float.NaN);
            if (resetPos) ScrollRect?.StopMovement();
            UpdateItems(resetPos ? 0f : ReadPosition());
        }

        /// <summary>Asks the project again for every item in view.</summary>
        public void RefreshAllShownItem()
        {
            for (int i = 0; i < _shown.Count; i++)
            {
                Recycle(_shown[i]);
                _shown[i] = GetItem(_firstIndex + i);
            }
            UpdateItems(ReadPosition());
        }

        /// <summary>Scrolls so that the item starts offset below the top of the view.</summary>
        public void MovePanelToItemIndex(int itemIndex, float offset)
        {
            if (_sizes.Count == 0) return;
            ScrollRect?.StopMovement();
            itemIndex = Mathf.Clamp(itemIndex, 0, _sizes.Count - 1);
            UpdateItems(ItemStart(itemIndex) - offset);
            // Items measured on the way can move the target; place it once more with their sizes.
            UpdateItems(ItemStart(itemIndex) - offset);
        }

        public void OnItemSizeChanged(int itemIndex)
        {
            int i = itemIndex - _firstIndex;
            if (i < 0 || i >= _shown.Count) return;
            Measure(_shown[i], itemIndex);
            Layout(ReadPosition());
        }

        public LoopListViewItem2 GetShownItemByIndex(int index)
        {
            return index >= 0 && index < _shown.Count ? _shown[index] : null;
        }

        public void OnBeginDrag(PointerEventData eventData) => IsDraging = true;

        public void OnEndDrag(PointerEventData eventData) => IsDraging = false;

        private void Update()
        {
            if (!mListViewInited || ContainerTrans == null) return;
            float position = ReadPosition();
            if (!Mathf.Approximately(position, _lastPosition)) UpdateItems(position);
        }

        private ItemPrefabConfData FindPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var data)) return data;
            // A template not listed is looked for by name among the content's children.
            Transform found = ContainerTrans != null ? ContainerTrans.Find(name) : null;
            if (found == null) return null;
            found.gameObject.SetActive(false);
            data = new ItemPrefabConfData { mItemPrefab = found.gameObject };
            _prefabs[name] = data;
            return data;
        }

        private float SizeOf(int index)
        {
            float size = _sizes[index];
            if (!float.IsNaN(size)) return size;
            // An item not yet shown is estimated as the mean of the measured sizes, or 100 before
            // any is measured, where SuperScrollView uses a default size taken from its templates.
            float sum = 0f;
            int known = 0;
            foreach (float s in _sizes)
            {
                if (float.IsNaN(s)) continue;
                sum += s;
                known++;
            }
            return known > 0 ? sum / known : DefaultItemSize;
        }

        private float ItemStart(int index)
        {
            float start = 0f;
            for (int i = 0; i < index; i++) start += SizeOf(i);
            return start;
        }

        private float ContentSize => ItemStart(_sizes.Count);

        private float ViewSize => ViewRect.rect.height;

        // How far the content's top is scrolled above the view's top.
        private float ReadPosition()
        {
            var content = ContainerTrans;
            if (content == null) return 0f;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            return ViewRect.InverseTransformPoint(corners[1]).y - ViewRect.rect.yMax;
        }

        private void UpdateItems(float position)
        {
            if (ContainerTrans == null || _onGetItemByIndex == null) return;
            // Sizes measured on new items can move the range, so it is settled in a few passes.
            for (int pass = 0; pass < 3; pass++)
            {
                position = Mathf.Clamp(position, 0f, Mathf.Max(0f, ContentSize - ViewSize));
                VisibleRange(position, out int first, out int end);

                while (_shown.Count > 0 && (_firstIndex < first || _firstIndex >= end))
                {
                    Recycle(_shown[0]);
                    _shown.RemoveAt(0);
                    _firstIndex++;
                }
                while (_shown.Count > 0 && _firstIndex + _shown.Count > end)
                {
                    Recycle(_shown[_shown.Count - 1]);
                    _shown.RemoveAt(_shown.Count - 1);
                }

                if (_shown.Count == 0) _firstIndex = first;
                bool added = false;
                while (_firstIndex > first)
                {
                    _firstIndex--;
                    _shown.Insert(0, GetItem(_firstIndex));
                    added = true;
                }
                while (_firstIndex + _shown.Count < end)
                {
                    _shown.Add(GetItem(_firstIndex + _shown.Count));
                    added = true;
                }

                if (!added) break;
            }

            Layout(Mathf.Clamp(position, 0f, Mathf.Max(0f, ContentSize - ViewSize)));
        }

        private void VisibleRange(float position, out int first, out int end)
        {
            first = end = 0;
            int count = _sizes.Count;
            if (count == 0) return;
            float viewEnd = position + Mathf.Max(ViewSize, 1f);
            float start = 0f;
            first = count - 1;
            for (int i = 0; i < count; i++)
            {
                float size = SizeOf(i);
                if (start + size > position && i < first) first = i;
                if (start >= viewEnd) break;
                end = i + 1;
                start += size;
            }
            end = Mathf.Max(end, first + 1);
        }

        private LoopListViewItem2 GetItem(int index)
        {
            LoopListViewItem2 item = _onGetItemByIndex(this, index);
            if (item == null)
            {
                _sizes[index] = 0f;
                return null;
            }
            item.ItemIndex = index;
            item.ParentListView = this;
            Measure(item, index);
            return item;
        }

        private void Measure(LoopListViewItem2 item, int index)
        {
            RectTransform rect = item.CachedRectTransform;
            float size = LayoutUtility.GetPreferredSize(rect, 1);
            if (size <= 0f) size = rect.rect.height;
            float padding = _prefabs.TryGetValue(item.ItemPrefabName ?? string.Empty, out var data) ? data.mPadding : 0f;
            _sizes[index] = size + padding;
        }

        private void Recycle(LoopListViewItem2 item)
        {
            if (item == null) return;
            item.ItemIndex = -1;
            item.gameObject.SetActive(false);
            string name = item.ItemPrefabName ?? string.Empty;
            if (!_pools.TryGetValue(name, out var pool)) _pools[name] = pool = new Stack<LoopListViewItem2>();
            pool.Push(item);
        }

        // Places the content at the scroll position and each shown item at its start, top to bottom.
        private void Layout(float position)
        {
            var content = ContainerTrans;
            if (content == null) return;
            content.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, -position, ContentSize);
            _lastPosition = ReadPosition();
            float start = ItemStart(_firstIndex);
            for (int i = 0; i < _shown.Count; i++)
            {
                var item = _shown[i];
                float size = SizeOf(_firstIndex + i);
                if (item == null)
                {
                    start += size;
                    continue;
                }
                float padding = _prefabs.TryGetValue(item.ItemPrefabName ?? string.Empty, out var data) ? data.mPadding : 0f;
                item.CachedRectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, start, size - padding);
                start += size;
            }
        }
    }
}
