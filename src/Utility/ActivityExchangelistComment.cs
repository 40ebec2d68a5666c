/*
 * Routes a successful activity exchange list reply by its source tag: "SP1" opens the SP1 canvas
 * and "SP1Refresh" refreshes it silently.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;

namespace Utility
{
    public class ActivityExchangelistComment : IPacketHandler
    {
        /// <summary>Contract: s == "{type}Refresh" 時是靜默 refresh（不開視窗也不結束 Waiting）。</summary>
        public const string RefreshKeySuffix = "Refresh";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ActivityExchangelistInfo>(data.ToString());

            if (info.e == 0 && info.ErrString == "")
            {
                switch (info.s)
                {
                    // SP1
                    // Client dispatch 規則：無後綴 → ShowCanvas；帶 {type}Refresh 後綴 → 靜默 refresh。
                    case "SP1":
                        SP1Event.Trigger(SP1EventType.ShowCanvas, null, info);
                        break;

                    case "SP1Refresh":
                        SP1Event.Trigger(SP1EventType.Refresh, null, info);
                        break;

                    // Other tags trigger no event, and neither does any reply with a nonzero e or
                    // a non-empty ErrString.
                    default:
                        break;
                }
            }
        }
    }
}
