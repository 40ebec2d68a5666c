/*
 * Drives a LoopScrollRect list of announcements by acting as both its prefab source and its data
 * source. It spawns AnnouncementItem cells from a pool and fills each one from a ListBank of
 * AnnouncementInfo by row index. Initialize must run first, because it creates the pool, the bank
 * and the scroll binding that every other method uses. RegisterEvent stores the toggle, mark-read
 * and expanded-state callbacks, and these are handed to each cell as it is filled. SetListBank
 * swaps in new data and rebuilds the cells, while RefreshData reapplies the current rows in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 公告頁面滾動列表的 LoopScrollRect 綁定腳本
    /// - 負責公告清單的初始化設定，包含資料來源、預製物來源的綁定
    /// - 管理 AnnouncementItem 的物件池化
    /// - 實作 LoopScrollRect.LoopScrollDataSource 與 LoopScrollRect.LoopScrollPrefabSource 介面
    /// </summary>
    public class AnnouncementLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        #region Constants

        /// <summary>
        /// Number of AnnouncementItem instances handed to the ObjectPool constructor.
        /// </summary>
        private const int ScrollPoolSize = 10;

        #endregion

        #region Inspector

        [SerializeField] private GameObject _announcementItemPrefab;
        [SerializeField] private Transform _itemSpawnTarget;

        #endregion

        #region Fields

        private ListBank<AnnouncementInfo> _infoListBank;
        private Action<AnnouncementInfo> _toggleCallback;
        private Action<AnnouncementInfo> _markReadCallback;
        /// <summary>
        /// Predicate for a row's expanded state; while it is null, ProvideData treats every row as
        /// collapsed.
        /// </summary>
        private Func<AnnouncementInfo, bool> _isExpanded;

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<AnnouncementItem> _infoItemPool;

        #endregion

        #region Public API

        public void Initialize()
        {
            // With no spawn target set in the inspector, pooled cells are parented under this
            // object.
            if (_itemSpawnTarget == null)
                _itemSpawnTarget = transform;
            _infoItemPool = new ObjectPool<AnnouncementItem>(_announcementItemPrefab, ScrollPoolSize, false, _itemSpawnTarget, string.Empty);
            _infoListBank = new ListBank<AnnouncementInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The bank was just created and holds no data, so the scroll starts with zero rows
            // until SetListBank is called.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(Action<AnnouncementInfo> toggle, Action<AnnouncementInfo> markRead, Func<AnnouncementInfo, bool> isExpanded)
        {
            _toggleCallback = toggle;
            _markReadCallback = markRead;
            _isExpanded = isExpanded;
        }

        public void SetListBank(List<AnnouncementInfo> data)
        {
            _infoListBank.SetListBankDatas(data);
            RefillData();
        }

        #endregion

        #region LoopScroll Interface

        /// <summary>
        /// The index is ignored, so every row is built from the same prefab.
        /// </summary>
        public GameObject GetObject(int index) => _infoItemPool.Spawn().gameObject;

        public void ProvideData(Transform transform, int idx)
        {
            var cell = transform.GetComponent<AnnouncementItem>();
            var data = _infoListBank.GetListBankData(idx);
            // Scale is forced back to one on every fill, whether the instance is new or reused
            // from the pool.
            cell.transform.localScale = Vector3.one;
            cell.Initialize(_loopScrollRect);
            // Reads the expanded state from the registered predicate and falls back to false when
            // none was registered.
            cell.ConfigureCell(data, idx, _isExpanded != null && _isExpanded(data));
            // Callbacks are pushed to the cell on each fill, so a callback registered later only
            // reaches a cell on its next fill.
            cell.RegisterEvent(_toggleCallback, _markReadCallback);
        }

        public void ReturnObject(Transform trans)
        {
            var cell = trans.GetComponent<AnnouncementItem>();
            // The cell is reset before it goes back to the pool, so the next ProvideData starts
            // from a cleared cell.
            cell.ResetCell();
            _infoItemPool.Despawn(cell);
        }

        #endregion

        #region Refresh

        public void RefillData()
        {
            // RefillCells rebuilds the rows from the start of the list, which suits a changed
            // list; RefreshData below instead reapplies data to the rows already shown.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>展開/收合/已讀後重新套用現有資料。</summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        #endregion
    }
}
