/*
 * Handles the reply to accepting a friend invite. It works out which account was accepted, from s
 * or from PlayerAccount. On failure it shows a tip for two known error codes and releases that
 * account's pending state in CanvasFriendList. On a confirmed success it marks the account as
 * accepted. Both paths request a friend-list refresh and raise ConfirmedComplete.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 朋友接受邀請回應
    /// </summary>
    public class FriendConfirmedComment : IPacketHandler
    {
        private const int ErrFriendNotExist = 504;
        private const int ErrInviteNotExist = 508;
        private const string KeyInviteExpired = "8004";
        private const string KeyAddFriendFail = "8126";

        /// <summary>
        /// 開始協議
        /// </summary>
        /// <param name="data">data</param>
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<FriendConfirmedInfo>(data.ToString());
            if (info.e != 0 || info.ErrString != "")
            {
                Debug.LogError($"e:{info.e} ErrString:{info.ErrString}");
                // Shows nothing unless e is 504 or 508.
                ShowFailTip(info.e);
                // Only releases the pending account when one can be parsed; otherwise the refresh
                // below is the only recovery.
                if (TryParseAcceptAccount(info, out string failedAccount))
                {
                    CanvasFriendList.ReleasePendingAccept(failedAccount);
                }
                FriendListRefresher.Request();
                FriendListEvent.Trigger(FriendListEventType.ConfirmedComplete);
                return;
            }

            // 確認成功時，將該帳號鎖定為已接受狀態。
            if (info.IsConfirmed && TryParseAcceptAccount(info, out string confirmedAccount))
            {
                CanvasFriendList.MarkAcceptConfirmed(confirmedAccount);
            }

            FriendListRefresher.Request();
            FriendListEvent.Trigger(FriendListEventType.ConfirmedComplete, IsOk: info.IsConfirmed);
        }

        /// <summary>
        /// 解析被接受的帳號，相容兩種格式：
        /// 1. s=confirmed:{playerAccount}:{true|false}，僅在結尾為 true 時成立。
        /// 2. 其餘情況使用 PlayerAccount。
        /// </summary>
        private static bool TryParseAcceptAccount(FriendConfirmedInfo info, out string account)
        {
            account = null;
            string updateType = info.s;
            if (!string.IsNullOrEmpty(updateType) && updateType.StartsWith("confirmed:", System.StringComparison.Ordinal))
            {
                // LastIndexOf lets the account itself contain ':'. For example,
                // "confirmed:abc:true" gives index 13, which is greater than 10.
                int separateIndex = updateType.LastIndexOf(':');
                // "confirmed:true" gives 9 and "confirmed::true" gives 10, so an empty account
                // segment is rejected here.
                if (separateIndex <= "confirmed:".Length)
                {
                    return false;
                }

                bool isConfirmed;
                // bool.TryParse ignores case, so "True" is accepted. A trailing "false" or any
                // unparsable text returns false.
                if (!bool.TryParse(updateType.Substring(separateIndex + 1), out isConfirmed) || !isConfirmed)
                {
                    return false;
                }

                // For "confirmed:abc:true" this is Substring(10, 13 - 10), which is "abc".
                account = updateType.Substring("confirmed:".Length, separateIndex - "confirmed:".Length);
                return account.Length > 0;
            }

            if (string.IsNullOrEmpty(info.PlayerAccount))
            {
                return false;
            }

            account = info.PlayerAccount;
            return true;
        }

        private static void ShowFailTip(int errorCode)
        {
            // Error 508 maps to KeyInviteExpired and 504 maps to KeyAddFriendFail; any other code
            // gets no tip.
            string tipKey = errorCode == ErrInviteNotExist
                ? KeyInviteExpired
                : (errorCode == ErrFriendNotExist ? KeyAddFriendFail : null);
            if (tipKey == null)
            {
                return;
            }

            TipEvent.Trigger(
                TipEventType.Fade,
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(tipKey));
        }
    }
}
