/*
 * Hosts the milestone scroll list. Initialize creates a ScrollListController that pairs
 * SocietiesMilestoneInfo data with SocietiesMilestoneItemActor cells. Its bind closure reads the
 * week-wide properties each time a cell is configured, so they should be set before SetListBank,
 * RefillData or RefreshData to take effect. Those three calls do nothing until Initialize has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LoopScrollRect = UnityEngine.UI.LoopScrollRect;
using Utility.Other;

namespace Lobby
{
    public class SocietiesMilestoneLoopScrollInitialize : MonoBehaviour
    {
        public GameObject MilestoneItem;
        public Transform ItemSpawnTarget;

        public long MyDamage { get; set; }
        /// <summary>
        /// Defaults to true, so unless a caller clears it, cells draw the bar from the damage
        /// ratio.
        /// </summary>
        public bool HasMyDamage { get; set; } = true;
        public bool WeekCanRedeem { get; set; }
        public bool Sending { get; set; }
        public int TierCount { get; set; }
        public bool PendingSettle { get; set; }
        public Action<SocietiesMilestoneInfo> OnClickRedeem { get; set; }

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesMilestoneInfo, SocietiesMilestoneItemActor> _list;

        /// <summary>
        /// ItemSpawnTarget defaults to this object's transform, and the LoopScrollRect is expected
        /// on the same GameObject.
        /// </summary>
        public void Initialize()
        {
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesMilestoneInfo, SocietiesMilestoneItemActor>(
                _loopScrollRect,
                MilestoneItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx, MyDamage, HasMyDamage, WeekCanRedeem, Sending, OnClickRedeem, TierCount, PendingSettle);
                },
                ItemSpawnTarget,
                5);
        }

        public void SetListBank(List<SocietiesMilestoneInfo> data)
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
