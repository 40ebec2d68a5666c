/*
 * Handles the push about a member appointment. When CanRefresh holds, club info is requested
 * again, and the member list too while its canvas is open.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesTableAppointComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesTableAppointInfo>(data.ToString());

            // Errors, null parses and a failed CanRefresh all end here without feedback.
            if (info == null || info.e != 0 || !SocietiesNotifyComment.CanRefresh)
            {
                return;
            }

            // 自己的職位可能因任命改變
            SocietiesRefresh.Info("Notify");

            // 社員名單開著就重新請求
            if (CanvasSocietiesMember.IsOpened)
            {
                SocietiesRefresh.MemberList();
            }
        }
    }
}
