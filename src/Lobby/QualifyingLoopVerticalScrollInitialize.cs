/*
 * Serves as both prefab source and data source for a LoopScrollRect that lists qualifying records.
 * Cells are spawned from and returned to an object pool of QualifyingRoundRecordActor, and each
 * shown cell is filled by index from a ListBank. Initialize must run before any other call because
 * it creates the pool and the bank and attaches itself to the scroll rect. SetListBank replaces
 * the data and rebuilds the cells.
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
    public class QualifyingLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int ScrollPoolSize = 10;

        [FormerlySerializedAs("InboxItem")]
        [SerializeField] private GameObject _inboxItemPrefab;

        [FormerlySerializedAs("ItemSpawnTarget")]
        [SerializeField] private Transform _itemSpawnTarget;

        private ListBank<QualifyingRecordList> _infoListBank;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<QualifyingRoundRecordActor> _infoItemPool;

        public void Initialize()
        {
            // When no parent is configured, pooled cells are created under this object.
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            _infoItemPool = new ObjectPool<QualifyingRoundRecordActor>(_inboxItemPrefab, ScrollPoolSize, false, _itemSpawnTarget);
            _infoListBank = new ListBank<QualifyingRecordList>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void SetListBank(List<QualifyingRecordList> data)
        {
            _infoListBank.SetListBankDatas(data);
            RefillData();
        }

        /// <summary>
        /// The index is unused: any pooled actor can host any row because ProvideData fills it
        /// afterwards.
        /// </summary>
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        /// <summary>
        /// Runs each time the scroll shows a row. The cell is bound to the scroll rect again and
        /// configured with that row's data and index.
        /// </summary>
        public void ProvideData(Transform transform, int idx)
        {
            var info = transform.GetComponent<QualifyingRoundRecordActor>();
            var data = _infoListBank.GetListBankData(idx);

            info.Initialize(data, _loopScrollRect);
            info.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var qualifyingRoundRecordActor = trans.GetComponent<QualifyingRoundRecordActor>();
            _infoItemPool.Despawn(qualifyingRoundRecordActor);
        }

        /// <summary>
        /// Rebuilds the cells after the row count changes, which suits a replaced list. RefreshData
        /// keeps the current cells and only updates their content.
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
    }
}
