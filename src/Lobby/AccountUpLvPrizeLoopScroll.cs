/*
 * Feeds the prize rows to a LoopScrollRect on the same object and serves as both its prefab source
 * and its data source. Init must run once before anything else: it builds the cell pool, wires
 * this component into the scroll rect and hides the object. SetListBank then replaces the data,
 * resets the scroll rect's total count and refills the visible cells. ProvideData fills each cell
 * from infoListBank by index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;


namespace Lobby
{
    public class AccountUpLvPrizeLoopScroll : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject item;
        private LoopScrollRect _loopScrollRect;
        public int totalCount = -1;
        public ListBank<AccountLevelInfo> infoListBank = new ListBank<AccountLevelInfo>();

        private ObjectPool<AccountUpLvPrizeItem> _infoItemPool;
        public void Init()
        {
            // Cells come from a pool built from the item prefab under this transform, instead of
            // being instantiated for each row.
            _infoItemPool = new ObjectPool<AccountUpLvPrizeItem>(item, 10, false, transform);
            // Replaces any bank assigned before, so data set before Init is dropped.
            infoListBank = new ListBank<AccountLevelInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
            
            gameObject.SetActive(false);
        }

        public GameObject GetObject(int index)
        {
            // The index is ignored: any pooled cell can serve any row, because ProvideData
            // configures it afterwards.
            return _infoItemPool.Spawn().gameObject;
        }

        public void ReturnObject(Transform trans)
        {
            var feedItem = trans.GetComponent<AccountUpLvPrizeItem>();
            _infoItemPool.Despawn(feedItem);
        }

        public void SetListBank(List<AccountLevelInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public void RefillCellsFromEnd(int index = 0)
        {
            _loopScrollRect.RefillCellsFromEnd(index);
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefillCells(int index = 0)
        {
            _loopScrollRect.RefillCells(index);
        }

        public void ProvideData(Transform transform, int index)
        {
            var item = transform.GetComponent<AccountUpLvPrizeItem>();
            var detailInfo = infoListBank.GetListBankData(index);
            // The cell guards its own Initialize, so calling it on every provide only does work
            // the first time for that cell.
            item.Initialize(_loopScrollRect);
            item.ConfigureCell(detailInfo);
        }
    }
}
