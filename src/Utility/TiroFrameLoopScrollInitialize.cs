/*
 * Connects a LoopScrollRect to a list of mission rows. Initialize creates the row pool, registers
 * this object as both prefab source and data source, and starts with an empty list. SetListBank
 * then swaps in the data and refills from the first row. Rows are spawned from and returned to the
 * pool as they scroll, and each row is configured again whenever it is provided.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// Feeds the newbie-mission (Tiro) LoopScrollRect with pooled mission rows; a row click goes to
    /// the registered callback.
    /// </summary>
    public class TiroFrameLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject TiroFrameItem;
        public Transform ItemSpawnTarget;

        private ListBank<TiroFrameItemInfo> _infoListBank = new ListBank<TiroFrameItemInfo>();
        private Action<TiroFrameItemInfo, Transform> _onItemClick;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<TiroFrameLoopScrollItem> _infoItemPool;

        public void Initialize()
        {
            if (ItemSpawnTarget == null)
                ItemSpawnTarget = transform;
            _infoItemPool = new ObjectPool<TiroFrameLoopScrollItem>(TiroFrameItem, 10, true, ItemSpawnTarget, "", null, null);
            // Replaces any earlier data, so calling Initialize again leaves the scroll empty until
            // the next SetListBank.
            _infoListBank = new ListBank<TiroFrameItemInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0f);
        }

        public void RegisterEvent(Action<TiroFrameItemInfo, Transform> onItemClick)
        {
            _onItemClick = onItemClick;
        }

        /// <summary>
        /// Needs Initialize first, since it uses the scroll found there.
        /// </summary>
        public void SetListBank(List<TiroFrameItemInfo> data)
        {
            _infoListBank.SetListBankDatas(data);
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells(0, 0f);
        }

        public GameObject GetObject(int index)
        {
            // The index is ignored; rows are interchangeable and get their content in ProvideData.
            return _infoItemPool.Spawn(true).gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<TiroFrameLoopScrollItem>();
            item.transform.localScale = Vector3.one;
            item.Initialize(_loopScrollRect);
            item.ConfigureCell(_infoListBank.GetListBankData(idx), idx);
            // The callback is copied at provide time, so rows already shown keep their old
            // callback until they are provided again.
            item.RegisterEvent(_onItemClick);
        }

        public void ReturnObject(Transform trans)
        {
            _infoItemPool.Despawn(trans.GetComponent<TiroFrameLoopScrollItem>());
        }
    }
}
