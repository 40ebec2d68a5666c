/*
 * A snapping menu of five items built on Awake from the serialized sprites. Scroller movement
 * feeds the cells' animation positions. Taps go through SelectCell, which scrolls to the item,
 * while snap results come in from the scroller. UpdateSelection accepts a change only when a drag
 * has begun or SelectCell has set the click flag. It then stores the index in the shared context,
 * refreshes the cells, and calls the registered callback with dragging turned off during the call.
 */
using FancyScrollView;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Utility
{
    public class SequentialsMenuScrollView : FancyScrollView<MenuItem, Context>, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] private Scroller _scroller = null;
        [SerializeField] private GameObject _cellPrefab = null;
        
        [SerializeField] private List<Sprite> _itemSprite = new List<Sprite>();

        private Action<MenuItem, int> _onSelectionChanged;

        private bool _isDrag = false;
        private bool _isClick = false;

        private void Awake()
        {
            MenuItem[] items =
            Enumerable.Range(0, 5)
            .Select(i => new MenuItem(i, _itemSprite[i])).ToArray();

            UpdateData(items);
            SelectCell(0);
        }

        public void UpdateData(IList<MenuItem> items)
        {
            UpdateContents(items);
            _scroller.SetTotalCount(items.Count);
        }

        public void SelectCell(int index)
        {
            // Out-of-range indexes and the current selection are ignored without scrolling.
            if (index < 0 || index >= ItemsSource.Count || index == Context.SelectedIndex)
            {
                return;
            }
            // Set before UpdateSelection so that the click is accepted there.
            _isClick = true;
            UpdateSelection(index);
            _scroller.ScrollTo(index, 0.35f, EasingCore.Ease.OutCubic);
        }

        public void OnSelectionChanged(Action<MenuItem, int> callback)
        {
            _onSelectionChanged = callback;
        }

        protected override GameObject CellPrefab => _cellPrefab;

        protected override void Initialize()
        {
            base.Initialize();

            // Cell button clicks route through SelectCell, so they scroll as well as select.
            Context.OnCellClicked = SelectCell;

            _scroller.OnValueChanged(UpdatePosition);
            _scroller.OnSelectionChanged(UpdateSelection);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (_isDrag == true)
            {
                return;
            }
            _isDrag = true;
        }

        void UpdateSelection(int index)
        {
            // Selection events without a preceding drag or click are ignored.
            if (!_isDrag && !_isClick) return;

            if (Context.SelectedIndex == index)
            {
                return;
            }
            _scroller.Draggable = false;
            Context.SelectedIndex = index;
            Refresh();
            _isClick = false;
            _isDrag = false;
            // An exception in the callback is logged, and dragging is still turned back on
            // afterwards.
            try
            {
                _onSelectionChanged?.Invoke(ItemsSource[index], index);
            }
            catch
            {
                UnityEngine.Debug.LogError($"TurnTable Failed:{index}");
            }
            _scroller.Draggable = true;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        public int GetSelectedIndex()
        {
            return Context.SelectedIndex;
        }
    }
}
