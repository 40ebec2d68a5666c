/*
 * Handles the reply to leaving the club. After the null and error checks, it passes the localized
 * leave text and true to SocietiesLeaveClub.Apply, the same flag the disband notice uses.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesLeaveComment : IPacketHandler
    {
        private const string LocKeyLeft = "670";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesLeaveInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, false, ""))
            {
                return;
            }

            SocietiesLeaveClub.Apply(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyLeft), true);
        }
    }
}
