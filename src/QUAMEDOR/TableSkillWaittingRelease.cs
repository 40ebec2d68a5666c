/*
 * Deserializes the waiting-for-skill-release packet into TableSkillWaittingRelease. A reply with e
 * of 0 and an empty ErrString is passed on through the matching game event; otherwise the error
 * code and text are shown as a fading tip and nothing is raised.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;

namespace QUAMEDOR
{
    public class TableSkillWaittingReleaseComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            TableSkillWaittingRelease tsw = data.ToObject<TableSkillWaittingRelease>();

            if (tsw.e == 0 && tsw.ErrString == "")
                GameEvent.Trigger(GameEventType.TableSkillWaittingRelease, tableSkillWaittingRelease: tsw);
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", tsw.e, tsw.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
            }
        }
    }

    [Serializable]
    public class TableSkillWaittingRelease
    {
        public int e;
        public string ErrString = "";
        public List<Player> Players = new List<Player>();
    }
}
