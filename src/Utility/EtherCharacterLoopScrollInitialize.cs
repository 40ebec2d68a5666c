/*
 * Feeds a LoopScrollRect with pooled EtherCharacterCell items, acting as both its prefab source
 * and its data source. Initialize must run first: it creates the pool and an empty ListBank, binds
 * itself to the scroll rect and builds zero cells. SetListBank replaces the data and rebuilds.
 * Each time the scroll rect binds a cell, ProvideData reinitializes it and configures it with its
 * index, so the cell at index 0 raises the auto-select event.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class EtherCharacterLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;

        public ListBank<EtherCharacterClass> infoListBank;
        private List<EtherCharacterClass> _infoList = new List<EtherCharacterClass>();

        private LoopScrollRect _loopScrollRect;

        private ObjectPool<EtherCharacterCell> _infoItemPool;

        public Action<EtherCharacterClass, Transform> ShowDetialCallBack;
        public Action<Transform> DeleteCallBack;
        public Action<Transform> AwardGetCallBack;

        public void Initialize()
        {
            // Falls back to this transform when ItemSpawnTarget is left unassigned.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

            _infoItemPool =
                new ObjectPool<EtherCharacterCell>(Prefab, 10, false, ItemSpawnTarget, "", null, null);

            infoListBank = new ListBank<EtherCharacterClass>();
            _infoList = new List<EtherCharacterClass>();
            _loopScrollRect = GetComponent<LoopScrollRect>();

            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(Action<EtherCharacterClass, Transform> detial)
        {
            ShowDetialCallBack = detial;
        }

        public void SetListBank(List<EtherCharacterClass> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        /// <summary>
        /// The index is unused; any pooled cell can serve any row, since ProvideData rebinds it.
        /// </summary>
        public GameObject GetObject(int index)
        {
            var item = _infoItemPool.Spawn(true);
            return item.gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            EtherCharacterCell item = transform.GetComponent<EtherCharacterCell>();
            EtherCharacterClass info = infoListBank.GetListBankData(idx);
            item.Initialize();
            item.ConfigureCell(info, idx);
            item.RegisterEvent(ShowDetialCallBack);
        }

        /// <summary>
        /// Cells the scroll rect releases go back to the pool for reuse.
        /// </summary>
        public void ReturnObject(Transform trans)
        {
            EtherCharacterCell item = trans.GetComponent<EtherCharacterCell>();
            _infoItemPool.Despawn(item);
        }

        /// <summary>
        /// Rebuilds the cells from the current count, whereas RefrashData keeps the existing cells
        /// and rebinds them to the current data.
        /// </summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
