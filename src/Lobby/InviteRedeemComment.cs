/*
 * Handles the redeem reply. On a null, error-coded or error-string reply, it logs, requests fresh
 * invite info and raises RedeemFailed. Otherwise it applies the info as an info reply would and
 * plays the redeemed awards.
 */
using UnityEngine;

namespace Lobby
{
    using Newtonsoft.Json.Linq;
    using Utility;
    using Utility.Singleton;

    // 寄情兌獎回覆；兌獎失敗時重新同步邀請資料。
    public class InviteRedeemComment : IPacketHandler
    {
        private const string CACHE_SOURCE = "CacheData";

        public void Process(JObject data)
        {
            InviteInfo info = data.ToObject<InviteInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                // The null-conditional reads let the warning still log when deserialization
                // returned null.
                Debug.LogWarning($"[Invite] redeem e:{info?.e} ErrString:{info?.ErrString}");
                ClientSend.Inst.InviteInfo(CACHE_SOURCE);
                InviteEvent.Trigger(InviteEventType.RedeemFailed, "", 0);
                return;
            }

            InviteInfoComment.Apply(info);
            InviteAwardPlayer.Play(info.Redeem?.Awards);
        }
    }
}
