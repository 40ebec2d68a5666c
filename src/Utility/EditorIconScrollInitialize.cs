/*
 * Feeds avatar icon cells to a LoopScrollRect on the same GameObject, acting as both its prefab
 * source and its data source. Cells come from a pool of EditorIconItem instances and take their
 * data from a ListBank of IconEdit entries. Clicks on any cell are forwarded through one
 * IconCallback. Initialization must run before any other member, because it creates the pool and
 * the bank and wires up the scroll rect, which starts with a count of zero.
 */
using System;
using System.Collections.Generic;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;
using Component = UnityEngine.Component;

namespace Utility
{
    public class EditorIconScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int ScrollPoolSize = 10;  // 兼容LoopScrollRect單次Fill最大填入數
        public Action<int> IconCallback;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new ();

        [UnityEngine.Serialization.FormerlySerializedAs("InboxItem")] [SerializeField]
        private GameObject _inboxItemPrefab;

        [UnityEngine.Serialization.FormerlySerializedAs("ItemSpawnTarget")] [SerializeField]
        private Transform _itemSpawnTarget;

        [UnityEngine.Serialization.FormerlySerializedAs("Conetent")] [SerializeField]
        private Transform _content;

        private ListBank<IconEdit> _infoListBank;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<EditorIconItem> _infoItemPool;
        public int PickedId { get; set; }

        public void Initialization()
        {
            if (_itemSpawnTarget == null)
            {
                _itemSpawnTarget = transform;
            }

            _infoItemPool = new(
                _inboxItemPrefab,
                ScrollPoolSize,
                false,
                _itemSpawnTarget,
                "",
                OnCreateItem
            );
            _infoListBank = new ListBank<IconEdit>();

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;

            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();

            _content = RootTransformCache.Select(transform, "Content").GetOrAddComponent<Transform>();
        }

        /// <summary>
        /// This only stores the data; RefillData or RefreshData must follow for the scroll rect to
        /// pick up the new count.
        /// </summary>
        public void SetListBank(List<IconEdit> battlePassItemInfos)
        {
            _infoListBank.SetListBankDatas(battlePassItemInfos);
        }

        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        /// <summary>
        /// Called for each visible index. Removing the handler before adding it keeps a reused cell
        /// subscribed once rather than once per bind.
        /// </summary>
        public void ProvideData(Transform transform, int idx)
        {
            var item = transform.GetComponent<EditorIconItem>();
            if (item != null)
            {
                var infoIconEdit = _infoListBank.GetListBankData(idx);
                item.SetIcon(infoIconEdit,PickedId);
                item.IconCallback -= OnIconCallback;
                item.IconCallback += OnIconCallback;
            }
        }

        /// <summary>
        /// Cells are reset and unsubscribed before returning to the pool, so a pooled cell shows
        /// nothing and raises no callback.
        /// </summary>
        public void ReturnObject(Transform trans)
        {
            var item = trans.GetComponent<EditorIconItem>();
            if (item != null)
            {
                item.Reset();
                item.IconCallback -= OnIconCallback;
                _infoItemPool.Despawn(item);
            }
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }


        public void Reset()
        {
            _infoItemPool.ResetPoolAll((item) =>
            {
                item.Reset();
            });
        }

        /// <summary>
        /// PickedId is stored so that cells bound later by ProvideData show the mark too. For cells
        /// already in use this only sets marks, so Unpick must be called first to clear an earlier
        /// choice.
        /// </summary>
        public void IsPick(int id = 0)
        {
            PickedId = id;
            foreach (var poolData in _infoItemPool.GetInUsePoolList())
            {
                var obj = poolData.gameObject.GetComponent<EditorIconItem>();
                obj.IsPick(id);
            }
        }

        public void Unpick()
        {
            foreach (var poolData in _infoItemPool.GetInUsePoolList())
            {
                var obj = poolData.gameObject.GetComponent<EditorIconItem>();
                obj.Unpick();
            }
        }

        /// <summary>
        /// With no listener set, the forward does nothing.
        /// </summary>
        private void OnIconCallback(int obj)
        {
            IconCallback?.Invoke(obj);
        }

        private void OnCreateItem(EditorIconItem item)
        {

        }
    }

    [Serializable]
    public class IconEdit
    {
        public int ID;
        public bool Having;
    }
}
