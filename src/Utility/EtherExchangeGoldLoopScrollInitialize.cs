/*
 * Feeds gold exchange cells to a LoopScrollRect on the same GameObject, acting as both its prefab
 * source and its data source. Initialize creates the cell pool, an empty ListBank and the scroll
 * hookup, so it must run before SetListBank or either refresh method. The scroll then asks
 * GetObject for pooled cells, asks ProvideData to bind the item at an index, and asks ReturnObject
 * to pool cells that scroll out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class EtherExchangeGoldLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource,
        LoopScrollDataSource
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;
        public ListBank<EtherExchangeGoldClass> infoListBank;
        public System.Action<EtherExchangeGoldClass, Transform> ShowDetialCallBack;
        public System.Action<Transform> DeleteCallBack;
        public System.Action<Transform> AwardGetCallBack;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<EtherExchangeGoldCell> _infoItemPool;

        private List<EtherExchangeGoldClass> _infoList = new List<EtherExchangeGoldClass>();

        public void Initialize()
        {
            // Without a spawn target, pooled cells are parented under this object.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = this.transform;
            }

            _infoItemPool = new ObjectPool<EtherExchangeGoldCell>
               (Prefab, 10, false, ItemSpawnTarget);
            // A fresh bank replaces any inspector value, so the first RefillCells shows zero
            // cells.
            infoListBank = new ListBank<EtherExchangeGoldClass>();
            _infoList = new List<EtherExchangeGoldClass>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(System.Action<EtherExchangeGoldClass, Transform> detial)
        {
            ShowDetialCallBack = detial;
        }


        public void SetListBank(List<EtherExchangeGoldClass> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        /// <summary>
        /// The index is ignored; any pooled cell can hold any item because ProvideData binds it
        /// afterwards.
        /// </summary>
        public GameObject GetObject(int index)
        {
            Transform cell = (_infoItemPool.Spawn()).transform;
            return cell.gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            EtherExchangeGoldCell info = transform.GetComponent<EtherExchangeGoldCell>();
            var data = infoListBank.GetListBankData(idx);
            info.Initialize(_loopScrollRect);
            info.SetData(data);
        }

        public void ReturnObject(Transform trans)
        {
            EtherExchangeGoldCell info = trans.GetComponent<EtherExchangeGoldCell>();
            _infoItemPool.Despawn(info);
        }

        /// <summary>
        /// Resets totalCount from the bank and refills the cells from the data, for use after the
        /// whole list changes.
        /// </summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// Does the same count update, but RefreshCells rebinds the cells already placed instead of
        /// refilling them.
        /// </summary>
        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
