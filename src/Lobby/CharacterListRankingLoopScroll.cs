/*
 * Adapts a list of OverallRankItemInfo to a LoopScrollRect, acting as both its prefab source and
 * its data source. Cells are CharacterRankingItemActor instances taken from an object pool and
 * bound to data by index. Initialize must run before SetData or ScrollToIndex, because it creates
 * the pool and looks up the scroll rect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 角色排名分頁的虛擬捲動列表（回收池）。
    /// </summary>
    public class CharacterListRankingLoopScroll : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        // 列表項預製體（CharacterRankingItem）
        public GameObject Prefab;
        // 列表生成的位置
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<CharacterRankingItemActor> _itemPool;
        private List<OverallRankItemInfo> _dataList = new List<OverallRankItemInfo>();

        // 初始化列表
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                // Spawned cells go under this object when no spawn target is assigned.
                ItemSpawnTarget = transform;
            }

            // The pool is created from Prefab with 10 initial items.
            _itemPool = new ObjectPool<CharacterRankingItemActor>(Prefab, 10, false, ItemSpawnTarget);
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            // The list starts empty until SetData supplies rows.
            _loopScrollRect.totalCount = 0;
            _loopScrollRect.RefillCells();
        }

        // 設定資料
        public void SetData(List<OverallRankItemInfo> data)
        {
            // A null list becomes an empty one, so the count and index lookups stay valid; a
            // non-null list is stored as given and not copied.
            _dataList = data ?? new List<OverallRankItemInfo>();
            _loopScrollRect.totalCount = _dataList.Count;
            // 重新填充視口內的項目
            _loopScrollRect.RefillCells();
        }

        // 捲動到指定位置（0 基）
        public void ScrollToIndex(int index)
        {
            // Indexes outside the current data are ignored. Valid ones scroll over 0.5 seconds.
            if (index < 0 || index >= _dataList.Count) return;
            _loopScrollRect.ScrollToCellWithinTime(index, 0.5f);
        }

        // 取得項目物件
        public GameObject GetObject(int index)
        {
            CharacterRankingItemActor item = _itemPool.Spawn();
            return item.gameObject;
        }

        // 提供資料
        public void ProvideData(Transform transform, int idx)
        {
            CharacterRankingItemActor item = transform.GetComponent<CharacterRankingItemActor>();
            OverallRankItemInfo data = _dataList[idx];

            LayoutElement layout = transform.GetComponent<LayoutElement>();
            if (layout != null)
            {
                // The layout's preferred height is set to the cell's current rect height, so the
                // scroll layout uses the prefab's own height.
                layout.preferredHeight = transform.GetComponent<RectTransform>().sizeDelta.y;
            }

            if (item == null)
            {
                return;
            }
            // Binding happens only when the cell has the row component; otherwise only the height
            // fix is applied.
            item.ConfigureCell(data, idx);
        }

        // 歸還項目物件
        public void ReturnObject(Transform trans)
        {
            CharacterRankingItemActor item = trans.GetComponent<CharacterRankingItemActor>();
            // Cells without the row component are not returned to the pool.
            if (item != null) _itemPool.Despawn(item);
        }
    }
}
