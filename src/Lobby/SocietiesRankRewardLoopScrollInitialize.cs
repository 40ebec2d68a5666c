/*
 * Sets up the reward-tier list the same way as the leaderboard list. Initialize takes the
 * LoopScrollRect on this object and defaults the spawn parent to itself. It then creates a
 * controller whose cell callback calls Initialize and then ConfigureCell. The data methods forward
 * to the controller and do nothing until Initialize has run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>經營競賽獎勵排名榜的無限捲動初始化腳本</summary>
    public class SocietiesRankRewardLoopScrollInitialize : MonoBehaviour
    {
        public GameObject RewardItem;
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesRankRewardRow, SocietiesRankRewardItemActor> _list;

        /// <summary>初始化無限捲動清單</summary>
        public void Initialize()
        {
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            _loopScrollRect = GetComponent<LoopScrollRect>();

            _list = new ScrollListController<SocietiesRankRewardRow, SocietiesRankRewardItemActor>(
                _loopScrollRect,
                RewardItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget,
                4
            );
        }

        public void SetListBank(List<SocietiesRankRewardRow> data) => _list?.SetData(data);
        public void RefillData() => _list?.RefillData();
        public void RefreshData() => _list?.RefreshData();
    }
}
