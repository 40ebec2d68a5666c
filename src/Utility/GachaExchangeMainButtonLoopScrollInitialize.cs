/*
 * Feeds a LoopScrollRect with GachaExchangeMainButton entries, one per row, reusing pooled
 * GachaExchangeMainButtonCell objects. Initialize must run before the other members. It builds the
 * pool, creates a new bank, attaches this component to the LoopScrollRect on the same GameObject
 * as prefab and data source, and fills the view from the bank's length. SetListBank replaces the
 * entries and refills. The scroll rect then calls GetObject for a row object, ProvideData to bind
 * entry idx, and ReturnObject to give the object back to the pool.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;
using UnityEngine.UI;
using UnityEngine;
using Utility.Other;
using Utility.Event;
using Utility;
using PolyAndCode.UI;
using Utility.Localization;
using Cysharp.Threading.Tasks;
using SuperScrollView;

namespace Utility
{
    public class GachaExchangeMainButtonLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        [SerializeField] private GameObject _announcementItem;
        [SerializeField] private Transform _itemSpawnTarget;

        const int POOL_INITIAL_SIZE = 10;

        /// <summary>
        /// Initialize replaces this instance, so entries stored here before Initialize do not
        /// survive.
        /// </summary>
        private ListBank<GachaExchangeMainButton> _infoListBank = new ListBank<GachaExchangeMainButton>();
        private List<GachaExchangeMainButton> _infoList = new List<GachaExchangeMainButton>();

        private Action<GachaExchangeMainButton, Transform> _showDetailCallback;
        private Action<Transform> _deleteCallback;
        private Action<Transform> _awardGetCallback;

        private LoopScrollRect _loopScrollRect;

        private ObjectPool<GachaExchangeMainButtonCell> _infoItemPool;

        public void Initialize()
        {
            if (_itemSpawnTarget == null)
            {
                // With no spawn target set in the Inspector, spawned cells are parented under this
                // object.
                _itemSpawnTarget = transform;
            }
            _infoItemPool = new ObjectPool<GachaExchangeMainButtonCell>(
                _announcementItem,
                POOL_INITIAL_SIZE,
                false,
                _itemSpawnTarget
            );

            _infoListBank = new ListBank<GachaExchangeMainButton>();
            _infoList = new List<GachaExchangeMainButton>();

            // The LoopScrollRect must be on this GameObject; a missing one throws on the next
            // line.
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(Action<GachaExchangeMainButton, Transform> detail)
        {
            _showDetailCallback = detail;
        }

        public void SetListBank(List<GachaExchangeMainButton> data)
        {
            _infoListBank.SetListBankDatas(data);

            RefillData();
        }

        public GameObject GetObject(int index)
        {
            // The row index is unused because the content is bound later in ProvideData.
            return _infoItemPool.Spawn(true).gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var ins = transform.GetComponent<GachaExchangeMainButtonCell>();
            var data = _infoListBank.GetListBankData(idx);
            // This runs on every bind, but the cell's own flag lets only the first call add the
            // click listener and subscribe.
            ins.Initialize(_loopScrollRect);
            ins.ConfigureCell(data, idx);
            // This passes the callback stored by RegisterEvent, or null if RegisterEvent has not
            // been called.
            ins.RegisterEvent(_showDetailCallback);
        }

        public void ReturnObject(Transform trans)
        {
            var ins = trans.GetComponent<GachaExchangeMainButtonCell>();
            // The cell returns to the pool for later GetObject calls; its event subscription stays
            // in place until the cell is destroyed.
            _infoItemPool.Despawn(ins);
        }

        public void RefillData()
        {
            // RefillCells rebuilds the visible rows from the start, which suits a changed entry
            // count.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefreshData()
        {
            // RefreshCells keeps the scroll position and rebinds only the visible rows.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
