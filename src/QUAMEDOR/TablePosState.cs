/*
 * Handles the table position-state packet: the JSON becomes a TablePosState, which is broadcast as
 * a TablePosState game event when e is 0 and ErrString is empty; otherwise the code and message
 * are shown as a fading tip.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TablePosStateComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TablePosState tablePosState = data.ToObject<TablePosState>();

            if (tablePosState.e == 0 && tablePosState.ErrString == "")
                GameEvent.Trigger(GameEventType.TablePosState, tablePosState: tablePosState);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tablePosState.e, tablePosState.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TablePosState
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
