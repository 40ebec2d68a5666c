/*
 * Handles the result of appointing a club member to a role. Code 420900 gets its own failure tip
 * and refetches members and club info. Other errors are shown by ShowIfError and nothing is
 * refetched. Success shows a tip and refetches club info and the member list.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 任命結果。
    /// </summary>
    [System.Serializable]
    public class SocietiesAppointInfo
    {
        public int e;
        public long PlayerID;
        public int Role;
        public string ErrString = "";
        public string s = "";
    }

    /// <summary>
    /// 處理任命結果，顯示「已任命」Tip 並重撈社團資訊與成員名單。
    /// e = 420900 任命失敗：顯示失敗 Tip 並重撈。
    /// </summary>
    public class SocietiesAppointComment : IPacketHandler
    {
        private const string LocKeyRoleChanged = "754";
        private const string LocKeyFailed = "33056";

        public void Process(JObject data)
        {
            SocietiesAppointInfo m_packet = JsonUtility.FromJson<SocietiesAppointInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (m_packet.e == 420900)
            {
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyFailed));
                SocietiesRefresh.MemberList();
                SocietiesRefresh.Info();
                return;
            }

            // Errors other than 420900 stop here with no refetch, so the local member list keeps
            // its previous roles.
            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString))
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyRoleChanged));
            SocietiesRefresh.Info();
            SocietiesRefresh.MemberList();
        }
    }
}
