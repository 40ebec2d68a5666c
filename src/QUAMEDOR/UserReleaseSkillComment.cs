/*
 * Turns the reply to a skill release into either a UserReleaseSkill game event or a fading error
 * tip.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Localization;

namespace QUAMEDOR
{
    /// <summary>
    /// 釋放技能
    /// </summary>
    public class UserReleaseSkillComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            UserReleaseSkill info = data.ToObject<UserReleaseSkill>();
            if (info.e == 0 && info.ErrString == "")
            {
                // info fills the sixth parameter of GameEvent.Trigger, which is userReleaseSkill.
                GameEvent.Trigger(GameEventType.UserReleaseSkill, QuitRoomType.Null, null, null, null, info);
            }
            else
            {
                string content = "";
                // Two specific codes get localized text. Any other code shows the raw e and
                // ErrString in the E:…||ErrString:… form.
                switch (info.e)
                {
                    case 400227: content = LocalizationMGR.Inst.GetLocalizedString("100");  break;
                    case 400228: content = LocalizationMGR.Inst.GetLocalizedString("899");  break;
                    default: content = $"E:{info.e}||ErrString:{info.ErrString}"; break;
                }
                TipEvent.Trigger(TipEventType.Fade, content);
            }

        }

    
    
    }

    /// <summary>
    /// 釋放技能
    /// </summary>
    [Serializable]
    public class UserReleaseSkill
    {
        /// <summary>
        /// IsOK is parsed, but Process decides success from e and ErrString alone.
        /// </summary>
        public int e = 0;
        public string s = "";
        public bool IsOK = false;
        public string ErrString = "";
    }
}
