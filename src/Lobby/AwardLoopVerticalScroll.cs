/*
 * Feeds a LoopScrollRect with reward rows: the rows live in a ListBank, the cells come from a pool
 * of BattlePassAwardItem objects, and the scroll asks this class for cells and data by index.
 * Initialization must run first to build the pool and the bank and to hook up the scroll;
 * SetListBank then swaps the data and refills. Tip requests from cells are passed on through
 * OpenTip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Other;
using Object = UnityEngine.Object;

namespace Lobby
{
    public class AwardLoopVerticalScroll : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public Action<RectTransform, string> OpenTip;

        [SerializeField, FormerlySerializedAs("InboxItem")]
        private GameObject _inboxItem;

        [SerializeField, FormerlySerializedAs("ItemSpawnTarget")]
        private Transform _itemSpawnTarget;

        private ListBank<BattlePassAwardItemInfo> _infoListBank;
        
        private LoopScrollRect _loopScrollRect;
        
        private ObjectPool<BattlePassAwardItem> _infoItemPool;

        /// <summary>
        /// InboxItem池大小
        /// </summary>
        private const int PoolStartSize = 10;

        public void Initialization()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            // Pool of 10 cells parented under _itemSpawnTarget; each new cell is set up by
            // OnCreateItem.
            _infoItemPool = new ObjectPool<BattlePassAwardItem>(_inboxItem, PoolStartSize, false, _itemSpawnTarget,
                "", _ => OnCreateItem(_));

            _infoListBank = new ListBank<BattlePassAwardItemInfo>();

            _loopScrollRect = GetComponent<LoopScrollRect>();
            // Registers this object as both cell factory and data source, then builds cells for
            // the still-empty list.
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();

            _loopScrollRect.RefillCells();
        }

        public void SetListBank(List<BattlePassAwardItemInfo> battlePassItemInfos)
        {
            _infoListBank.SetListBankDatas(battlePassItemInfos);

            RefillData();
        }

        /// <summary>
        /// The index is ignored; any pooled cell can show any row, because ProvideData assigns its
        /// data.
        /// </summary>
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<BattlePassAwardItem>();
            var info = _infoListBank.GetListBankData(idx);

            item.SetData(info);
            item.Refresh();
        }

        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<BattlePassAwardItem>();

            // Cells leaving the view go back to the pool instead of being destroyed.
            _infoItemPool.Despawn(item);
        }

        /// <summary>
        /// RefillData rebuilds the cells after the count changes, while RefreshData re-provides
        /// data to the existing cells.
        /// </summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        void OnCreateItem(BattlePassAwardItem item)
        {
            item.Initialization(_loopScrollRect);
            // Cell tip requests go through OnOpenTip, which reads OpenTip at call time, so a
            // handler assigned later still takes effect.
            item.OpenTip = OnOpenTip;
        }

        private void OnOpenTip(RectTransform cell, string tipText)
        {
            OpenTip?.Invoke(cell, tipText);
        }
    }
}
