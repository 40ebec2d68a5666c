/*
 * Turns the skill-release packet into TableSkillRelease and raises the TableSkillRelease game
 * event with it when the server reports e of 0 and an empty ErrString. Any other reply is not
 * forwarded; the code and text appear in a fading tip instead.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;

namespace QUAMEDOR
{
    public class TableSkillReleaseComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableSkillRelease tableSkillRelease = data.ToObject<TableSkillRelease>();
            if (tableSkillRelease.e == 0 && tableSkillRelease.ErrString == "")
                GameEvent.Trigger(GameEventType.TableSkillRelease, tableSkillRelease: tableSkillRelease);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tableSkillRelease.e, tableSkillRelease.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableSkillRelease
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
