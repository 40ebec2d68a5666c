/*
 * Feeds result rows to a LoopScrollRect, which asks this component for pooled cell objects through
 * GetObject and ReturnObject and for row contents through ProvideData. Row data lives in a
 * ListBank, and Initialize must run before SetListBank, RefillData or RefrashData because it
 * creates the pool, the bank and the scroll rect link. RefillData rebuilds the cells from the
 * first row, while RefrashData rebinds the cells already shown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 予選結果のループスクロール初期化スクリプト
    /// </summary>
    public class QualifyingResultDataLoopScrollInitialize : MonoBehaviour,
         LoopScrollPrefabSource,
         LoopScrollDataSource
    {
        #region 変数宣言

        /// <summary>
        /// 結果リスト
        /// </summary>
        List<ResultDataInfo> _infoList = new List<ResultDataInfo>();

        /// <summary>
        /// ループスクロールのUIに表示するアイテム
        /// </summary>
        public GameObject InboxItem;

        /// <summary>
        /// 生成するアイテムのペアレント先
        /// </summary>
        public Transform ItemSpawnTarget;

        /// <summary>
        /// データリスト
        /// </summary>
        public ListBank<ResultDataInfo> infoListBank;

        /// <summary>
        /// loop scroll rectコンポーネント
        /// </summary>
        UnityEngine.UI.LoopScrollRect _loopScrollRect;

        /// <summary>
        /// 結果アイテムプール
        /// </summary>
        ObjectPool<ResultDataItem> _infoItemPool;

        public System.Action<Transform> DeleteCallBack;
        public System.Action<Transform> AwardGetCallBack;
        public System.Action<int, int> CurrentIndexCallBack;

        #endregion

        #region メソッド

        /// <summary>
        /// 値生成時のイベント
        /// </summary>
        private void OnCreateItem(ResultDataItem item)
        {
            // Called by the pool when it creates an instance, so each item gets the scroll rect
            // once rather than on every reuse.
            item.Initialize(_loopScrollRect);
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize()
        {
            // With no target set, pooled items are parented under this object.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = this.transform;
            }

            // The pool clones InboxItem under ItemSpawnTarget and runs OnCreateItem on each new
            // instance.
            _infoItemPool = new ObjectPool<ResultDataItem>(InboxItem, 10, false, ItemSpawnTarget, onCreated: OnCreateItem);

            // A new bank is created on every call, so calling Initialize again drops any loaded
            // rows.
            infoListBank = new ListBank<ResultDataInfo>();
            _infoList = new List<ResultDataInfo>();

            // ロードスクロールコンポーネント取得
            _loopScrollRect = GetComponent<LoopScrollRect>();
            // Sources are assigned before totalCount and RefillCells so the refill can already
            // request cells from this component.
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0);
        }

        /// <summary>
        /// データの設定
        /// </summary>
        public void SetListBank(List<ResultDataInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        /// <summary>
        /// 生成時
        /// </summary>
        public GameObject GetObject(int index)
        {
            // Cells come from the pool instead of being instantiated by the scroll rect.
            var infoItem = _infoItemPool.Spawn();
            return infoItem.gameObject;
        }

        /// <summary>
        /// 値生成時
        /// </summary>
        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<ResultDataItem>();
            var info = infoListBank.GetListBankData(idx);
            // A cell whose scale was left at zero is set back to 1 before it is filled, otherwise
            // it would stay invisible.
            if (item.GetComponent<RectTransform>().localScale == new Vector3(0, 0, 0))
            {
                item.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
            }
            item.ConfigureCell(info, idx);
        }

        /// <summary>
        /// 削除時
        /// </summary>
        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<ResultDataItem>();
            // Returned cells go back to the pool for reuse by GetObject.
            _infoItemPool.Despawn(item);
        }

        /// <summary>
        /// データを更新
        /// </summary>
        public void RefillData()
        {
            // Recounts rows and rebuilds the cells starting from the first row.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0);
        }
        
        /// <summary>
        /// データを更新
        /// </summary>
        public void RefrashData()
        {
            // Recounts rows but only refreshes the cells already in view, without rebuilding from
            // the top.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }

        #endregion
    }
}
