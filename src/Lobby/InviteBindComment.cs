/*
 * Handles the bind response. It clears the waiting state, then either routes an error to a
 * BindFailed event with a localization key, or applies the payload, schedules a friend-list
 * refresh, shows the success and friend-full tips and plays any granted awards.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    // 好友綁定回應 115001。成功資料與錯誤處理共用同一份 payload。
    public class InviteBindComment : IPacketHandler
    {
        const string CACHE_SOURCE = "CacheData";

        const string KEY_BIND_SUCCESS = "9066";
        const string KEY_FRIEND_FULL = "9065";
        const string KEY_EXPIRED = "9060";
        public const string KEY_NOT_FOUND = "9061";
        const string KEY_SELF_CODE = "9062";
        const string KEY_ALREADY_BOUND = "9063";
        const string KEY_MUTUAL = "9064";
        const string KEY_TOO_FREQUENT = "8102";

        public void Process(JObject data)
        {
            // Ended before parsing, so the waiting state clears even for a null payload or an
            // error.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);

            var payload = data.ToObject<InviteInfo>();
            if (payload == null) return;

            // Either a nonzero e or any ErrString counts as a failure. With e at 0 and only
            // ErrString set, ErrorKey falls through to the not-found key.
            if (payload.e != 0 || !string.IsNullOrEmpty(payload.ErrString))
            {
                HandleError(payload);
                return;
            }

            InviteInfoComment.Apply(payload);
            FriendListRefresher.Request();
            TipEvent.Trigger(TipEventType.Fade,
                LocalizationMGR.Inst.GetLocalizedString(KEY_BIND_SUCCESS));

            var result = payload.Bind;
            if (result != null && (result.FriendFailReason == InviteFriendFailReason.SelfFull || result.FriendFailReason == InviteFriendFailReason.OtherFull))
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedString(KEY_FRIEND_FULL));
            // Play returns at once for null or empty awards, so a bind without rewards shows no
            // animation.
            InviteAwardPlayer.Play(result?.Awards);
        }

        private static void HandleError(InviteInfo info)
        {
            Debug.LogWarning($"[Invite] bind e:{info.e} ErrString:{info.ErrString}");
            if (info.e == InviteErrorCode.Disabled)
            {
                // For the Disabled code, invite info is requested again and BindFailed carries an
                // empty key instead of a message key.
                Singleton<ClientSend>.Inst.InviteInfo(CACHE_SOURCE);
                InviteEvent.Trigger(InviteEventType.BindFailed, "");
                return;
            }
            InviteEvent.Trigger(InviteEventType.BindFailed, ErrorKey(info.e));
        }

        /// <summary>
        /// Every code not listed here maps to KEY_NOT_FOUND.
        /// </summary>
        private static string ErrorKey(int errorCode)
        {
            switch (errorCode)
            {
                case InviteErrorCode.TooFrequent:
                    return KEY_TOO_FREQUENT;
                case InviteErrorCode.AlreadyBound:
                    return KEY_ALREADY_BOUND;
                case InviteErrorCode.BindExpired:
                    return KEY_EXPIRED;
                case InviteErrorCode.SelfCode:
                    return KEY_SELF_CODE;
                case InviteErrorCode.Mutual:
                    return KEY_MUTUAL;
                default:
                    return KEY_NOT_FOUND;
            }
        }
    }
}
