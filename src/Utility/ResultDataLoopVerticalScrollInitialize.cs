/*
 * Connects a LoopScrollRect to a pool of ResultDataItem rows, acting both as the source of row
 * objects and as the source of their data. Initialize must run before any other call, since it
 * builds the pool, an empty ListBank and the scroll rect links. SetListBank replaces the data and
 * refills the rows, and ProvideData fills each row from the bank entry at its index.
 */
using Utility.Extensions;
using Utility.Other;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class ResultDataLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int PoolInitialSize = 10;

        /// <summary>
        /// Prefab that the pool clones for each row.
        /// </summary>
        [SerializeField] private GameObject _inboxItem;
        [SerializeField] private Transform _itemSpawnTarget;
        public ListBank<ResultDataInfo> infoListBank;
        private LoopScrollRect _loopScrollRect;
        
        public Action<Transform> DeleteCallBack;
        public Action<Transform> AwardGetCallBack;
        public Action<int, int> CurrentIndexCallBack;

        private ObjectPool<ResultDataItem> _infoItemPool;
        
        private List<ResultDataInfo> _infoList = new List<ResultDataInfo>();
        
        public void Initialize()
        {
            // Without an assigned spawn target, pooled rows are created under this object.
            if (_itemSpawnTarget == null)
                _itemSpawnTarget = transform;
            
            // Each newly created item goes through OnCreateItem, so pooled rows are initialized
            // with this scroll rect before first use.
            _infoItemPool = new ObjectPool<ResultDataItem>(_inboxItem, PoolInitialSize, false, _itemSpawnTarget, "", OnCreateItem);
            
            infoListBank = new ListBank<ResultDataInfo>();
            _infoList = new List<ResultDataInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void SetListBank(List<ResultDataInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public GameObject GetObject(int index)
        {
            // The index is not used; any pooled row can serve any position because ProvideData
            // fills it afterwards.
            return _infoItemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            ResultDataItem resultData = transform.GetComponent<ResultDataItem>();
            var info = infoListBank.GetListBankData(idx);
            var resultTransform = resultData.GetComponent<RectTransform>();
            // A row at zero scale would be invisible, so it is restored to full scale before being
            // filled.
            if(resultTransform.transform.localScale == Vector3.zero)
                resultTransform.transform.localScale = Vector3.one;
            resultData.ConfigureCell(info, idx);
        }

        public void ReturnObject(Transform trans)
        {
            var resultData = trans.GetComponent<ResultDataItem>();
            // Rows go back to the pool instead of being destroyed, ready for GetObject to hand out
            // again.
            _infoItemPool.Despawn(resultData);
        }

        public void RefillData()
        {
            // The count is updated before refilling so the scroll rect builds rows for exactly as
            // many entries as the bank holds.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// 當Response資料沒變時，使用此方法刷新Cell
        /// </summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        private void OnCreateItem(ResultDataItem item)
        {
            item.Initialize(_loopScrollRect);
        }
    }
}
