/*
 * Connects a LoopScrollRect to a pool of EtherSkillCell rows, each showing one
 * List<EtherSkillClass>. Initialize must run first: it creates the pool and the empty data bank,
 * registers this object as both prefab and data source, and fills zero cells. SetListBank then
 * replaces the data and lays cells out again from the start, while RefreshListBank replaces it and
 * refreshes the cells already shown. The scroll rect pulls rows through GetObject, ProvideData and
 * ReturnObject as they scroll in and out of view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Utility
{
    public class EtherSkillLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;
        /// <summary>
        /// Created by Initialize, so it is null until then and SetListBank or RefreshListBank
        /// cannot be called earlier.
        /// </summary>
        public ListBank<List<EtherSkillClass>> infoListBank = null;

        List<List<EtherSkillClass>> _infoList = new List<List<EtherSkillClass>>();
        LoopScrollRect _loopScrollRect;
        ObjectPool<EtherSkillCell> _infoItemPool;
        public Action<List<EtherSkillClass>, Transform> ShowDetialCallBack;
        public Action<Transform> DeleteCallBack;
        public Action<Transform> AwardGetCallBack;
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }
            _infoItemPool = new ObjectPool<EtherSkillCell>(Prefab, 10, false, ItemSpawnTarget);
            infoListBank = new ListBank<List<EtherSkillClass>>();
            _infoList = new List<List<EtherSkillClass>>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(); ;
        }

        public void RegisterEvent(Action<List<EtherSkillClass>, Transform> detial)
        {
            ShowDetialCallBack = detial;
        }

        public void SetListBank(List<List<EtherSkillClass>> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();

        }



        public void RefreshListBank(List<List<EtherSkillClass>> data)
        {
            infoListBank.SetListBankDatas(data);
            RefrashData();
        }

        /// <summary>
        /// The index is not used; any pooled cell is taken, and ProvideData fills it afterwards
        /// with the row at that index.
        /// </summary>
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn(true).gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<EtherSkillCell>();
            var data = infoListBank.GetListBankData(idx);
            // Initialize runs again on every reuse, so each actor's Init is called before
            // ConfigureCell fills it.
            item.Initialize(_loopScrollRect);
            item.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var targetItem = trans.GetComponent<EtherSkillCell>();
            _infoItemPool.Despawn(targetItem);
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength(); ;
            _loopScrollRect.RefillCells();

        }

        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength(); ;
            _loopScrollRect.RefreshCells();
        }
    }
}
