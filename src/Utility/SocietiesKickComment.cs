/*
 * Handles the reply to kicking a member. On success it shows a fading tip and requests the member
 * list and club info again.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesKickComment : IPacketHandler
    {
        private const string LocKeyKicked = "755";
        private const string LocKeyFailed = "33056";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesKickInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            // Code 420900 gets its own tip instead of the error text. It still requests the member
            // list and info, unlike other errors, which stop after ShowIfError.
            if (info.e == 420900)
            {
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyFailed));
                SocietiesRefresh.MemberList();
                SocietiesRefresh.Info();
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, ""))
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyKicked));
            SocietiesRefresh.MemberList();
            SocietiesRefresh.Info();
        }
    }
}
