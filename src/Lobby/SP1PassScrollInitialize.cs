/*
 * Feeds a LoopScrollRect of pass rows. It acts as the scroll rect's prefab source, handing out
 * pooled SP1PassItem rows, and as its data source, filling each row from a ListBank of
 * BattlePassItemInfo. Initialization must run first: it builds the pool and the bank, registers
 * this component with the scroll rect and listens for scroll changes. Data given to SetListBank
 * appears only after RefillData or RefreshData updates the cell count. Rows are Reset before they
 * return to the pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using CommonUtility = Utility.Other.Utilities;

namespace Lobby
{
    /// <summary>
    /// 戰通滑動初始化
    /// </summary>
    public class SP1PassScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource, IBeginDragHandler, IEndDragHandler
    {
        #region 常數

        /// <summary>
        /// Child node name whose Transform is stored in Content.
        /// </summary>
        private const string NodeContent = "Content";
        /// <summary>
        /// Minimum scroll velocity magnitude for OnScrollChanged to treat the list as scrolling.
        /// </summary>
        private const float ScrollStopThreshold = 10f; // 滑動停止的速度閾值
        /// <summary>
        /// Initial number of rows the pool is created with.
        /// </summary>
        private const int PoolStartSize = 10;

        #endregion

        #region 可設定

        /// <summary>
        /// Row prefab handed to the pool.
        /// </summary>
        [SerializeField] 
        [FormerlySerializedAs("InboxItem")]
        private GameObject _inboxItem;
        /// <summary>
        /// Parent for spawned rows; Initialization falls back to this component's transform when it
        /// is unset.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("ItemSpawnTarget")]
        private Transform _itemSpawnTarget;

        #endregion

        #region 公開變數

        public Transform Content;

        #endregion
        
        #region 私有變數
        
        /// <summary>
        /// Row data, read by the scroll rect's cell index in ProvideData.
        /// </summary>
        private Utility.Other.ListBank<BattlePassItemInfo> _infoListBank;
        private LoopScrollRect _loopScrollRect;
        private Utility.Other.ObjectPool<SP1PassItem> _infoItemPool;
        /// <summary>
        /// Set when OnScrollChanged raises a scroll start and cleared when it raises a scroll stop.
        /// </summary>
        private bool _isScrolling;

        #endregion

        #region 保護變數

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        #endregion
        #region 公開方法

        /// <summary>
        /// 初始化庫存物品
        /// </summary>
        public void Initialization()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }
            
            // OnCreateItem runs for each row the pool creates, so each new row gets its one-time
            // initialization.
            _infoItemPool = new Utility.Other.ObjectPool<SP1PassItem>(_inboxItem, PoolStartSize,false,_itemSpawnTarget,"", OnCreateItem);
            _infoListBank = new Utility.Other.ListBank<BattlePassItemInfo>();
            
            _loopScrollRect = GetComponent<LoopScrollRect>();
            // Both sources are registered before RefillCells so the scroll rect can request rows
            // and data from this component. The bank is new here, so the first fill uses its
            // initial length.
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
            Content = CommonUtility.Select(RootTransformCache, transform, NodeContent).GetOrAddComponent<Transform>();
            
            _loopScrollRect.onValueChanged.AddListener(OnScrollChanged);
        }
        
        /// <summary>
        /// 設定戰通等級資料列表
        /// </summary>
        /// <param name="battlePassItemInfos">戰通等級資料</param>
        public void SetListBank(List<BattlePassItemInfo> battlePassItemInfos)
        {
            // Only stores the list; call RefillData or RefreshData afterwards so totalCount
            // matches it.
            _infoListBank.SetListBankDatas(battlePassItemInfos);
        }

        public GameObject GetObject(int index)
        {
            // The index is ignored: any pooled row can serve any cell, because ProvideData fills
            // it afterwards.
            return _infoItemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            SP1PassItem sP1PassItem = transform.GetComponent<SP1PassItem>();
            if (sP1PassItem != null)
            {
                // The reused row is rebuilt from scratch: its SetData starts with its own Reset,
                // and Refresh then paints it.
                BattlePassItemInfo battlePassItemInfo = _infoListBank.GetListBankData(idx);
                sP1PassItem.SetData(battlePassItemInfo);
                sP1PassItem.Refresh();
            }
        }

        public void ReturnObject(Transform trans)
        {
            SP1PassItem sP1PassItem = trans.GetComponent<SP1PassItem>();
            if (sP1PassItem != null)
            {
                // Resetting before Despawn clears the row's purchase and claim state before the
                // row is pooled.
                sP1PassItem.Reset();
                _infoItemPool.Despawn(sP1PassItem);
            }
        }
        
        /// <summary>
        /// 重塑數據
        /// </summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells(); 
        }
        
        /// <summary>
        /// 刷新所有數據
        /// </summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            // Same count update as RefillData, but it calls RefreshCells instead of RefillCells.
            _loopScrollRect.RefreshCells();
        }
        
        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Runs each pooled row's Reset through the pool's callback.
            _infoItemPool.ResetPoolAll(item=>item.Reset());
        }

        #endregion

        #region 事件處理

        /// <summary>
        /// 開始拖曳事件
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // Every drag start raises ResetSpineExp on SP1PassEvent.
            SP1PassEvent.Trigger(SP1PassType.ResetSpineExp);
        }
        /// <summary>
        /// 結束拖曳事件
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
        }

        /// <summary>
        /// 創建項目
        /// </summary>
        private void OnCreateItem(SP1PassItem item)
        {
            // Hands the scroll rect to the row's one-time initialization.
            item.Initialization(_loopScrollRect);
        }

        #endregion

        /// <summary>
        /// 滑動變化事件
        /// </summary>
        private void OnScrollChanged(Vector2 pos)
        {
            if(_loopScrollRect == null) return;
            // 計算當前滑動速度
            float currentVelocity = _loopScrollRect.velocity.magnitude;
            float scrollPos = GetVerticalNormalizedPosition();
            // isScrollStop is true only strictly between the two ends, so at either end, or on
            // content that cannot scroll, no start is raised.
            bool isScrollStop = scrollPos > 0 && scrollPos < 1;
            // 如果滑動速度超過閾值且尚未滑動，則觸發滑動開始事件
            if (currentVelocity > ScrollStopThreshold && isScrollStop && !_isScrolling)
            {
                // A start needs speed above ScrollStopThreshold, a position off both ends and the
                // flag clear. The block below then clears the flag and calls OnScrollStop.
                _isScrolling = true;
                OnScrollStart();
            }
            // 如果正在滑動，則觸發滑動停止事件
            if (_isScrolling)
            {
                _isScrolling = false;
                OnScrollStop();
            }
        }
        
        /// <summary>
        /// 取得垂直歸一化位置
        /// </summary>
        float GetVerticalNormalizedPosition() 
        { 
            // Example: content height 2000 and viewport height 800 give maxScrollY 1200, so an
            // anchored y of 600 yields 0.5; results below 0.001 snap to 0.
            float contentHeight = _loopScrollRect.content.rect.height; 
            float viewportHeight = _loopScrollRect.viewport.rect.height;
            float maxScrollY = contentHeight - viewportHeight; 
            // Content no taller than the viewport cannot scroll and reports 1.
            if (maxScrollY <= 0) 
                return 1f; 
            // 沒有可滾動區域 
            // anchoredPosition.y 向上滾動是正值，遞增到 maxScrollY 
            float normalized = Mathf.Clamp01(_loopScrollRect.content.anchoredPosition.y / maxScrollY); 
            // 如果是浮點誤差，強制設成 0 
            if (normalized < 0.001f) 
                normalized = 0f; 
            return normalized; 
        }
        
        /// <summary>
        /// 滑動開始
        /// </summary>
        private void OnScrollStart()
        {
        }
        
        /// <summary>
        /// 滑動結束
        /// </summary>
        private void OnScrollStop()
        {
        }
    }
}
