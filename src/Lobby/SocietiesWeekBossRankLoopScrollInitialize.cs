/*
 * Wraps the LoopScrollRect on the same GameObject in a ScrollListController, which creates
 * RankItem cells under ItemSpawnTarget. Each cell is first given the scroll rect and then its row
 * data and index. Initialize must run before the data methods, because they do nothing while _list
 * is still null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>週首領排行榜迴圈捲動初始化（個人 / 社團共用）</summary>
    public class SocietiesWeekBossRankLoopScrollInitialize : MonoBehaviour
    {
        /// <summary>生成的單項 prefab</summary>
        public GameObject RankItem;

        /// <summary>項目生成後掛載的父層</summary>
        public Transform ItemSpawnTarget;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesRankRow, SocietiesRankItemActor> _list;

        public void Initialize()
        {
            // If no spawn target is set, cells are created under this object.
            if (ItemSpawnTarget == null)
            {
                ItemSpawnTarget = transform;
            }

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
                8);
        }

        public void SetListBank(List<SocietiesRankRow> data) =>
            _list?.SetData(data);
        public void RefillData() => _list?.RefillData();
        public void RefreshData() => _list?.RefreshData();
    }
}
