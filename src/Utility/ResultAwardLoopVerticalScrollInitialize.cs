/*
 * Feeds award entries to a LoopScrollRect. Initialize builds an object pool from the item prefab,
 * creates a new ListBank and registers this component as both prefab source and data source. The
 * scroll rect then calls GetObject to spawn cells, ProvideData to bind entry idx to a cell and
 * ReturnObject to return cells to the pool. SetListBank replaces the data and refills from index
 * 0, while RefreshData updates the cells already laid out. Initialize must run before every other
 * method, because the pool, the bank and the scroll rect reference are set there.
 */
using System;
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 結算獎勵列表
    /// </summary>
    public class ResultAwardLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int POOL_INITIAL_SIZE = 10;

        #region Inspector 欄位

        [SerializeField] private GameObject _inboxItem;
        [SerializeField] private Transform _itemSpawnTarget;

        #endregion

        #region 公開屬性

        public ListBank<ResultAwardItemData> infoListBank;
        public Action<Transform> DeleteCallBack;
        public Action<Transform> AwardGetCallBack;
        public Action<int, int> CurrentIndexCallBack;

        #endregion

        #region 私有欄位

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<ResultAwardItem> _infoItemPool;
        private List<ResultAwardItemData> _infoList = new List<ResultAwardItemData>();

        #endregion

        #region 初始化

        /// <summary>
        /// 初始化捲動列表與物件池
        /// </summary>
        public void Initialize()
        {
            // Without a configured spawn parent, pooled items are created under this object.
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            // OnCreateItem is handed to the pool as a callback and calls InitializeUI on the item
            // it receives.
            _infoItemPool = new ObjectPool<ResultAwardItem>(_inboxItem, POOL_INITIAL_SIZE, false,
                _itemSpawnTarget, "", OnCreateItem);

            infoListBank = new ListBank<ResultAwardItemData>();
            _infoList = new List<ResultAwardItemData>();

            _loopScrollRect = this.GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The count is read from the bank created just above, before any SetListBank call has
            // supplied data.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0);
        }

        #endregion

        #region 數據操作

        public void SetListBank(List<ResultAwardItemData> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        #endregion

        #region LoopScrollPrefabSource

        /// <summary>
        /// index is ignored: every cell comes from the same pool, whatever its position.
        /// </summary>
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        #endregion

        #region LoopScrollDataSource

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<ResultAwardItem>();
            var info = infoListBank.GetListBankData(idx);
            var rectTransform = item.GetComponent<RectTransform>();
            // A cell found at zero scale is set back to full scale before binding; any other scale
            // is left as it is.
            if (rectTransform.localScale == Vector3.zero)
            {
                rectTransform.localScale = Vector3.one;
            }

            item.SetData(info);
        }

        #endregion

        #region 物件回收

        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<ResultAwardItem>();
            _infoItemPool.Despawn(item);
        }

        #endregion

        #region 刷新操作

        /// <summary> 重新填充所有項目 </summary>
        public void RefillData()
        {
            // RefillCells(0) rebuilds the cells starting from the first entry, which suits a data
            // set that has just been replaced.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0);
        }

        /// <summary> 刷新現有項目 </summary>
        public void RefreshData()
        {
            // Updates the count but uses RefreshCells on the existing cells instead of refilling
            // from index 0.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        #endregion

        #region 私有方法

        private void OnCreateItem(ResultAwardItem item)
        {
            item.InitializeUI();
        }

        #endregion
    }
}
