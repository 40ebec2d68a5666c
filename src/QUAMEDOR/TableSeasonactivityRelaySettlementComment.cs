/*
 * Parses the relay settlement packet with Unity's JsonUtility from the JSON text and passes
 * results with a positive EventID to RelaySettlementBuffer for buffered display.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace QUAMEDOR
{
    /// <summary>
    /// 接力賽結算封包：解析後交給 RelaySettlementBuffer 排緩衝顯示。
    /// </summary>
    public class TableSeasonactivityRelaysettlementComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var result = UnityEngine.JsonUtility.FromJson<RelayResult>(data.ToString());
            if (result == null || result.EventID <= 0)
                return;

            RelaySettlementBuffer.OnSettlement(result);
        }
    }
}
