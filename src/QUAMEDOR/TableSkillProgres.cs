/*
 * Converts the skill-progress packet into TableSkillProgres and forwards it to listeners through a
 * TableSkillProgres game event, but only when e is 0 and ErrString is exactly empty. A failure
 * goes no further and shows the error code and text as a fading tip.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;

namespace QUAMEDOR
{
    public class TableSkillProgresComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableSkillProgres tableSkillProgres = data.ToObject<TableSkillProgres>();
            if (tableSkillProgres.e == 0 && tableSkillProgres.ErrString == "")
                GameEvent.Trigger(GameEventType.TableSkillProgres, tableSkillProgres: tableSkillProgres);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tableSkillProgres.e, tableSkillProgres.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableSkillProgres
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
