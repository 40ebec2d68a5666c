/*
 * Handles the card-selection packet by deserializing it into TableSelectCard. A clean result,
 * meaning e of 0 and an empty ErrString, is raised as a TableSelectCard game event carrying the
 * players; any other result only shows a fading tip with the code and error text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TableSelectCardComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableSelectCard tableSelectCard = data.ToObject<TableSelectCard>();
            if (tableSelectCard.e == 0 && tableSelectCard.ErrString == "")
                GameEvent.Trigger(GameEventType.TableSelectCard, tableSelectCard: tableSelectCard);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tableSelectCard.e, tableSelectCard.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableSelectCard
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
