/*
 * Handles the two responses for club join requests: the pending request list and the result of
 * approving or rejecting one. Both parse with JsonUtility and drop a null packet. Both let
 * SocietiesErrorText.ShowIfError report errors, and a true result from it stops further handling.
 * The list handler stores the list in SocietiesCache, refreshes the lobby red dot and raises
 * SetApplyList. The review handler shows a tip and asks SocietiesRefresh to fetch the request list
 * again.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Lobby;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 審核列表回傳。
    /// </summary>
    [System.Serializable]
    public class SocietiesApplyListInfo
    {
        public int e;
        public List<SocietiesApplyInfo> List;
        public string ErrString = "";
        public string s = "";
    }

    /// <summary>
    /// 批准 / 駁回結果。
    /// </summary>
    [System.Serializable]
    public class SocietiesApplyReviewInfo
    {
        public int e;
        public long ApplyID;
        public bool Accept;
        public string ErrString = "";
        public string s = "";
    }

    /// <summary>
    /// 處理審核列表回傳，寫入快取並廣播完成事件。
    /// </summary>
    public class SocietiesApplyListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SocietiesApplyListInfo m_packet = JsonUtility.FromJson<SocietiesApplyListInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, true, m_packet.s))
            {
                return;
            }

            // A missing List is replaced with an empty one, so neither the cache nor the event
            // listeners receive null.
            List<SocietiesApplyInfo> list = m_packet.List ?? new List<SocietiesApplyInfo>();
            // The cache is written first, so the red dot refresh and the event both run after the
            // new list is stored.
            SocietiesCache.SetApplyList(list);
            SocietiesRoom.RefreshLobbyRedDot();
            SocietiesEvent.Trigger(SocietiesEventType.SetApplyList, null, null, null, null, null, null, list, null, 0L, 0, "");
        }
    }

    /// <summary>
    /// 處理批准 / 駁回結果，顯示「已批准 / 已駁回」Tip 並重撈申請名單；
    /// 批准時另重撈成員名單與社團資訊。
    /// e = 420102 申請不存在：提示申請狀態已變更。
    /// e = 420105 被批准玩家已有公會：提示該玩家已有公會。
    /// </summary>
    public class SocietiesApplyReviewComment : IPacketHandler
    {
        private const string LocKeyAccepted = "652";
        private const string LocKeyRejected = "653";
        private const string LocKeyConflict = "772";

        private const int NotFound = 420102;
        private const int TargetHasClub = 420105;
        private const string LocKeyTargetHasClub = "765";

        public void Process(JObject data)
        {
            SocietiesApplyReviewInfo m_packet = JsonUtility.FromJson<SocietiesApplyReviewInfo>(data.ToString());
            if (m_packet == null)
            {
                return;
            }

            // These two codes are checked before ShowIfError so they get their own tip instead of
            // the generic error display; both still refetch the request list.
            if (m_packet.e == NotFound)
            {
                ShowTip(LocKeyConflict);
                SocietiesRefresh.ApplyList();
                return;
            }

            if (m_packet.e == TargetHasClub)
            {
                ShowTip(LocKeyTargetHasClub);
                SocietiesRefresh.ApplyList();
                return;
            }

            if (SocietiesErrorText.ShowIfError(m_packet.e, m_packet.ErrString, false))
            {
                // 伺服器拒絕：重撈一次，讓使用者看到真實狀態。
                SocietiesRefresh.ApplyList();
                return;
            }

            // Every outcome except a null packet ends with a request-list refetch; only an
            // approval also refetches the member list and club info.
            ShowTip(m_packet.Accept ? LocKeyAccepted : LocKeyRejected);
            SocietiesRefresh.ApplyList();
            if (m_packet.Accept)
            {
                // 批准後成員名單與社團資訊也需重撈。
                SocietiesRefresh.MemberList();
                SocietiesRefresh.Info();
            }
        }

        private static void ShowTip(string locKey)
        {
            TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString(locKey));
        }
    }
}
