/*
 * Handles the push that a member was kicked. When the push names this player, the client leaves
 * the club. Otherwise club info and the member list are requested again if CanRefresh allows.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesTableKickComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesTableKickInfo>(data.ToString());

            if (info == null || info.e != 0)
            {
                return;
            }

            // Without a cached SelfInfo the ID is 0, and the self check below then never matches.
            long selfID = CacheData.Inst?.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;

            // 自己被踢出
            if (selfID > 0 && info.PlayerID == selfID)
            {
                // Passes null text and false, so unlike the notice handler's kick path no
                // localized message is given.
                SocietiesLeaveClub.Apply(null, false);

                return;
            }

            // The self case is handled before this gate, so leaving still happens when CanRefresh
            // is false.
            if (!SocietiesNotifyComment.CanRefresh)
            {
                return;
            }

            SocietiesRefresh.Info("Notify");
            SocietiesRefresh.MemberList();
        }
    }
}
