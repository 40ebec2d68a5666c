/*
 * Collects the effect names that a set of boards refer to and loads their anomaly data into the
 * shared GameData.Inst.AnomalyInfo dictionary. LoadData builds a list of names without duplicates
 * from BoardTable rows. UpdateAnomaly then hands that list to BoardCacheData and fills the
 * dictionary in the load callback, and onComplete runs only after that.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using Utility.Singleton;

namespace Utility
{
    public class BoardTool : Singleton<BoardTool>
    {
        /// <summary>
        /// 取得關卡內異象
        /// </summary>
        /// <param name="boards">關卡ID List</param>
        /// <param name="onComplete"></param>
        public void LoadData(List<int> boards, Action onComplete = null)
        {
            // Each effect name is kept once, in the order first seen. For example, two boards that
            // share a BOARD_EFFECT add it only a single time, because of the IndexOf check.
            List<string> effectList = new();
            foreach (var boardID in boards)
            {
                var boardClass = BoardTable.Inst.FindDataByID(boardID);
                // A board ID with no table row is skipped, and the remaining boards are still
                // processed.
                if (boardClass == null)
                {
                    continue;
                }

                // An empty string means the board has no effect in that column, so nothing is
                // queued for it.
                if (boardClass.BOARD_EFFECT != "")
                {
                    if (effectList.IndexOf(boardClass.BOARD_EFFECT) == -1)
                    {
                        effectList.Add(boardClass.BOARD_EFFECT);
                    }
                }

                if (boardClass.UI_EFFECT_CASTING != "")
                {
                    if (effectList.IndexOf(boardClass.UI_EFFECT_CASTING) == -1)
                    {
                        effectList.Add(boardClass.UI_EFFECT_CASTING);
                    }
                }

                if (boardClass.UI_EFFECT_WAITTING != "")
                {
                    if (effectList.IndexOf(boardClass.UI_EFFECT_WAITTING) == -1)
                    {
                        effectList.Add(boardClass.UI_EFFECT_WAITTING);
                    }
                }

                if (boardClass.UI_EFFECT_HP != "")
                {
                    if (effectList.IndexOf(boardClass.UI_EFFECT_HP) == -1)
                    {
                        effectList.Add(boardClass.UI_EFFECT_HP);
                    }
                }

            }

            UpdateAnomaly(effectList, onComplete );
        }

        /// <summary>
        /// 賦正異象
        /// </summary>
        /// <param name="effectList">正異象List</param>
        /// <param name="done"></param>
        private void UpdateAnomaly(List<string> effectList, Action done = null)
        {
            // The dictionary is filled inside the callback, so nothing is added until
            // BoardCacheData reports the loaded infos.
            BoardCacheData.Inst.LoadAsset(effectList, (List<AnomalyStateInfo> datas) =>
            {
                foreach (var info in datas)
                {
                    // Existing keys are kept. An effect already stored by an earlier call is not
                    // replaced, and Add never hits a duplicate key.
                    if (!GameData.Inst.AnomalyInfo.ContainsKey(info.EffectName))
                    {
                        GameData.Inst.AnomalyInfo.Add(info.EffectName, info);
                    }
                }
                // done is invoked after the loop, so it sees every loaded entry already in
                // AnomalyInfo.
                done?.Invoke();
            });
        }
    }
}
