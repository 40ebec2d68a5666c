/*
 * Decides whether the invite red point shows and broadcasts the result. Per-player PlayerPrefs
 * keys record whether the panel was opened and the bind and valid counts last seen. MarkSeen
 * writes these keys, and IsRedPoint compares them with the cached info. A static flag holds a
 * redeemable hint from notifications until fresh info arrives or Clear runs.
 */
using Utility;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    public static class InviteRedPoint
    {
        private const string PREFS_OPENED = "Invite_Opened_";
        private const string PREFS_SEEN_BIND = "Invite_SeenBind_";
        private const string PREFS_SEEN_VALID = "Invite_SeenValid_";
        /// <summary>
        /// Set only by OnNotify and reset by OnInfoUpdated and Clear; it lives in memory only, so
        /// it does not survive a restart.
        /// </summary>
        private static bool _notifyRedeemable;

        public static void Refresh()
        {
            RedPointEvent.Trigger(RedPointEventType.Invite_RedPoint, IsRedPoint());
        }

        public static void OnInfoUpdated()
        {
            _notifyRedeemable = false;
            Refresh();
        }

        public static void OnNotify(bool hasRedeemable)
        {
            if (hasRedeemable)
            {
                _notifyRedeemable = true;
            }

            Refresh();
        }

        /// <summary>
        /// Checks run in order. Missing or disabled info, or a player ID of 0, hide the dot. It
        /// shows if the panel was never opened, if a count exceeds its seen value, if the notify
        /// flag is set, or if the info reports a redeemable tier. For example, a seen bind count of
        /// 3 with a cached BindCount of 4 shows the dot.
        /// </summary>
        public static bool IsRedPoint()
        {
            InviteInfo info = CacheData.Inst.InviteInfo;
            if (info == null || !info.Enable)
            {
                return false;
            }

            int playerID = SelfPlayerId();
            if (playerID == 0)
            {
                return false;
            }

            if (PlayerPrefs.GetInt(PREFS_OPENED + playerID, 0) == 0)
            {
                return true;
            }

            // 有未閱讀的階梯通知。
            if (info.BindCount > PlayerPrefs.GetInt(PREFS_SEEN_BIND + playerID, 0))
            {
                return true;
            }

            if (info.ValidCount > PlayerPrefs.GetInt(PREFS_SEEN_VALID + playerID, 0))
            {
                return true;
            }

            return _notifyRedeemable || info.HasRedeemableTier();
        }

        // 打開即視為已看過目前數字。
        public static void MarkSeen()
        {
            int playerID = SelfPlayerId();
            if (playerID == 0)
            {
                return;
            }

            InviteInfo info = CacheData.Inst.InviteInfo;
            PlayerPrefs.SetInt(PREFS_OPENED + playerID, 1);
            if (info != null)
            {
                PlayerPrefs.SetInt(PREFS_SEEN_BIND + playerID, info.BindCount);
                PlayerPrefs.SetInt(PREFS_SEEN_VALID + playerID, info.ValidCount);
            }

            PlayerPrefs.Save();
            Refresh();
        }

        public static void Clear()
        {
            _notifyRedeemable = false;
        }

        private static int SelfPlayerId()
        {
            return CacheData.Inst.SelfInfo?.ID ?? 0;
        }
    }
}
