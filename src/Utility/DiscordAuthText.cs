/*
 * Maps the two backend error codes of the Discord binding flow to boolean checks and to user
 * messages, each message obtained from FallbackText with a localization key plus fixed Traditional
 * Chinese, Simplified Chinese and English texts.
 */
using UnityEngine;

namespace Utility
{
    public static class DiscordAuthText
    {
        #region Const Field

        /// <summary>
        /// Only these two codes are recognised; any other code makes both checks return false.
        /// </summary>
        public const int ErrorAlreadyBound = 1110;
        public const int ErrorStateInvalid = 1111;

        /// <summary>
        /// 已綁定提示的「本文」i18n key
        /// </summary>
        private const string LocKeyAlreadyBound = "";

        private const string LocKeyAuthCanceled = "";
        
        #endregion
        /// <summary>
        /// Expression-bodied, so the message is fetched from FallbackText again on every access.
        /// </summary>
        public static string AlreadyBoundMessage =>
            FallbackText.Get(
                LocKeyAlreadyBound,
                "此 Discord 帳號已綁定其他遊戲帳號",
                "此 Discord 账号已绑定其他游戏账号",
                "This Discord account is already linked to another game account.");

        /// <summary>
        /// 授權被取消：ErrorStateInvalid(1111) = 使用者按 Cancel / State 過期
        /// </summary>
        public static string AuthCanceledMessage =>
            FallbackText.Get(
                LocKeyAuthCanceled,
                "Discord 授權已取消或逾時，請重新操作",
                "Discord 授权已取消或超时，请重新操作",
                "Discord authorization was canceled or timed out. Please try again.");

        /// <summary>
        /// 是否為「此 Discord 已綁定其他遊戲帳號」（1110）
        /// </summary>
        public static bool IsAlreadyBound(int errorCode)
        {
            return errorCode == ErrorAlreadyBound;
        }

        /// <summary>
        /// 是否為「授權被取消」(1111) —— 玩家按 Cancel / State 過期
        /// </summary>
        public static bool IsAuthCanceled(int errorCode)
        {
            return errorCode == ErrorStateInvalid;
        }
    }
}
