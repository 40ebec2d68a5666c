/*
 * Handles the team-vs settlement packet in the same way as the dice-map one. An exception during
 * parsing is logged and the packet is dropped, and a missing result or non-positive EventID is
 * ignored. Otherwise TeamVsCache is updated before a score tip is queued.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace QUAMEDOR
{
    /// <summary>
    /// 隊戰結算封包：更新 TeamVsCache，並透過 SeasonSettlementBuffer 延後彈出「本站積分」提示。
    /// </summary>
    public class TableSeasonactivityTeamvssettlementComment : IPacketHandler
    {
        private const string SOURCE = "TeamVs";

        public void Process(JObject data)
        {
            TeamVsResult result;
            try
            {
                result = data.ToObject<TeamVsResult>();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[TeamVsSettlement] 結算封包解析失敗：{ex}");
                return;
            }
            if (result == null || result.EventID <= 0)
                return;

            // 結算內容更新 cache
            Singleton<TeamVsCache>.Inst.Apply(result);

            string title;
            System.Collections.Generic.List<string> lines;
            // Nothing is queued when BuildTip returns false; the cache has already been updated by
            // then.
            if (TeamVsText.BuildTip(result, out title, out lines))
                SeasonSettlementBuffer.OnSettlement(SOURCE, () => { CanvasRelayResultTip.TryShowLines(title, lines); });
        }
    }
}
