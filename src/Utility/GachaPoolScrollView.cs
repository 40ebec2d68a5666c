/*
 * Wraps a FancyScrollView list of pools. UpdateData loads the items and sets looping, and
 * SelectCell and its next/previous wrappers change the selection and scroll to it. UpdateSelection
 * handles those calls, cell clicks and the scroller's own snapping: it records the index,
 * refreshes the cells and reports the index through the callback set by OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using FancyScrollView;
using UnityEngine;
using Utility.Localization;

namespace Utility
{
    public class GachaPoolScrollView : FancyScrollView<GachaPoolItemData, Context>
    {
        [SerializeField] private Scroller _scroller;
        [SerializeField] private GameObject _cellPrefab;
        private Action<int> _onSelectionChanged;

        protected override GameObject CellPrefab => _cellPrefab;

        public void UpdateData(IList<GachaPoolItemData> items)
        {
            // Looping and unrestricted movement apply only with two or more items; a single item
            // or an empty list is clamped.
            var canLoop = items.Count > 1;
            loop = canLoop;
            _scroller.MovementType = canLoop ? MovementType.Unrestricted : MovementType.Clamped;
            UpdateContents(items);
            _scroller.SetTotalCount(items.Count);
        }

        public void OnSelectionChanged(Action<int> callback)
        {
            _onSelectionChanged = callback;
        }

        public void RefreshVisibleCells()
        {
            Refresh();
        }

        public void SelectNextCell()
        {
            SelectCell(Context.SelectedIndex + 1);
        }

        public void SelectPrevCell()
        {
            SelectCell(Context.SelectedIndex - 1);
        }

        public void SelectCell(int index)
        {
            // Out-of-range and repeated indices are ignored. Next on the last item stops there,
            // even when looping is on.
            if (index < 0 || index >= ItemsSource.Count || index == Context.SelectedIndex)
            {
                return;
            }

            // The selection updates before the 0.35 s scroll starts, so the callback fires at
            // once.
            UpdateSelection(index);
            _scroller.ScrollTo(index, 0.35f);
        }

        protected override void Initialize()
        {
            base.Initialize();

            Context.OnCellClicked = SelectCell;
            Context.CellInterval = cellInterval;

            // The scroller's position drives cell layout, and its snap target feeds the same
            // UpdateSelection.
            _scroller.OnValueChanged(UpdatePosition);
            _scroller.OnSelectionChanged(UpdateSelection);
        }

        private void UpdateSelection(int index)
        {
            // Repeated reports of the current index neither refresh the cells nor invoke the
            // callback.
            if (Context.SelectedIndex == index)
            {
                return;
            }

            Context.SelectedIndex = index;
            Refresh();
            _onSelectionChanged?.Invoke(index);
        }

    }
}
