/*
 * Runs a FancyScrollView list of SkinItemData cells driven by a Scroller. UpdateData loads the
 * items and gives the scroller their count. Cell clicks, scroller snapping and the next/previous
 * steps all lead to UpdateSelection. It stores the index in the shared Context, refreshes the
 * cells and notifies the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FancyScrollView;
using UnityEngine;
using EasingCore;

namespace Utility
{
    public class SkinScrollView : FancyScrollView<SkinItemData, Context>
    {
        [SerializeField] private Scroller _scroller;
        [SerializeField] private GameObject _cellPrefab;

        private Action<int> _onSelectionChanged;
        private const float ScrollDuration = 0.35f;

        protected override GameObject CellPrefab => _cellPrefab;

        /// <summary>
        /// 更新資料
        /// </summary>
        /// <param name="items">資料</param>
        public void UpdateData(IList<SkinItemData> items)
        {
            UpdateContents(items);
            _scroller.SetTotalCount(items.Count);
        }

        public void OnSelectionChanged(Action<int> callback)
        {
            _onSelectionChanged = callback;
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
            // Out-of-range or unchanged indices are ignored, so stepping past either end does
            // nothing.
            if (index < 0 || index >= ItemsSource.Count || index == Context.SelectedIndex)
                return;

            // Selection is applied before scrolling starts. When the scroller later reports the
            // same index, UpdateSelection's equality check ignores it, so the callback fires once.
            UpdateSelection(index);
            _scroller.ScrollTo(index, ScrollDuration, Ease.OutCubic);
        }

        protected override void Initialize()
        {
            base.Initialize();
            Context.OnCellClicked = SelectCell;
            _scroller.OnValueChanged(UpdatePosition);
            _scroller.OnSelectionChanged(UpdateSelection);
        }

        private void UpdateSelection(int index)
        {
            if (Context.SelectedIndex == index)
                return;

            Context.SelectedIndex = index;
            Refresh();
            _onSelectionChanged?.Invoke(index);
        }
    }
}
