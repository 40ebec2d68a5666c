/*
 * Feeds a LoopScrollRect with pooled InfoLayoutItem cells backed by a ListBank of
 * ScoreRankStatisticsItem. Initialize must run first, because it builds the pool and the bank and
 * registers this component as both prefab source and data source. After that the scroll rect calls
 * GetObject, ProvideData and ReturnObject as cells enter and leave view, and SetListBank swaps in
 * new data and rebuilds from the top.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility;

namespace Lobby
{
    public class InfoLayoutScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int ScrollPoolSize = 4;
        [SerializeField] private GameObject _infoItemPrefab;
        [SerializeField] private Transform _itemSpawnTarget;

        private ListBank<ScoreRankStatisticsItem> _infoListBank;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<InfoLayoutItem> _infoItemPool;

        public void Initialize()
        {
            // Without a serialized spawn parent, pooled items are created under this component's
            // own transform.
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            _infoItemPool = new ObjectPool<InfoLayoutItem>(_infoItemPrefab, ScrollPoolSize, false, _itemSpawnTarget);
            _infoListBank = new ListBank<ScoreRankStatisticsItem>();

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            // 初始化後強制全量重建單元格
            _loopScrollRect.RefillCells(0, 0f);
        }

        public void SetListBank(List<ScoreRankStatisticsItem> data)
        {
            _infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public GameObject GetObject(int index)
        {
            InfoLayoutItem spawnedItem = _infoItemPool.Spawn(true);
            // Each cell taken from the pool is hooked to the viewport's fade control before the
            // scroll rect places it.
            ScrollFadeController.ApplyTo(_loopScrollRect.viewport, spawnedItem);
            return spawnedItem.gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var infoItem = transform.GetComponent<InfoLayoutItem>();
            if (infoItem == null)
            {
                return;
            }

            // idx is the data index the scroll rect is showing, so bank entry idx fills this cell;
            // Initialize and ConfigureCell both run on every reuse.
            var infoItemData = _infoListBank.GetListBankData(idx);
            infoItem.Initialize(infoItemData, _loopScrollRect);
            infoItem.ConfigureCell(infoItemData, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var infoItem = trans.GetComponent<InfoLayoutItem>();
            if (infoItem != null)
            {
                _infoItemPool.Despawn(infoItem);
            }
        }

        public void RefillData()
        {
            // totalCount is updated before RefillCells so the rebuild covers the new list length.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0f);
        }
    }
}
