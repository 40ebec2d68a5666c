/*
 * Sets up the looped scroll list of plan rows: cells are built from the PlanItem prefab and
 * configured through SocietiesPlanItemActor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    public class SocietiesPlanLoopScrollInitialize : MonoBehaviour
    {
        public GameObject PlanItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesPlanInfo, SocietiesPlanItemActor> _list;

        public long SelectedPlanLevel { get; set; }
        public bool CanManage { get; set; }
        public Action<SocietiesPlanInfo> OnClickActivate { get; set; }

        /// <summary>
        /// Must run before the data methods, which do nothing while _list is null. The
        /// LoopScrollRect is taken from this same object, and the spawn target defaults to this
        /// transform.
        /// </summary>
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesPlanInfo, SocietiesPlanItemActor>(
                _loopScrollRect, PlanItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx, SelectedPlanLevel, CanManage, OnClickActivate);
                },
                ItemSpawnTarget, SocietiesPlanDefine.PlanCount);
        }

        public void SetListBank(List<SocietiesPlanInfo> data)
        {
            _list?.SetData(data);
        }

        public void RefillData()
        {
            _list?.RefillData();
        }

        public void RefreshData()
        {
            _list?.RefreshData();
        }
    }
}
