/*
 * Receives the skill-break packet and converts it to TableSkillBreak. When e is 0 and ErrString is
 * empty the object goes out as a TableSkillBreak game event; a nonzero code or any error text
 * instead produces a fading tip in the form E:code||ErrString:text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class TableSkillBreakComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableSkillBreak tableSkillBreak = data.ToObject<TableSkillBreak>();
            if (tableSkillBreak.e == 0 && tableSkillBreak.ErrString == "")
                GameEvent.Trigger(GameEventType.TableSkillBreak, tableSkillBreak: tableSkillBreak);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tableSkillBreak.e, tableSkillBreak.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableSkillBreak
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
