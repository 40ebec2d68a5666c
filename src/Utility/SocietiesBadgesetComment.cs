/*
 * Handles the result of changing the club badge. Errors are shown by ShowIfError and handling
 * stops there. Success shows a localized tip, raises CloseBadge and refetches club info.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 社徽修改回傳。
    /// </summary>
    [System.Serializable]
    public class SocietiesBadgesetInfo
    {
        public int e;
        public long BadgeID;
        public string ErrString = "";
        public string s = "";
    }

    /// <summary>
    /// 處理社徽修改回傳：成功顯示 TIP 並關閉子彈窗、失敗顯示錯誤。
    /// </summary>
    public class SocietiesBadgesetComment : IPacketHandler
    {
        private const string LocKeyUpdated = "750";

        public void Process(JObject data)
        {
            SocietiesBadgesetInfo m_packet = JsonUtility.FromJson<SocietiesBadgesetInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            // On failure no CloseBadge event is raised and club info is not refetched.
            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true))
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(LocKeyUpdated));
            SocietiesEvent.Trigger(SocietiesEventType.CloseBadge);
            // 換社徽後重撈社團資訊。
            SocietiesRefresh.Info();
        }
    }
}
