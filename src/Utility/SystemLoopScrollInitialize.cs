/*
 * Feeds a LoopScrollRect with pooled system chat rows. Initialize builds an item pool from
 * SystemFrameItem, creates an empty data bank and registers this component as both prefab source
 * and data source. After that the scroll rect calls GetObject, ProvideData and ReturnObject as
 * rows enter and leave view. SetListBank replaces the data and rebuilds from the top, while
 * RefrashData keeps the position and only redraws. Initialize must run before any other call,
 * because the pool, bank and rect reference are created there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Utility
{
    public class SystemLoopScrollInitialize : MonoBehaviour, LoopScrollPrefabSource, LoopScrollDataSource
    {
        public GameObject SystemFrameItem;
        public Transform ItemSpawnTarget;
        /// <summary>
        /// Replaced by a new bank in Initialize, so any data assigned before that call is lost.
        /// </summary>
        public ListBank<TiroFrameItemInfo> infoListBank;
        public Action<TiroFrameItemInfo, Transform> ShowDetialCallBack;

        private LoopScrollRect _loopScrollRect;
        private ObjectPool<TiroFrameLoopScrollItem> _infoItemPool;
        private List<TiroFrameItemInfo> _infoList = new List<TiroFrameItemInfo>();

        /// <summary>
        /// Editor hook: fills missing references by path when the component is added.
        /// </summary>
        private void Reset()
        {
            AutoBindReferences();
        }

        /// <summary>
        /// Editor hook: runs the same binding on every inspector edit.
        /// </summary>
        private void OnValidate()
        {
            AutoBindReferences();
        }

        public void Initialize()
        {
            if( ItemSpawnTarget == null ) {
                // Falls back to this object when neither the inspector nor AutoBindReferences set
                // a target.
                ItemSpawnTarget = transform;
            }
            _infoItemPool = new ObjectPool<TiroFrameLoopScrollItem>( SystemFrameItem, 10, false, ItemSpawnTarget, "", null, null );
            infoListBank = new ListBank<TiroFrameItemInfo>();
            _infoList = new List<TiroFrameItemInfo>();
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _loopScrollRect.prefabSource = this;
            _loopScrollRect.dataSource = this;
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            _loopScrollRect.RefillCells( 0, 0f );
        }

        public void RegisterEvent( Action<TiroFrameItemInfo, Transform> detial )
        {
            ShowDetialCallBack = detial;
        }

        public void SetListBank( List<TiroFrameItemInfo> data )
        {
            infoListBank.SetListBankDatas( data );
            RefillData();
        }

        public GameObject GetObject( int index )
        {
            // The index is ignored; every row comes from the same pool and gets its content later
            // in ProvideData.
            return _infoItemPool.Spawn( true ).gameObject;
        }

        public void ProvideData( Transform transform, int idx )
        {
            TiroFrameLoopScrollItem item = transform.GetComponent<TiroFrameLoopScrollItem>();
            TiroFrameItemInfo info = infoListBank.GetListBankData( idx );
            // Scale is forced to 1 on every fill, whatever the pooled object's previous scale.
            item.transform.localScale = new Vector3( 1f, 1f, 1f );
            // Initialization, data, index and callback are all reapplied on each fill, so a
            // recycled row shows nothing from its previous use.
            item.Initialize( _loopScrollRect );
            item.ConfigureCell( info, idx );
            item.RegisterEvent( ShowDetialCallBack );
        }

        public void ReturnObject( Transform trans )
        {
            TiroFrameLoopScrollItem item = trans.GetComponent<TiroFrameLoopScrollItem>();
            _infoItemPool.Despawn( item );
        }

        public void RefillData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            // RefillCells(0, 0f) rebuilds starting at the first item, so the view jumps back to
            // the top.
            _loopScrollRect.RefillCells( 0, 0f );
        }

        public void RefrashData()
        {
            _loopScrollRect.totalCount = infoListBank.GetListLength();
            // Updates the count and redraws the current cells without moving the scroll position.
            _loopScrollRect.RefreshCells();
        }

        private void AutoBindReferences()
        {
            if( SystemFrameItem == null ) {
                Transform item = transform.Find( "Viewport/Content/item_SystemChat" );
                if( item != null ) {
                    SystemFrameItem = item.gameObject;
                }
            }
            if( ItemSpawnTarget == null ) {
                // The ?. guards a root object with no parent; without a TargetPool sibling, items
                // spawn under this object.
                Transform pool = transform.parent?.Find( "TargetPool" );
                ItemSpawnTarget = pool != null ? pool : transform;
            }
        }
    }
}
