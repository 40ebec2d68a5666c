/*
 * Supplies both the prefabs and the data for a LoopScrollRect of pass instruction cells. Cells
 * come from an ObjectPool that starts at ten, and each new cell is wired once in OnCreateItem. The
 * row data sits in a ListBank that SetListBank replaces as a whole. Initialization must run before
 * any other member, because it creates the pool and the bank and registers this object with the
 * scroll rect. When a cell opens its tip, the call goes up through OnOpenTip to the outer OpenTip
 * delegate.
 */
using System;
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;

namespace Lobby
{
    public class PassInstructionsScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        #region Constant values
        
        private const int PoolStartSize = 10;
        
        #endregion

        #region Serialize
        
        /// <summary>
        /// The cell prefab given to the pool; FormerlySerializedAs keeps values that were saved
        /// under the old field name.
        /// </summary>
        [SerializeField, FormerlySerializedAs("InboxItem")]
        private GameObject _inboxItem;

        /// <summary>
        /// Parent for the pooled cells; when left empty, Initialization falls back to this
        /// transform.
        /// </summary>
        [SerializeField, FormerlySerializedAs("ItemSpawnTarget")]
        private Transform _itemSpawnTarget;

        /// <summary>
        /// Optional background sprite put on each new cell's plate image.
        /// </summary>
        [SerializeField]
        private Sprite _cellPlate;
        #endregion
        
        #region Parameter
        public Action OpenTip;                           // 打開提示
        /// <summary>
        /// Copied into each cell when the pool creates it, so it has to be assigned before cells
        /// are created.
        /// </summary>
        public GameObject Parent;                           // 提示生成位置
        
        private ListBank<PassInstructionsItemInfo> _infoListBank;            // 物品列表
        private LoopScrollRect  _loopScrollRect;            // 功能列表
        private ObjectPool<PassInstructionsItem> _infoItemPool;              // 說明物件池
        #endregion
        
        #region Initialization
        
        /**
         * 初始化
         */
        public void Initialization()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            _loopScrollRect = GetComponent<LoopScrollRect>();
            
            _infoItemPool = new ObjectPool<PassInstructionsItem>(_inboxItem, PoolStartSize, false, _itemSpawnTarget, "", OnCreateItem);
            _infoListBank = new ListBank<PassInstructionsItemInfo>();
            
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
        
            // The bank was just created, so the first fill uses its initial length; rows appear
            // only after SetListBank.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            
            _loopScrollRect.RefillCells();
        }
        #endregion
        #region public function
        
        /**
         * 設定可回收Item的資料
         */
        public void SetListBank(List<PassInstructionsItemInfo> passInstructionsItemInfo)
        {
            _infoListBank.SetListBankDatas(passInstructionsItemInfo);
            RefillData();
        }
        #endregion

        #region realize
        /**
         * 回饋可用Item
         */
        public GameObject GetObject(int index)
        {
            // Ignores the index: every cell is the same pooled prefab, and the row is bound later
            // in ProvideData.
            return _infoItemPool.Spawn().gameObject;
        }

        /**
         * 提供可回收使用的Item資料
         */
        public void ProvideData(Transform transform, int idx)
        {
            PassInstructionsItem  scrollItem = transform.GetComponent<PassInstructionsItem>();
            PassInstructionsItemInfo  info = _infoListBank.GetListBankData(idx);
            scrollItem.SetData(info);
            scrollItem.Refresh();
        }

        /**
         * 回收Item
         */
        public void ReturnObject(Transform trans)
        {
            // Reset runs before despawning, so the tip returns under the cell and the old data is
            // dropped before the cell can be reused.
            PassInstructionsItem scrollItem = trans.GetComponent<PassInstructionsItem>();
            scrollItem.Reset();
            _infoItemPool.Despawn(scrollItem);
        }

        /**
         * 更新資料且重排
         */
        public void RefillData()
        {
            // Used after SetListBank replaces the data: pushes the new count and rebuilds the
            // cells through RefillCells.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }
        
        /**
         * 更新資料列表
         */
        public void RefreshData()
        {
            // Pushes the count like RefillData but goes through RefreshCells instead of
            // rebuilding.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
        
        /**
         * 關閉所有提示
         */
        public void ResetTip()
        {
            // Only cells currently handed out by the pool are visited; pooled cells were already
            // reset in ReturnObject.
            foreach (var itemInfo in _infoItemPool.GetInUsePoolList())
            {
                itemInfo.gameObject.GetComponent<PassInstructionsItem>().ResetTip();
            }
        }

        /// <summary>
        /// Runs once for each cell the pool creates. Parent and the tip callback are set here
        /// rather than on every bind.
        /// </summary>
        private void OnCreateItem(PassInstructionsItem item)
        {
            item.Initialization(_loopScrollRect);
            item.Parent = Parent;
            item.OpenTip = OnOpenTip;

            if (_cellPlate != null)
            {
                item.SetPlate(_cellPlate);
            }
        }
        
        /**
         * 接收提示開啟通知，需要重新排布
         */
        private void OnOpenTip()
        {
            // Reads OpenTip when the tip opens, not when the cell is created, so the outer handler
            // can be assigned or replaced after the cells exist.
            OpenTip?.Invoke();
        }
        #endregion
    }
}
