using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility.Other
{
    /// <summary>
    /// Binds a list of data to a LoopScrollRect: cells are pooled copies of one item prefab, and
    /// each cell is filled by the bind callback (item, data, index) when the scroll shows it.
    /// </summary>
    public class ScrollListController<TData, TItem> : LoopScrollPrefabSource, LoopScrollDataSource where TItem : Component
    {
        private readonly LoopScrollRect _loopScrollRect;
        private readonly ObjectPool<TItem> _pool;
        private readonly Action<TItem, TData, int> _bind;

        /// <summary>The list being shown (the one last given to SetData).</summary>
        public List<TData> Datas { get; private set; } = new List<TData>();

        public ScrollListController(LoopScrollRect loopScrollRect, GameObject itemPrefab, Action<TItem, TData, int> bind, Transform spawnTarget, int poolSize = 0)
        {
            _loopScrollRect = loopScrollRect;
            _bind = bind;
            _pool = new ObjectPool<TItem>(itemPrefab, poolSize, true, spawnTarget);
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = 0;
        }

        /// <summary>Shows a new list from its start.</summary>
        public void SetData(List<TData> data)
        {
            Datas = data ?? new List<TData>();
            RefillData();
        }

        /// <summary>Rebuilds the cells from the start of the list.</summary>
        public void RefillData()
        {
            _loopScrollRect.totalCount = Datas.Count;
            _loopScrollRect.RefillCells();
        }

        /// <summary>Fills the shown cells again, keeping the scroll position.</summary>
        public void RefreshData()
        {
            _loopScrollRect.totalCount = Datas.Count;
            _loopScrollRect.RefreshCells();
        }

        public GameObject GetObject(int index)
        {
            var item = _pool.Spawn();
            return item != null ? item.gameObject : null;
        }

        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<TItem>();
            if (item != null) _pool.Despawn(item);
        }

        public void ProvideData(Transform transform, int idx)
        {
            if (idx < 0 || idx >= Datas.Count) return;
            var item = transform.GetComponent<TItem>();
            if (item == null) return;
            transform.localScale = Vector3.one;
            _bind?.Invoke(item, Datas[idx], idx);
        }
    }
}
