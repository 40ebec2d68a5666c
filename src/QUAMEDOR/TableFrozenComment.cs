/*
 * Deserializes a table-frozen packet and broadcasts it as a TableFrozen game event only when e is
 * 0 and ErrString is exactly empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
namespace QUAMEDOR
{
    public class TableFrozenComment : Singleton<TableFrozenComment>
    {
        /// <summary>
        /// Called directly rather than as a packet handler, it returns the parsed object even on
        /// error so the caller can check e itself.
        /// </summary>
        public TableFrozen ProcessData(JObject data)
        {
            TableFrozen finish = data.ToObject<TableFrozen>();
            if (finish.e == 0 && finish.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.TableFrozen, QuitRoomType.Null, null, null, null, null, tableFrozen: finish);
            }

            return finish;
        }
    }

    [Serializable]
    public class TableFrozen
    {
        public int e;                                   //   0: 沒有錯誤, 1:Token驗證錯誤, 2:Account不存在, 3:Channel不存在, 4:ChannelAccount不存在, 5:AccountRoom不存在, 100:不合法的時間變化
        public string ErrString = "";                   //   錯誤訊息
        public List<Player> Players = new List<Player>(); // 玩家資訊(累積分數)
    }
}
