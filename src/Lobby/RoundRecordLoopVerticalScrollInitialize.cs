/*
 * Feeds a LoopScrollRect of round records from a ListBank and recycles RoundRecordActor cells
 * through a pool sized 10. Initialize must run first, because it creates the pool and the bank and
 * registers this object as the scroll's prefab and data source. SetListBank then replaces the data
 * and rebuilds the cells, and the scroll calls GetObject, ProvideData and ReturnObject as cells
 * come and go.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// Initialize LoopScrollRect, use Utility.Other.ListBank to input types
    /// </summary>
    public class RoundRecordLoopVerticalScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        private const int ScrollPoolSize = 10;

	    [FormerlySerializedAs("InboxItem")]
		[SerializeField]
		private GameObject _inboxItemPrefab;        //item prefab

		[FormerlySerializedAs("ItemSpawnTarget")] [SerializeField]
		private Transform _itemSpawnTarget;

		private ListBank<UserRecordList> _infoListBank;             //data store
		private LoopScrollRect _loopScrollRect;                 //scroll rect
		private ObjectPool<RoundRecordActor> _infoItemPool;

		//Initialize, must call this function
		public void Initialize()
		{
		    if (_itemSpawnTarget == null) _itemSpawnTarget = transform;

            _infoItemPool = new ObjectPool<RoundRecordActor>(_inboxItemPrefab, ScrollPoolSize, false, _itemSpawnTarget);
            _infoListBank = new ListBank<UserRecordList>();

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;

            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
		}

		//brings data to ListBank
		public void SetListBank(List<UserRecordList> data)
		{
            _infoListBank.SetListBankDatas(data);
            RefillData();
		}

		public GameObject GetObject(int index)
		{
            // The index is ignored: any pooled cell is reused, and ProvideData fills it
            // afterwards.
            return _infoItemPool.Spawn().gameObject;
        }

		//To bring data to item
		public void ProvideData(Transform transform, int idx)
		{
            var item = transform.GetComponent<RoundRecordActor>();
            var info = _infoListBank.GetListBankData(idx);
            // Runs for each row a cell shows, so a recycled actor receives the new row's record
            // and index every time.
            item.Initialize(info, _loopScrollRect);
            item.ConfigureCell(info, idx);
        }

		public void ReturnObject(Transform trans)
		{
            var item = trans.GetComponent<RoundRecordActor>();
			_infoItemPool.Despawn(item);
        }

        // fill data.
		public void RefillData()
		{
		    // totalCount is reset from the bank before the rebuild so the scroll matches the new
		    // row count.
		    _loopScrollRect.totalCount = _infoListBank.GetListLength();
            _loopScrollRect.RefillCells();
		}

        // refresh.
        public void RefreshData()
        {
            _loopScrollRect.totalCount = _infoListBank.GetListLength();
            // Unlike RefillData, this refreshes the cells already shown instead of rebuilding
            // them.
            _loopScrollRect.RefreshCells();
        }
    }
}
