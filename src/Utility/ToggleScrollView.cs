/*
 * Page indicator row for the picture carousel. It receives entries from the picture view through
 * OnToggleComplete or ResetToggles and builds one ToggleInfo per picture, up to 20. Selection from
 * SelectCell or from the scroller only updates Context and redraws; nothing calls back into the
 * picture view.
 */
using System;
using System.Collections.Generic;
using FancyScrollView;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class ToggleScrollView : FancyScrollView<ToggleInfo, Context>
    {
        [SerializeField] private Scroller _scroller;

        [SerializeField] private GameObject _cellPrefab;
        /// <summary>
        /// Matches the picture view's cap of 20, so toggle i lines up with page i.
        /// </summary>
        private int _limitCount = 20;
        
        private ListBank<SequentialsPictureInfo> _listBank;
        protected override GameObject CellPrefab => _cellPrefab;
        private List<ToggleInfo> _togglesInfo;
        private ToggleGroup _toggleGroup;

        #region 初始化
        void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="items"></param>
        public void UpdateData(IList<ToggleInfo> items)
        {
            UpdateContents(items);
            _scroller.SetTotalCount(items.Count);
        }

        /// <summary>
        /// 选中Cell
        /// </summary>
        /// <param name="index"></param>
        public void SelectCell(int index)
        {
            // Same guard as the picture view, so a repeat index does nothing; the scroll takes 0.5
            // seconds.
            if (index < 0 || index >= ItemsSource.Count || index == Context.SelectedIndex)
            {
                return;
            }

            UpdateSelection(index);
            _scroller.ScrollTo(index, 0.5f, EasingCore.Ease.InQuad);
        }

        public void ResetToggles()
        {
            // Selects 0 against the current items before rebuilding an empty toggle list from the
            // cleared bank.
            _listBank.InitListBankDataList();
            SelectCell(0);

            SetTogglesInfo();
            UpdateData(_togglesInfo);
        }

        public void OnToggleComplete(List<SequentialsPictureInfo> infos)
        {
            _listBank.SetListBankDatas(infos);
            
            SetTogglesInfo();
            UpdateData(_togglesInfo);
        }
        #endregion 初始化

        protected override void Initialize()
        {
            base.Initialize();

            if (initialized)
            {
                return;
            }

            _listBank = new ListBank<SequentialsPictureInfo>();

            // Passed into every ToggleInfo; GetComponent returns null when this object has no
            // ToggleGroup.
            _toggleGroup = GetComponent<ToggleGroup>();
            
            _scroller.OnValueChanged(UpdatePosition);
            _scroller.OnSelectionChanged(UpdateSelection);
            

            initialized = true;
        }

        private void SetTogglesInfo()
        {
            _togglesInfo = new List<ToggleInfo>();
            
            // Each entry's pic_info must be non-null, since its Count is read without a check.
            foreach (var sequentialsPictureInfo in _listBank.LoopListBankDatas)
            {
                for (int i = 0; i < sequentialsPictureInfo.pic_info.Count; i++)
                {
                    if (_togglesInfo.Count < _limitCount)
                    {
                        // IDs run on across entries, so each toggle's ID matches its page index.
                        _togglesInfo.Add(new ToggleInfo(_togglesInfo.Count, _toggleGroup));
                    }
                }
            }
        }

        void UpdateSelection(int index)
        {
            // Unlike the picture view, selection here starts no countdown and raises no callback.
            if (Context.SelectedIndex == index)
            {
                return;
            }

            Context.SelectedIndex = index;
            Refresh();
        }
    }
}
