/*
 * Turns a cancel-selection packet into TableCancelSelect and raises the TableCancelSelect game
 * event on success, or shows the error code and message as a fading tip.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Utility;

namespace QUAMEDOR
{
    public class TableCancelSelectComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = data.ToObject<TableCancelSelect>();
            // Only a zero code with an empty message counts as success.
            if (info.e == 0 && info.ErrString == "")
            {
                GameEvent.Trigger(GameEventType.TableCancelSelect, QuitRoomType.Null, tableCancelSelect: info);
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
    public class TableCancelSelect
    {
        public int e = 0;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
