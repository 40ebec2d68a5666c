/*
 * Handles the reply to a cancel-selection request. On success, meaning e of 0 and an empty
 * ErrString, the combo is reset before the UserCancelSelect game event fires. On failure a fading
 * tip shows the code and text, and UserSelectCardError is raised so listeners can react to the
 * failed request.
 */
using System;
using Newtonsoft.Json.Linq;
using Utility;

namespace QUAMEDOR
{
    public class UserCancelSelectComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            UserCancelSelect userRoundPass = data.ToObject<UserCancelSelect>();

            if (userRoundPass.e == 0 && userRoundPass.ErrString == "")
            {
                ComboEvent.Trigger(ComboEventType.ResetCombo);
                GameEvent.Trigger(GameEventType.UserCancelSelect, userCancelSelect: userRoundPass);
            }
            else
            {
                string tipStr = string.Format("E:{0}||ErrString:{1}", userRoundPass.e, userRoundPass.ErrString);
                TipEvent.Trigger(TipEventType.Fade, tipStr);
                GameEvent.Trigger(GameEventType.UserSelectCardError);
            }
        }

    }

    [Serializable]
    public class UserCancelSelect
    {
        public int e;
        public bool IsOk;
        public string ErrString = "";
    }
}
