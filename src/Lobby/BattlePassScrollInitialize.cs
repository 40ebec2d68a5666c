/*
 * Supplies battle pass rows to a LoopScrollRect by serving as both its prefab source and data
 * source: cells are spawned from an object pool and filled with the BattlePassItemInfo at their
 * index. Initialization must run first, because it creates the pool and the data bank and hooks
 * this component into the scroll rect. After that, SetListBank stores new data and RefillData
 * pushes the row count and rebuilds the cells. Two dictionaries map between visible index and cell
 * transform and are kept in step as cells are provided and returned, so LiveCells shows which cell
 * currently displays each index.
 */
using DG.Tweening;
using SuperScrollView;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Other;
using System.Collections.Generic;
using UnityEngine.EventSystems;

using Utility.Extensions;

namespace Lobby
{
    public class BattlePassScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource,
        IBeginDragHandler,
        IEndDragHandler
    {
        #region Private Field

        private const string NodeContent = "Content";
        public  Transform    Content;
        private const int    PoolStartSize = 10;

        [SerializeField]
        [FormerlySerializedAs("InboxItem")]
        private GameObject _inboxItem; //列表項

        [SerializeField]
        [FormerlySerializedAs("ItemSpawnTarget")]
        private Transform _itemSpawnTarget; //列表項生成處

        private ListBank<BattlePassItemInfo>  _infoListBank;
        private LoopScrollRect                _loopScrollRect;
        private ObjectPool<BattlePassItem>    _infoItemPool;
        public  Action                        BeginDrag;
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        private readonly Dictionary<int, Transform> _liveCells = new();
        private readonly Dictionary<Transform, int> _liveIndices = new();
        #endregion

        #region Public

        public void Initialization()
        {
            // With no spawn parent assigned, pooled cells are created under this object.
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }
            // The pool starts with 10 cells, and every cell it creates passes through
            // OnCreateItem.
            _infoItemPool = new ObjectPool<BattlePassItem>(_inboxItem, PoolStartSize, false, _itemSpawnTarget, "", OnCreateItem);
            _infoListBank = new ListBank<BattlePassItemInfo>();
            //创建Item项的时候将LoopScrollRect作为初始化参数传入
            _loopScrollRect            = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource   = this;
            _loopScrollRect.totalCount   = _infoListBank.GetListLength();

            _loopScrollRect.RefillCells();

            // The child named "Content" is looked up and cached in RootTransformCache.
            Content = Utilities.Select(RootTransformCache, transform, NodeContent).GetOrAddComponent<Transform>();
        }
        public void SetListBank(List<BattlePassItemInfo> battlePassItemInfos)
        {
            _infoListBank.SetListBankDatas(battlePassItemInfos);
        }

        public LoopScrollRect LoopScrollRect => _loopScrollRect;

        public Dictionary<int, Transform> LiveCells => _liveCells;

        public BattlePassItemInfo GetData(int index)
        {
            // Negative indices return null and never reach the bank.
            if (index < 0)
            {
                return null;
            }
            return _infoListBank?.GetListBankData(index);
        }

        /// <summary>
        /// Returns the first position whose row is not a title and whose SelfLevel matches, or -1
        /// when there is no data or no match; for rows [title, level 1, level 2], asking for level
        /// 2 gives 2.
        /// </summary>
        public int IndexOfLevel(int level)
        {
            var data = _infoListBank?.LoopListBankDatas;
            if (data == null)
            {
                return -1;
            }
            for (int i = 0; i < data.Count; i++)
            {
                var item = data[i];
                if (item != null && !item.IsTitle && item.SelfLevel == level)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index is ignored, so every request takes the next pooled cell.
        /// </summary>
        public GameObject GetObject(int index) { return _infoItemPool.Spawn().gameObject; }

        public void ProvideData(Transform transform, int idx)
        {
            // Tracking runs before the BattlePassItem check, so LiveCells records the new index
            // even for a cell without that script.
            TrackLiveCell(transform, idx);
            var script = transform.GetComponent<BattlePassItem>();
            if (script != null)
            {
                var initInfo = _infoListBank.GetListBankData(idx);
                script.SetData(initInfo);
                script.Refresh();
            }
        }

        public void ReturnObject(Transform trans)
        {
            UntrackLiveCell(trans);
            //回收的时候，虽然Item项已经始终保持缩放为1，但如果回收的时候还处于Tween动态的过程中，Tweener就会中断无法恢复，所以这里再强制设置一次缩放为1
            if (trans != null)
            {
                trans.localScale = Vector3.one;
            }
            var script = trans.GetComponent<BattlePassItem>();
            if (script != null)
            {
                script.Reset();
                _infoItemPool.Despawn(script);
            }
        }

        public void RefillData()
        {
            // The scroll rect only learns the row count set by SetListBank when this runs.
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            BattlePassEvent.Trigger(BattlePassType.ResetSpineExp,null,null,null);
            BeginDrag?.Invoke();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        #endregion

        private void TrackLiveCell(Transform trans, int idx)
        {
            if (trans == null)
            {
                return;
            }

            // A cell can be handed a new index without first being returned; its old index entry
            // is dropped only if it still points to this cell, because another cell may already
            // own that index. For example, if cell A moves from 3 to 7, entry 3 is removed if it
            // is still A, and then 7 maps to A.
            if (_liveIndices.TryGetValue(trans, out var oldIdx) && oldIdx != idx)
            {
                if (_liveCells.TryGetValue(oldIdx, out var oldTrans) && oldTrans == trans)
                {
                    _liveCells.Remove(oldIdx);
                }
            }

            _liveIndices[trans] = idx;
            _liveCells[idx] = trans;
        }

        private void UntrackLiveCell(Transform trans)
        {
            if (trans == null)
            {
                return;
            }

            if (_liveIndices.TryGetValue(trans, out var idx))
            {
                // The same ownership check applies here, so a cell that has already been
                // reassigned does not remove the newer mapping.
                if (_liveCells.TryGetValue(idx, out var current) && current == trans)
                {
                    _liveCells.Remove(idx);
                }
                _liveIndices.Remove(trans);
            }
        }

        private void OnCreateItem(BattlePassItem item)
        {
            // Each pooled cell receives the scroll rect it lives in.
            item.Initialization(_loopScrollRect);
        }
    }
}
