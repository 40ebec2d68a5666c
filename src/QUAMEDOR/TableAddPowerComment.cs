/*
 * Turns a table-add-power packet into TableAddPower. On success it raises the TableAddPower game
 * event with it; otherwise it shows the error code and message as a fading tip.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TableAddPowerComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<TableAddPower>();
            // Both fields must show success. A nonzero code with an empty message still counts as
            // an error.
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.TableAddPower, QuitRoomType.Null, tableAddPower: info);
                return;
            }
            else
            {
                var str = $"E:{info.e}||ErrString:{info.ErrString}";
                TipEvent.Trigger(TipEventType.Fade, str);
            }

        }
    }

    [System.Serializable]
    public class TableAddPower
    {
        public int e = 0;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
