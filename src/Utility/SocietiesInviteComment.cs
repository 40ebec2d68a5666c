/*
 * Handles the reply to inviting a player into the club. On success it shows a fading tip and
 * requests fresh data, with extra refreshes when the player joined at once.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class SocietiesInviteComment : IPacketHandler
    {
        private const string LocKeyInvited = "672";
        private const string LocKeyJoined = "652";

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<SocietiesInviteInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, false, ""))
            {
                return;
            }

            // Joined picks the tip key: true uses LocKeyJoined, false uses LocKeyInvited.
            TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(info.Joined ? LocKeyJoined : LocKeyInvited));

            // A direct join changes the membership, so the member list and club info are requested
            // again alongside the apply list.
            if (info.Joined)
            {
                SocietiesRefresh.MemberList();
                SocietiesRefresh.Info();
                // 玩家直接加入後申請清單可能隨之變動
                SocietiesRefresh.ApplyList();
            }

            // 重新查詢該玩家，更新搜尋區的邀請狀態
            SocietiesRefresh.InviteSearch(info.PlayerAccount);
        }
    }
}
