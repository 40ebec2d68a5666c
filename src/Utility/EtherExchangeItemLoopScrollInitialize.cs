/*
 * Connects item exchange cells to the LoopScrollRect on this GameObject, acting as both its prefab
 * source and its data source. Initialize builds a pool of EtherExchangeItemCell, an empty ListBank
 * and the scroll hookup, and it must run before SetListBank. While scrolling, GetObject hands out
 * pooled cells, ProvideData binds bank entry idx through ConfigureCell, and ReturnObject puts
 * cells back in the pool.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class EtherExchangeItemLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource,
    LoopScrollDataSource
    {
        public GameObject Prefab;
        public  Transform ItemSpawnTarget;
        public  ListBank<EtherExchangeItemClass> infoListBank;
        public  System.Action<EtherExchangeItemClass, Transform> ShowDetialCallBack;
        public  System.Action<Transform> DeleteCallBack;
        public  System.Action<Transform> AwardGetCallBack;
        private  LoopScrollRect _loopScrollRect;
        private  ObjectPool<EtherExchangeItemCell> _infoItemPool;

        private List<EtherExchangeItemClass> _infoList = new List<EtherExchangeItemClass>();
        public void Initialize()
        {
            // When no target is set, pooled cells default to living under this object.
            if (ItemSpawnTarget==null)
            {
                ItemSpawnTarget = this.transform;
            }

            _infoItemPool = new ObjectPool<EtherExchangeItemCell>
               (Prefab, 10, false, ItemSpawnTarget);
            // Replaces any serialized bank, so the scroll starts with a count of zero.
            infoListBank = new ListBank<EtherExchangeItemClass>();
            _infoList = new List<EtherExchangeItemClass>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(System.Action<EtherExchangeItemClass, Transform> detial)
        {
            ShowDetialCallBack = detial;
        }
        

        /// <summary>
        /// Replaces the bank contents and refills, so the list is shown anew from its data.
        /// </summary>
        public void SetListBank(List<EtherExchangeItemClass> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public GameObject GetObject(int index)
        {
            // Any pooled cell serves any index; the binding happens in ProvideData.
            Transform cell = (_infoItemPool.Spawn()).transform;
            return cell.gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            EtherExchangeItemCell info = transform.GetComponent<EtherExchangeItemCell>();
            var data = infoListBank.GetListBankData(idx);
            // Initialize is called on each bind, before ConfigureCell.
            info.Initialize(_loopScrollRect);
            info.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            EtherExchangeItemCell info = trans.GetComponent<EtherExchangeItemCell>();
            _infoItemPool.Despawn(info);
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// Keeps the placed cells and rebinds them through RefreshCells rather than rebuilding them
        /// with RefillCells.
        /// </summary>
        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
