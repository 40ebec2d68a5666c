using System.Text.RegularExpressions;

namespace Login
{
    // 跨 FSM state 傳遞登入失敗原因與待送的 CBT info。
    public static class LoginSession
    {
        // ERR_CODE.CBT_MAINTAIN
        public const int ErrorMaintain = 9001;
        // ERR_CODE.NOT_FOR_CBT_GAME — 認證層就擋下的 CBT 拒絕。
        public const int ErrorNotCbt = 1008;
        // ERR_CODE.CBT_INVALID_CODE — activation code 解析失敗。
        public const int ErrorInvalidCode = 1001;

        /// <summary>
        /// Set by a failing state before it moves to Failed. Nothing in this class clears it.
        /// </summary>
        public static int LastErrorCode;
        public static string LastErrorMessage;

        // CBT FSM state 會直接讀這兩個欄位。
        public static string PendingActivationCode;
        public static bool PendingCbtVerifyOnly;

        /// <summary>
        /// Null or empty input gives empty. Otherwise all whitespace is removed and letters are
        /// uppercased, so "ab 12\tcd" gives "AB12CD".
        /// </summary>
        public static string NormalizeCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return string.Empty;
            return Regex.Replace(code, @"\s+", string.Empty).ToUpperInvariant();
        }
    }
}
