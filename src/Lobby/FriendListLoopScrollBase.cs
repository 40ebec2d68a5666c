using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// Base of the friend lists on a LoopScrollRect: pooled rows of <typeparamref name="TItem"/>
    /// filled from a list of FriendInfo. Subclasses wire each new row once (OnCreateItem) and fill
    /// it for a friend on every bind (ProvideItemData). The row template is ItemPrefab, or the
    /// first child of the scroll content when none is set.
    /// </summary>
    public abstract class FriendListLoopScrollBase<TItem> : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
        where TItem : Component
    {
        private const int PoolSize = 10;

        public GameObject ItemPrefab;

        protected LoopScrollRect Scroll;
        protected ListBank<FriendInfo> infoListBank = new ListBank<FriendInfo>();
        private ObjectPool<TItem> _pool;

        public void Initialization()
        {
            Scroll = GetComponent<LoopScrollRect>();
            if (ItemPrefab == null && Scroll.content != null && Scroll.content.childCount > 0)
            {
                ItemPrefab = Scroll.content.GetChild(0).gameObject;
                ItemPrefab.SetActive(false);
            }
            _pool = new ObjectPool<TItem>(ItemPrefab, PoolSize, true, transform, string.Empty, OnCreateItem);
            infoListBank = new ListBank<FriendInfo>();
            Scroll.prefabSource = this;
            Scroll.dataSource = this;
            Scroll.totalCount = 0;
            Scroll.RefillCells();
        }

        public virtual void SetListBank(List<FriendInfo> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public void RefillData()
        {
            Scroll.totalCount = infoListBank.GetListLength();
            Scroll.RefillCells();
        }

        public void RefreshData()
        {
            Scroll.totalCount = infoListBank.GetListLength();
            Scroll.RefreshCells();
        }

        /// <summary>Called once for each row the pool makes.</summary>
        protected virtual void OnCreateItem(TItem item) { }

        /// <summary>Fills a row for one friend; called on every bind.</summary>
        protected abstract void ProvideItemData(TItem item, FriendInfo data);

        public GameObject GetObject(int index)
        {
            var item = _pool.Spawn();
            return item != null ? item.gameObject : null;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<TItem>();
            if (item == null) return;
            transform.localScale = Vector3.one;
            ProvideItemData(item, infoListBank.GetListBankData(idx));
        }

        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<TItem>();
            if (item != null) _pool.Despawn(item);
        }
    }
}
