/*
 * Sets up the competition leaderboard's recycling scroll list. Initialize must run first; until
 * then the data methods do nothing because _list is null. It builds a ScrollListController whose
 * per-cell callback attaches the scroll fade and then binds the row. SetListBank, RefillData and
 * RefreshData forward to that controller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 經營型態競賽榜的無限捲動初始化腳本
    /// </summary>
    public class SocietiesRankLoopScrollInitialize : MonoBehaviour
    {
        public GameObject RankItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesRankRow, SocietiesRankItemActor> _list;

        public void Initialize()
        {
            // Falling back to this transform lets the spawn parent stay unset in the inspector.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            _loopScrollRect = GetComponent<LoopScrollRect>();

            _list = new ScrollListController<SocietiesRankRow, SocietiesRankItemActor>(
                _loopScrollRect,
                RankItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                8
            );
        }

        public void SetListBank(List<SocietiesRankRow> data) => _list?.SetData(data);
        public void RefillData() => _list?.RefillData();
        public void RefreshData() => _list?.RefreshData();
    }
}
