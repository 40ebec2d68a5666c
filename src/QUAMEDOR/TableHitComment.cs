/*
 * Handles a table-hit packet. On success the parsed TableHit is broadcast as a TableHit game
 * event; otherwise the error code and message appear as a fading tip.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using Utility;
namespace QUAMEDOR
{
    public class TableHitComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableHit info = data.ToObject<TableHit>();
            // A null ErrString fails the comparison with the empty string, so it takes the error
            // branch and nothing is broadcast.
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.TableHit, QuitRoomType.Null, tableHit: info);
            }
            else
            {
                string ceShiMsg = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, ceShiMsg);
            }
        }
    }

    [Serializable]
    public class TableHit
    {
        public int e;                                   //   0: 沒有錯誤, 1:Token驗證錯誤, 2:Account不存在, 3:Channel不存在, 4:ChannelAccount不存在, 5:AccountRoom不存在, 100:不合法的時間變化
        public string ErrString = "";                   //   錯誤訊息
        public List<Player> Players = new List<Player>(); // 玩家資訊(累積分數)
    }
}
