/*
 * Connects a LoopScrollRect to a pool of EtherWarningSkillCell rows, one EtherWarningSkillClass
 * per row. Initialize creates the pool and an empty data bank, makes this object the scroll rect's
 * prefab and data source and fills zero cells, so it must run before SetListBank. SetListBank
 * replaces the data and lays cells out from the first index, while RefrashData updates the count
 * and refreshes the cells already shown. Cells are taken from the pool in GetObject regardless of
 * index, filled in ProvideData and returned in ReturnObject.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Utility
{
    public class EtherWarningSkillLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;
        public ListBank<EtherWarningSkillClass> infoListBank = null;

        List<EtherWarningSkillClass> _infoList = new List<EtherWarningSkillClass>();
        LoopScrollRect _loopScrollRect;
        ObjectPool<EtherWarningSkillCell> _infoItemPool;
        public Action<List<EtherWarningSkillClass>, Transform> ShowDetialCallBack;
        public Action<Transform> DeleteCallBack;
        public Action<Transform> AwardGetCallBack;
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }
            _infoItemPool = new ObjectPool<EtherWarningSkillCell>(Prefab, 10, false, ItemSpawnTarget);
            infoListBank = new ListBank<EtherWarningSkillClass>();
            _infoList = new List<EtherWarningSkillClass>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(); ;
        }

        public void RegisterEvent(Action<List<EtherWarningSkillClass>, Transform> detial)
        {
            ShowDetialCallBack = detial;
        }

        public void SetListBank(List<EtherWarningSkillClass> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();

        }

        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn(true).gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<EtherWarningSkillCell>();
            var data = infoListBank.GetListBankData(idx);
            // Initialize is empty on this cell type, so ConfigureCell does all the work each time
            // a row is shown.
            item.Initialize(_loopScrollRect);
            item.ConfigureCell(data, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var targetItem = trans.GetComponent<EtherWarningSkillCell>();
            _infoItemPool.Despawn(targetItem);
        }

        public void RefillData()
        {
            // totalCount is updated before the refill so the scroll rect asks for exactly as many
            // rows as the bank holds.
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
