/*
 * Feeds a LoopScrollRect from a bank of GachaExchangeClass lists, one inner list per row, and
 * reuses pooled ExchangeRankCell objects for the rows. Initialize must run first: it builds the
 * pool and the bank, attaches this component to the LoopScrollRect on the same GameObject as both
 * prefab and data source, and fills the view from the bank's length. After that, SetListBank
 * replaces the data and refills the view. As rows enter and leave view, the scroll rect calls
 * GetObject, ProvideData and ReturnObject.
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
    public class ExchangeRankLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        [SerializeField] private GameObject _announcementItem;
        [SerializeField] private Transform _itemSpawnTarget;

        const int POOL_INITIAL_SIZE = 10;

        private ListBank<List<GachaExchangeClass>> _infoListBank;
        private Action<List<GachaExchangeClass>, Transform> _showDetailCallback;

        private LoopScrollRect _loopScrollRect;

        private ObjectPool<ExchangeRankCell> _infoItemPool;

        public void Initialize()
        {
            // With no spawn target set in the Inspector, pooled rows are parented under this
            // object instead.
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }
            _infoItemPool = new ObjectPool<ExchangeRankCell>(
                _announcementItem,
                POOL_INITIAL_SIZE,
                false,
                _itemSpawnTarget
            );

            _infoListBank = new ListBank<List<GachaExchangeClass>>();
            // A LoopScrollRect must sit on this same GameObject, or setting its sources below
            // throws.
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(Action<List<GachaExchangeClass>, Transform> detail)
        {
            _showDetailCallback = detail;
        }

        public void SetListBank(List<List<GachaExchangeClass>> data)
        {
            _infoListBank.SetListBankDatas(data);

            RefillData();
        }

        public GameObject GetObject(int index)
        {
            // The index is ignored, so any free pooled cell can serve any row; ProvideData fills
            // in its content afterwards.
            return _infoItemPool.Spawn(true).gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            // idx picks the inner list from the bank, so row 3 gets the fourth list. The cell's
            // Initialize is called on every bind, because the same cell is reused for other rows.
            var ins = transform.GetComponent<ExchangeRankCell>();
            var data = _infoListBank.GetListBankData(idx);
            ins.Initialize(_loopScrollRect);
            ins.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var ins = trans.GetComponent<ExchangeRankCell>();
            // The row goes back to the pool instead of being destroyed, so GetObject can hand it
            // out again.
            _infoItemPool.Despawn(ins);
        }

        public void RefillData()
        {
            // Use this after the list length changes: RefillCells rebuilds the visible rows from
            // the start.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefreshData()
        {
            // RefreshCells keeps the scroll position and rebinds only the rows already shown.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
