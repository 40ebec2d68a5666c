/*
 * Shows a list of prize rows in a LoopScrollRect, with this component acting as both its prefab
 * source and its data source. The scroll rect calls GetObject to take a pooled AwardItem,
 * ProvideData to fill a row from the ListBank by index, and ReturnObject to send the row back to
 * the pool. Initialize must run first because it builds the pool and the bank and wires the scroll
 * rect. SetListBank then replaces the data and rebuilds the cells, with one obtained flag shared
 * by every row.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Debug = UnityEngine.Debug;
using Utility.Other;

namespace Lobby
{
    public class AwardLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        [SerializeField] private GameObject InboxItem;
        [SerializeField] private Transform ItemSpawnTarget;
        private ListBank<PrizeSetting> _infoListBank;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<AwardItem> _infoItemPool;
        private bool _isObtained = false;
        
        public void Initialize()
        {
            // With no spawn target assigned, pooled rows are parented under this object's own
            // transform.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }
            // OnCreateItem is handed to the pool here, so each AwardItem the pool creates gets its
            // Initialize call.
            _infoItemPool = new ObjectPool<AwardItem>(InboxItem, 10, false, ItemSpawnTarget, "", OnCreateItem);
            _infoListBank = new ListBank<PrizeSetting>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The scroll rect's row count always comes from the bank's length, here and in both
            // refresh methods.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void SetListBank(List<PrizeSetting> data, bool isObtained = false)
        {
            // The flag is set before RefillData so that every row drawn by the refill uses the new
            // obtained state.
            _isObtained = isObtained;
            _infoListBank.SetListBankDatas(data);
            RefillData();
        }
        
        #region Scroll
        
        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }
        
        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<AwardItem>();
            var newData = _infoListBank.GetListBankData(idx);
            // A pooled row can come back with zero scale; it is reset to one so the row is visible
            // again.
            if (item.GetComponent<RectTransform>().localScale == new Vector3(0,0,0))
            {
                item.GetComponent<RectTransform>().localScale = new Vector3(1,1,1);
            }
            item.SetReward(newData.ITEM_NAME, newData.QUANTITY.ToString(), _isObtained);
        }
      
        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<AwardItem>();
            _infoItemPool.Despawn(item);
        }
        
        public void RefillData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// Unlike RefillData, this calls RefreshCells, so the current cells are updated in place
        /// rather than rebuilt.
        /// </summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
        #endregion

        #region Action
        private void OnCreateItem(AwardItem item)
        {
            item.Initialize();
        }
        #endregion
    }
}
