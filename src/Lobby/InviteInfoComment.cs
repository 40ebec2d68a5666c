/*
 * Receives invite data replies, drops null, error-coded or error-string replies with a warning,
 * and passes valid data to Apply.
 */
using UnityEngine;

namespace Lobby
{
    using Newtonsoft.Json.Linq;
    using Utility;
    using Utility.Singleton;

    // S2C Invite_Info：邀請資料回覆 / 查詢。
    public class InviteInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            InviteInfo info = data.ToObject<InviteInfo>();
            if (info == null)
            {
                return;
            }

            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[Invite] info e:{info.e} ErrString:{info.ErrString}");
                return;
            }

            Apply(info);
        }

        /// <summary>
        /// Caches the info before the red-point refresh so IsRedPoint reads the new counts; the
        /// redeem reply handler reuses this same path.
        /// </summary>
        public static void Apply(InviteInfo info)
        {
            CacheData.Inst.InviteInfo = info;
            InviteRedPoint.OnInfoUpdated();
            InviteEvent.Trigger(InviteEventType.InfoUpdate, "", 0);
        }
    }
}
