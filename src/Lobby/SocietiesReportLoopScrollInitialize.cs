/*
 * Builds the report list on a LoopScrollRect by giving a ScrollListController the item prefab, a
 * spawn parent and a bind callback. Initialize must run before SetListBank, RefillData or
 * RefrashData, because those calls use the _list it creates. On every bind the callback re-runs
 * item Initialize and reassigns OnReplayCall before ConfigureCell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>社團戰報清單初始化器：item 從 ReportItem prefab 複製後重用</summary>
    public class SocietiesReportLoopScrollInitialize : MonoBehaviour
    {
        public GameObject ReportItem = null;                // item prefab
        public Transform ItemSpawnTarget = null;            // item 掛載點（未綁時預設為自身 transform）

        public Action<SocietiesReportInfo> OnReplayClicked = null;

        private LoopScrollRect _loopScrollRect = null;
        private Utility.Other.ScrollListController<SocietiesReportInfo, SocietiesReportItemActor> _list = null;

        public void Initialize()
        {
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            // Expects a LoopScrollRect on this same GameObject.
            _loopScrollRect = GetComponent<LoopScrollRect>();

            _list = new Utility.Other.ScrollListController<SocietiesReportInfo, SocietiesReportItemActor>(
                _loopScrollRect, ReportItem, (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    // Copied at bind time. If OnReplayClicked changes later, an already bound item
                    // sees the new handler only on its next bind.
                    item.OnReplayCall = OnReplayClicked;
                    item.ConfigureCell(data, idx);
                }, ItemSpawnTarget, 6);
        }

        public void SetListBank(List<SocietiesReportInfo> data)
        {
            _list.SetData(data);
        }

        public void RefillData()
        {
            _list.RefillData();
        }

        public void RefrashData()
        {
            _list.RefreshData();
        }
    }
}
