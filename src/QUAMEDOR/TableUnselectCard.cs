/*
 * Handles the card-unselect packet: it becomes a TableUnselectCard that is broadcast as a
 * TableUnselectCard game event when e is 0 and ErrString is empty. Errors raise no event and show
 * only a fading tip with the code and message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TableUnselectCardComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableUnselectCard tableUnselectCard = data.ToObject<TableUnselectCard>();

            if (tableUnselectCard.e == 0 && tableUnselectCard.ErrString == "")
                GameEvent.Trigger(GameEventType.TableUnselectCard, tableUnselectCard: tableUnselectCard);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tableUnselectCard.e, tableUnselectCard.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableUnselectCard
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
