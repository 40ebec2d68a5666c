/*
 * Feeds a list of ranking entries to a LoopScrollRect by acting as both its prefab source and its
 * data source. Cells come from an object pool and are returned to it, and ProvideData binds entry
 * idx to whichever cell the scroller asks about. Initialize must run before SetData or
 * ScrollToIndex, because it creates the pool and wires the scroller.
 */
using UnityEngine;
using System.Collections.Generic;
using Utility.Other;
using UnityEngine.UI;

namespace Lobby
{
    public class ScoreRankingLoopScroll : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject Prefab;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<ScoreRankingItemActor> _itemPool;
        private List<OverallRankItemInfo> _dataList = new List<OverallRankItemInfo>();

        public void Initialize()
        {
            if (ItemSpawnTarget == null)
                ItemSpawnTarget = transform;

            _itemPool = new ObjectPool<ScoreRankingItemActor>(Prefab, 10, false, ItemSpawnTarget);
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The scroller starts with no cells until SetData supplies entries.
            _loopScrollRect.totalCount = 0;
            _loopScrollRect.RefillCells();
        }

        public void SetData(List<OverallRankItemInfo> data)
        {
            // Null is treated as an empty list. The given list is kept by reference, not copied.
            _dataList = data ?? new List<OverallRankItemInfo>();
            _loopScrollRect.totalCount = _dataList.Count;
            _loopScrollRect.RefillCells();
        }

        public void ScrollToIndex(int index)
        {
            // Out-of-range indexes, including any index on an empty list, are ignored. Valid ones
            // scroll over half a second.
            if (index < 0 || index >= _dataList.Count)
                return;

            _loopScrollRect.ScrollToCellWithinTime(index, 0.5f);
        }

        /// <summary>
        /// The index is not used here because entry data is bound later in ProvideData.
        /// </summary>
        public GameObject GetObject(int index)
        {
            return _itemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            ScoreRankingItemActor item = transform.GetComponent<ScoreRankingItemActor>();
            OverallRankItemInfo info = _dataList[idx];
            LayoutElement layoutElement = transform.GetComponent<LayoutElement>();
            // Copying the rect's current height into the layout element keeps layout spacing equal
            // to the cell's actual size.
            if (layoutElement != null)
                layoutElement.preferredHeight = transform.GetComponent<RectTransform>().sizeDelta.y;
            // A cell without the actor still gets its height set but receives no data.
            if (item == null)
                return;

            item.ConfigureCell(info, idx);
        }

        public void ReturnObject(Transform trans)
        {
            // Objects without the actor are not handed back to the pool.
            ScoreRankingItemActor item = trans.GetComponent<ScoreRankingItemActor>();
            if (item != null)
                _itemPool.Despawn(item);
        }
    }
}
