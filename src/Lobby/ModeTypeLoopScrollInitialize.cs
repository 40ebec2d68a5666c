/*
 * Feeds a list of CardGameInfo into a LoopScrollRect, acting as both its prefab source and its
 * data source. Initialize builds the ModeTypeItem pool and the list bank and hooks up the scroll
 * rect, so it must run before SetListBank or any refresh. After that, the scroll rect calls
 * GetObject for pooled cells, ProvideData to bind each cell to its entry and to the selection
 * callback, and ReturnObject to hand cells back. SetListBank also fits the container to the
 * content height for short lists and uses a fixed height for longer ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Other;
using UnityEngine.UI;

namespace Lobby
{
    public class ModeTypeLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const float SCROLL_VIEW_WIDTH = 218f;
        private const float SCROLL_VIEW_HEIGHT_MAX = 675f;
        private const int SCROLL_VIEW_MAX_ITEM_COUNT = 4;
        private const int POOL_START_SIZE = 10;
        private const string SCROLL_VIEW_CONTENT_PATH = "Viewport/Content";

        [SerializeField] private GameObject _modeTypeItemPrefab;
        [SerializeField] private Transform _itemSpawnTarget;
        /// <summary>
        /// Copied into each cell in ProvideData, so replacing it affects only cells bound
        /// afterwards.
        /// </summary>
        public Action<CardGameInfo, Transform> SelectGameTypeCallBack;
        /// <summary>
        /// Called with (total count, index) every time a cell is bound.
        /// </summary>
        public Action<int, int> CurrentIndexCallBack;     //目前正在顯示哪個項目 將資訊回報給parent

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<ModeTypeItem> _infoItemPool;
        private ListBank<CardGameInfo> _infoListBank;

        public void Initialize()
        {
            // Without a configured parent, pooled cells are created under this object.
            if (_itemSpawnTarget == null)
                _itemSpawnTarget = this.transform;

            _infoItemPool = new ObjectPool<ModeTypeItem>(_modeTypeItemPrefab, POOL_START_SIZE, false, _itemSpawnTarget);
            _infoListBank = new ListBank<CardGameInfo>();

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // Starts the scroll rect from the newly created bank before any data is supplied.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RegisterEvent(Action<CardGameInfo, Transform> data)
        {
            SelectGameTypeCallBack = data;
        }

        public void SetListBank(List<CardGameInfo> data)
        {
            _infoListBank.SetListBankDatas(data);
            RefillData();

            RectTransform containerRectTransform = GetComponent<RectTransform>();
            // Example: 3 entries take the Content node's height, or 0 if that node is missing; 4
            // or more fix the height at 675 so the list scrolls.
            if (data.Count < SCROLL_VIEW_MAX_ITEM_COUNT)
            {
                RectTransform contentRectTransform = transform.Find(SCROLL_VIEW_CONTENT_PATH)?.GetComponent<RectTransform>();
                float height = contentRectTransform != null ? contentRectTransform.sizeDelta.y : 0f;
                containerRectTransform.sizeDelta = new Vector3(SCROLL_VIEW_WIDTH, height, 0f);
            }
            else
            {
                containerRectTransform.sizeDelta = new Vector3(SCROLL_VIEW_WIDTH, SCROLL_VIEW_HEIGHT_MAX, 0f);
            }
        }

        public UnityEngine.GameObject GetObject(int index)
        {
            // The index is ignored; any pooled cell can show any entry because ProvideData binds
            // it.
            return _infoItemPool.Spawn().gameObject;
        }

        /// <summary>
        /// 讀取模式資料並設定模式按鈕
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="idx"></param>
        public void ProvideData(Transform transform, int idx)
        {
            ModeTypeItem item = transform.GetComponent<ModeTypeItem>();
            CardGameInfo info = _infoListBank.GetListBankData(idx);
            // A zero scale would leave the cell invisible, so it is restored to one before
            // binding.
            if (item.GetComponent<RectTransform>().localScale == Vector3.zero)
                item.GetComponent<RectTransform>().localScale = Vector3.one;

            item.RegisterEvent(SelectGameTypeCallBack);
            item.Initialize();//============> 因為初始化在程式段，buffer初始化時機比較晚，因此直接ConfigureCell綁定的按鈕不會被註冊，所以需要初始化在ObjectPool提取後才行
            item.ConfigureCell(info, idx);
            // Reports once per bound cell, so the parent hears about every index that scrolls into
            // view.
            CurrentIndexCallBack?.Invoke(_infoListBank.GetListLength(), idx);
        }

        public void ReturnObject(Transform trans)
        {
            ModeTypeItem item = trans.GetComponent<ModeTypeItem>();
            // The cell goes back to the pool, where GetObject can hand it out again for another
            // index.
            _infoItemPool.Despawn(item);
        }

        /// <summary>
        /// 重新設定顯示的模式清單，捲動回第一個項目
        /// </summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        /// <summary>
        /// 重新設定顯示的模式清單，維持捲動位置
        /// </summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            // Unlike RefillData, this rebinds the current cells without rebuilding from the first
            // item.
            _loopScrollRect.RefreshCells();
        }
    }
}
