/*
 * Serves as both the prefab source and the data source of a LoopScrollRect. It takes
 * CharacterItemActor cells from an object pool when the scroll view asks for them and returns them
 * when they scroll out. Initialize must run before SetListBank or a refresh, because it creates
 * the pool and the list bank. SetListBank replaces the data and rebuilds the cells.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;

namespace Lobby
{
    public class CharacterUIScrollInitialize: MonoBehaviour,LoopScrollPrefabSource, LoopScrollDataSource
    {
        [SerializeField] private GameObject InboxItem;

        [Header("Spawn Scroll Item On")]
        [SerializeField] private Transform ItemSpawnTarget;

        // Components
        private ListBank<Utility.CharacterClass> infoListBank;
        private LoopScrollRect _loopScrollRect;
        private ObjectPool<CharacterItemActor> _infoItemPool;

        public void Initialize()
        {
            // Without an assigned target, pooled cells are spawned under this object.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            
            _infoItemPool = new ObjectPool<CharacterItemActor>(
                InboxItem,
                10,
                false, ItemSpawnTarget, "", null, null);

            infoListBank = new ListBank<Utility.CharacterClass>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;

            // The initial cell count comes from the new bank's current length.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void SetListBank(System.Collections.Generic.List<Utility.CharacterClass> data)
        {
            infoListBank.SetListBankDatas(data);
            RefillData();
        }

        public GameObject GetObject(int index)
        {
            return _infoItemPool.Spawn().gameObject;
        }

        public void ProvideData(Transform transform, int idx)
        {
            var Item = transform.GetComponent<CharacterItemActor>();
            infoListBank.GetListBankData(idx);
        }

        public void ReturnObject(Transform trans)
        {
            var Item = trans.GetComponent<CharacterItemActor>();
            _infoItemPool.Despawn(Item);
        }

        public void RefillData()
        {
            // Rebuilds the cells through RefillCells after a data change.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
        }

        public void RefreshData()
        {
            // Updates the cell count and calls RefreshCells, which redraws the existing cells
            // rather than rebuilding them.
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefreshCells();
        }
    }
}
