/*
 * Handles the dice-map settlement packet. Parse failures are logged and dropped, as are results
 * without a positive EventID. A valid result updates DiceMapCache first, and then a tip is queued
 * in SeasonSettlementBuffer under the DiceMap source.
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
    /// 骰子地圖結算封包：更新 DiceMapCache，並透過 SeasonSettlementBuffer 延後彈出結算提示。
    /// </summary>
    public class TableSeasonactivityDicemapsettlementComment : IPacketHandler
    {
        private const string SOURCE = "DiceMap";

        public void Process(JObject data)
        {
            DiceMapResult result;
            try
            {
                result = data.ToObject<DiceMapResult>();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DiceMapSettlement] 結算封包解析失敗：{ex}");
                return;
            }
            if (result == null || result.EventID <= 0)
                return;

            // 結算內容更新 cache
            Singleton<DiceMapCache>.Inst.ApplySettlement(result);

            string title;
            System.Collections.Generic.List<string> lines;
            // The tip is queued only when BuildSettlementTip returns true; the lambda keeps title
            // and lines so the buffer can show them later.
            if (DiceMapText.BuildSettlementTip(result, out title, out lines))
                SeasonSettlementBuffer.OnSettlement(SOURCE, () => { CanvasRelayResultTip.TryShowLines(title, lines); });
        }
    }
}
