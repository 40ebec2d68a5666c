/*
 * Sends account and login funnel events (terms, login menu and choices, login results, sign-up,
 * character naming, account binding and deletion) through the shared Log helper. Log looks up
 * AnalyticsService on each call and turns a missing service or any exception into a warning.
 * Static fields carry state between calls: the method from the last successful login is reused for
 * account_created, sign_up and the registration-complete event. The naming and delete flows keep
 * flags so some events fire only once, or only after a matching earlier call. Naming expects
 * BeginNameSession, then view and submit calls, then either a local reject or
 * MarkNameResultPending followed by OnNickNameResponse, and EndNameSession on leaving.
 */
using System;
using System.Globalization;
using Utility.Analytics;

namespace Utility.Analytics
{
    /// <summary>
    /// 帳號/登入漏斗上報 helper。
    /// AnalyticsService 未註冊或呼叫失敗一律 Debug.LogWarning 後略過，不影響遊戲。
    /// </summary>
    public static class AnalyticsAccountTracker
    {
        /// <summary>自家錯誤碼：0 = 無錯誤。</summary>
        public const int ErrorCodeNone = 0;
        /// <summary>自家錯誤碼：SDK 失敗（非取消）。</summary>
        public const int ErrorCodeSdkFailed = -1;
        /// <summary>自家錯誤碼：使用者取消。</summary>
        public const int ErrorCodeSdkCancelled = -2;

        // 暱稱錯誤碼：長度 / 字元不合法 / 名稱重複
        private const int NickNameErrorLength = 451;
        /// <summary>
        /// Together with the length code above, these are the only server codes ToRejectReason(int)
        /// names; every other code, including 0, maps to "other".
        /// </summary>
        private const int NickNameErrorInvalidChar = 452;
        private const int NickNameErrorDuplicate = 453;

        // 登入類型數值
        private const int LoginModeDevice = 0;     // 裝置登入
        /// <summary>
        /// Integers read by MethodFromLoginMode, where device login 0 maps to "guest"; values
        /// outside 0 to 6 map to null.
        /// </summary>
        private const int LoginModeFacebook = 1;   // Facebook
        private const int LoginModeGoogle = 2;     // Google
        private const int LoginModeApple = 3;      // Apple
        private const int LoginModeEmail = 4;      // Email
        private const int LoginModeCbt = 5;        // 內測模式
        private const int LoginModeDiscord = 6;    // Discord

        /// <summary>sign_up 去重的 PlayerPrefs key 前綴（同玩家只送一次）。</summary>
        private const string SignUpSentPrefsKeyPrefix = "Analytics_SignUpSent_";
        /// <summary>
        /// Value stored under the per-player key once sign-up has been reported; GetInt's default
        /// of 0 means a missing key reads as not yet sent.
        /// </summary>
        private const int PrefsFlagOn = 1;

        /// <summary>login_method_view 的 methods 參數分隔符。</summary>
        private const string MethodsSeparator = ",";

        // 登入成功時記住的登入方式，供 account_created / sign_up 使用
        private static string _loginMethod;

        // 角色命名畫面的嘗試計數
        private static int _nameAttemptNo;
        /// <summary>
        /// Set by the first LogPlayerNameView after BeginNameSession so the view event goes out
        /// once per naming session; the attempt counter above is likewise reset only in
        /// BeginNameSession.
        /// </summary>
        private static bool _isNameViewSent;
        // 本次送出是否在等待 API 結果
        private static bool _isNameResultPending;

        // 帳號刪除流程是否已開啟
        private static bool _isDeleteFlowActive;

        #region Terms of Service

        /// <summary>
        /// docType is passed through unchanged, null included; LogTosAgree below does the same for
        /// the agree event.
        /// </summary>
        public static void LogTosView(string docType)
        {
            Log("tos_view",
                ("doc_type", docType));
        }

        public static void LogTosAgree(string docType)
        {
            Log("tos_agree",
                ("doc_type", docType));
        }

        #endregion

        #region Login Method Select

        /// <summary>
        /// 登入選單曝光：methods 以逗號串接後送出。
        /// methods 範例：LogLoginMethodView("guest", "google")。
        /// </summary>
        public static void LogLoginMethodView(params string[] methods)
        {
            // A null array, as from an explicit null argument, is sent as an empty string;
            // LogLoginMethodView("guest", "google") sends methods = "guest,google".
            Log("login_method_view",
                ("methods", string.Join(MethodsSeparator, methods ?? Array.Empty<string>())));
        }

        /// <summary>使用者選擇某登入方式。</summary>
        public static void LogLoginMethodSelect(string method)
        {
            Log("login_method_select",
                ("method", method));
        }

        #endregion

        #region Login

        /// <summary>
        /// 送出 login_result；成功時另送 login 並記錄登入方式。
        /// error_code：
        ///   0 = 無錯誤；正值 = HTTP code 或第三方 SDK code
        ///   -1 = SDK 失敗（非取消）
        ///   -2 = 使用者取消
        /// </summary>
        public static void LogLoginResult(string method, bool success, int errorCode = ErrorCodeNone)
        {
            // login_result goes out for every outcome, before the success check, so failures and
            // cancellations (error codes -1 and -2) are counted too.
            Log("login_result",
                ("method", method),
                ("success", success),
                ("error_code", errorCode));

            if (!success)
            {
                return;
            }

            // Remembered for the rest of the process and read later by LogAccountCreated and
            // OnNickNameResponse; a failed login keeps the previous value, which stays null until
            // the first success.
            _loginMethod = method;

            Log("login",
                ("method", method));

            // Kept in its own try because this call goes to RecordLoginMethod directly rather than
            // through Log; a failure here, after both events were sent, only logs a warning.
            try
            {
                if (GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analyticsService))
                {
                    analyticsService.RecordLoginMethod(method);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsAccountTracker] RecordLoginMethod 失敗：{e.Message}");
            }
        }

        /// <summary>
        /// 把登入類型數值轉為 method 字串；無法辨識時回 null。
        /// </summary>
        public static string MethodFromLoginMode(int loginMode)
        {
            // Example: 2 returns "google", while 7 or -1 falls to default and returns null.
            switch (loginMode)
            {
                case LoginModeDevice:   return "guest";
                case LoginModeFacebook: return "facebook";
                case LoginModeGoogle:   return "google";
                case LoginModeApple:    return "apple";
                case LoginModeEmail:    return "email";
                case LoginModeCbt:      return "cbt";
                case LoginModeDiscord:  return "discord";
                default:                return null;
            }
        }

        /// <summary>新帳號建立：送出 account_created 與 sign_up，每位玩家只送一次。</summary>
        public static void LogAccountCreated()
        {
            // The whole body is guarded, so a failure reading player data or PlayerPrefs becomes a
            // warning instead of an exception in the caller.
            try
            {
                int playerId = CacheData.Inst.SelfInfo?.ID ?? 0;
                // A missing SelfInfo collapses to 0 through ?? and is treated like an unset id, so
                // nothing is recorded and a later call can still send.
                if (playerId <= 0)
                {
                    UnityEngine.Debug.LogWarning("[AnalyticsAccountTracker] account_created：還沒有 player_id，略過");
                    return;
                }

                // Invariant culture keeps the key digits the same in every locale; player 1234
                // gives "Analytics_SignUpSent_1234".
                string playerSignUpKey = SignUpSentPrefsKeyPrefix + playerId.ToString(CultureInfo.InvariantCulture);
                if (UnityEngine.PlayerPrefs.GetInt(playerSignUpKey, 0) == PrefsFlagOn)
                {
                    // 同一玩家已送過，略過
                    return;
                }

                // The flag is written and saved before the events are sent, so any later call for
                // this player on this device returns at the check above whatever happens during
                // sending.
                UnityEngine.PlayerPrefs.SetInt(playerSignUpKey, PrefsFlagOn);
                UnityEngine.PlayerPrefs.Save();

                // method is whatever the last successful LogLoginResult stored, or null if none
                // has succeeded in this process.
                Log("account_created",
                    ("method", _loginMethod));

                Log("sign_up",
                    ("method", _loginMethod));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsAccountTracker] account_created 失敗：{e.Message}");
            }
        }

        #endregion

        #region Player Name（角色名稱畫面）

        /// <summary>進入角色命名畫面：重設本次畫面的嘗試計數。</summary>
        public static void BeginNameSession()
        {
            // Resetting all three lets a new session count attempts from 1 and send its own view
            // event; a response still pending from before is then ignored until
            // MarkNameResultPending is called again.
            _nameAttemptNo = 0;
            _isNameViewSent = false;
            _isNameResultPending = false;
        }

        /// <summary>離開命名畫面：清掉等待中的結果旗標。</summary>
        public static void EndNameSession()
        {
            // Only the pending flag is cleared, so an API response arriving after leaving the
            // screen is dropped by OnNickNameResponse; the attempt count and view flag stay until
            // the next BeginNameSession.
            _isNameResultPending = false;
        }

        /// <summary>曝光：命名畫面只送一次。</summary>
        public static void LogPlayerNameView()
        {
            if (_isNameViewSent)
            {
                return;
            }

            _isNameViewSent = true;
            Log("player_name_view");
        }

        /// <summary>
        /// 送出名稱：累計嘗試次數並附上名稱長度。
        /// </summary>
        public static void LogPlayerNameSubmit(string name)
        {
            // Counted before logging, so the first submit of a session reports attempt_no 1 and
            // the third reports 3, whether or not earlier ones were rejected.
            _nameAttemptNo++;

            Log("player_name_submit",
                ("attempt_no", _nameAttemptNo),
                ("name_length", GetNameLength(name)));
        }

        /// <summary>本地格式檢查通過、準備送 API：標記等待 OnNickNameResponse。</summary>
        public static void MarkNameResultPending()
        {
            // Must be called before the request so OnNickNameResponse will report its result;
            // without it the response is ignored.
            _isNameResultPending = true;
        }

        /// <summary>本地格式檢查失敗。</summary>
        public static void LogPlayerNameLocalReject(NameValidationResult result)
        {
            // Local rejects are sent immediately and leave the pending flag untouched.
            LogPlayerNameResult(false, ToRejectReason(result));
        }

        /// <summary>
        /// 名稱 API 回應：只在等待結果時送 player_name_result；
        /// 失敗時附 reject_reason。
        /// </summary>
        public static void OnNickNameResponse(bool success, int errorCode)
        {
            // Responses not preceded by MarkNameResultPending, arriving after EndNameSession, or
            // repeating an already reported request are ignored.
            if (!_isNameResultPending)
            {
                return;
            }

            // Cleared before logging so the same request cannot be reported twice.
            _isNameResultPending = false;
            // reject_reason is null on success; on failure, 453 gives "duplicate" and 500 gives
            // "other".
            LogPlayerNameResult(success, success ? null : ToRejectReason(errorCode));

            if (success)
            {
                // Only a server-confirmed name triggers the registration event, carrying the
                // remembered login method.
                MetaAppEvents.LogCompleteRegistration(_loginMethod);
            }
        }

        private static void LogPlayerNameResult(bool success, string rejectReason)
        {
            Log("player_name_result",
                ("success", success),
                ("reject_reason", rejectReason));
        }

        /// <summary>
        /// 以文字元素計算名稱長度（組合 emoji 算 1 個）。
        /// </summary>
        private static int GetNameLength(string name)
        {
            // Counts text elements rather than UTF-16 chars, so a letter followed by a combining
            // accent counts as 1 instead of 2; null and empty give 0.
            return string.IsNullOrEmpty(name) ? 0 : new StringInfo(name).LengthInTextElements;
        }

        /// <summary>API 錯誤碼：451 長度 / 452 字元不合法 / 453 名稱重複 / 其他。</summary>
        private static string ToRejectReason(int errorCode)
        {
            switch (errorCode)
            {
                case NickNameErrorLength:      return "length";
                case NickNameErrorInvalidChar: return "invalid_char";
                case NickNameErrorDuplicate:   return "duplicate";
                default:                       return "other";
            }
        }

        /// <summary>本地格式檢查失敗原因對應。</summary>
        private static string ToRejectReason(NameValidationResult result)
        {
            // Every NameValidationResult other than these two maps to "other".
            switch (result)
            {
                case NameValidationResult.InvalidLength:  return "length";
                case NameValidationResult.InvalidChar:    return "invalid_char";
                default:                                  return "other";
            }
        }

        #endregion

        #region Account Bind / Delete

        /// <summary>帳號綁定流程開始。</summary>
        public static void LogBindStart(string method)
        {
            Log("account_bind_start",
                ("method", method));
        }

        /// <summary>
        /// 帳號綁定流程結果。
        /// </summary>
        public static void LogBindResult(string method, bool success, int errorCode = ErrorCodeNone)
        {
            Log("account_bind_result",
                ("method", method),
                ("success", success),
                ("error_code", errorCode));
        }

        /// <summary>
        /// 刪除流程開啟：送 step = "open"。
        /// </summary>
        public static void LogDeleteOpen()
        {
            // A repeated open sends another open event but still needs only one LogDeleteEnd to
            // close the flow.
            _isDeleteFlowActive = true;
            Log("account_delete_request",
                ("step", "open"));
        }

        /// <summary>
        /// 刪除流程結束：只在流程曾經開啟時送一次。
        /// step: "confirm" = 確認；"cancel" = 取消。
        /// </summary>
        public static void LogDeleteEnd(bool isConfirm)
        {
            // An end without a prior open, or a second end, sends nothing, so at most one confirm
            // or cancel follows the latest open.
            if (!_isDeleteFlowActive)
            {
                return;
            }

            _isDeleteFlowActive = false;
            Log("account_delete_request",
                ("step", isConfirm ? "confirm" : "cancel"));
        }

        #endregion

        #region Internal

        /// <summary>
        /// Every event goes through here: the service is looked up anew on each call, parameters
        /// travel as name/value tuples with values boxed, null included, and a missing service or
        /// any exception becomes a warning naming the event.
        /// </summary>
        private static void Log(string eventName, params (string name, object value)[] parameters)
        {
            try
            {
                if (!GeneralServiceLocator.Inst.TryGetService(out AnalyticsService service))
                {
                    UnityEngine.Debug.LogWarning($"[AnalyticsAccountTracker] AnalyticsService 尚未註冊，略過 {eventName}");
                    return;
                }

                service.Log(eventName, parameters);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsAccountTracker] {eventName} 失敗：{e.Message}");
            }
        }

        #endregion
    }
}
