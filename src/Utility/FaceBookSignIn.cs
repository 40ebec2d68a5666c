/*
 * Wraps Facebook login. On Awake it awaits the App Tracking Transparency request, which is
 * cancelled if the component is destroyed, and passes the resulting status to
 * MetaAppEvents.Initialize. OnLoginBtnClick asks for the public_profile and email permissions.
 * AuthCallback rejects results that are null, cancelled, errored, not logged in or missing an
 * access token, and otherwise builds an FBLoginRequestData that includes an HMAC-SHA256 proof of
 * the token. That data goes to callback in bind mode or is raised as an FBLoginRequestEvent
 * otherwise, and failures are split the same way by NotifyFBLoginFailed.
 */
using Utility.Analytics;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Facebook.Unity;
using Facebook.Unity.Settings;
using System.Security.Cryptography;
using System.Text;
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using Utility.Singleton;

namespace Utility
{
    public class FaceBookSignIn : MonoBehaviour
    {
        /// <summary>
        /// Rolling status log that AddStatusText caps at five entries.
        /// </summary>
        List<string> messages = new List<string>();
        public Text statusText;
        public bool isBind = false;
        /// <summary>
        /// Receives the request data only when isBind is true.
        /// </summary>
        public Action<FBLoginRequestData> callback;
        public Action bindFailCallback;

        // 綁定流程一次只允許一個登入在進行中，避免連點重複送出。
        private bool _isSigningIn;

        void Awake()
        {
            // If the object is destroyed before the ATT request finishes, the await throws
            // OperationCanceledException and initialization is skipped.
            InitFacebookAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        async UniTaskVoid InitFacebookAsync(CancellationToken ct)
        {
            NativeAttBridge.AttStatus attStatus;
            try
            {
                attStatus = await NativeAttBridge.RequestAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Returns without calling MetaAppEvents.Initialize.
                return;
            }

            // Reports FB.IsInitialized as it stands at this moment; this method does not
            // initialize the SDK itself.
            AddStatusText(string.Format("Facebook SDK Init {0} / ATT {1}", FB.IsInitialized, attStatus));

            MetaAppEvents.Initialize(attStatus);
        }

        public void OnLoginBtnClick()
        {
            AddStatusText("Facebook OnLoginBtnClick");

            // 綁定流程才做重複點擊去抖
            if (this.isBind)
            {
                // Only bind mode is guarded. In login mode every click calls
                // LogInWithReadPermissions again.
                if (this._isSigningIn)
                {
                    return;
                }
                this._isSigningIn = true;
                AnalyticsAccountTracker.LogBindStart("facebook");
            }

            var perms = new List<string>() { "public_profile", "email" };
            try
            {
                FB.LogInWithReadPermissions(perms, AuthCallback);
            }
            catch (Exception ex)
            {
                // If the SDK call throws, AuthCallback never runs, so the flag is cleared here to
                // allow a retry.
                this._isSigningIn = false;
                AddStatusText("Facebook 登入呼叫失敗：" + ex.Message);
                NotifyFBLoginFailed();
            }
        }

        private string GetAppSecretKey()
        {
            string appSecretKey = FacebookSettings.ClientToken;
            if (string.IsNullOrEmpty(appSecretKey))
            {
                Debug.LogError("[FaceBookSignIn] FacebookSettings.ClientToken 是空的，AppSecretProof 會算出無效值，綁定必定失敗");
            }
            return appSecretKey;
        }

        /// <summary>
        /// Encodes the key and message as UTF-8 and computes a 32-byte hash. BitConverter gives
        /// dash-separated uppercase pairs such as "AB-01-…", so removing the dashes and lowercasing
        /// gives 64 hex characters, for example "ab01…".
        /// </summary>
        private string HMACSHA256(string message, string key)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] keyBytes = encoding.GetBytes(key);
            byte[] messageBytes = encoding.GetBytes(message);
            using (HMACSHA256 hmacsha256 = new HMACSHA256(keyBytes))
            {
                byte[] hash = hmacsha256.ComputeHash(messageBytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        void AuthCallback(ILoginResult result)
        {

            // 登入回調一律 reset（包含取消 / 失敗 / AccessToken null 早退路徑）
            this._isSigningIn = false;

            // result / AccessToken 都可能為 null（使用者取消、登入被取消、
            // 或 Limited Login 沒有 AccessToken）
            if (result == null)
            {
                AddStatusText("Facebook 登入無結果（result = null）");
                NotifyFBLoginFailed();
                return;
            }

            // Cancellation is the only failure passed on as cancelled.
            if (result.Cancelled)
            {
                AddStatusText("Facebook 登入被使用者取消");
                NotifyFBLoginFailed(true);
                return;
            }

            if (!string.IsNullOrEmpty(result.Error))
            {
                AddStatusText("Facebook 登入失敗：" + result.Error);
                NotifyFBLoginFailed();
                return;
            }

            // Even with no error string, the login is rejected unless the SDK reports that it is
            // logged in.
            if (!FB.IsLoggedIn)
            {
                AddStatusText("Facebook 登入未完成（FB.IsLoggedIn = false）");
                NotifyFBLoginFailed();
                return;
            }

            AccessToken token = result.AccessToken;

            if (token == null)
            {
                // iOS Limited Login（ATT 拒絕）或某些情境下不會拿到 AccessToken，
                // 這種情況不能直接送登入 API
                bool hasAuthToken = result.AuthenticationToken != null;
                AddStatusText($"Facebook 無 AccessToken（authToken={hasAuthToken}），疑似 Limited Login，不送登入 API");
                Debug.LogError("[FaceBookSignIn] 登入成功但 AccessToken 為 null，AuthenticationToken=" + (hasAuthToken ? "有" : "無") + "。若為 iOS ATT 拒絕情境，代表走了 Limited Login，需後端支援 OIDC token 驗證。");
                NotifyFBLoginFailed();
                return;
            }

            FBLoginRequestData apiData = new FBLoginRequestData();
            apiData.TokenString = token.TokenString;
            apiData.UserId = token.UserId;
            // Permissions are joined with commas, for example public_profile and email become
            // "public_profile,email"; a null set stays null.
            apiData.Permissions = token.Permissions != null ? string.Join(",", token.Permissions) : null;
            // DateTime.ToString with no format uses the current culture, so this string's layout
            // depends on device settings.
            apiData.LastRefresh = token.LastRefresh.ToString();
            apiData.GraphDomain = token.GraphDomain;
            apiData.ExpirationTime = token.ExpirationTime.ToString();
            // The proof is the HMAC of the access token string, keyed with the value from
            // GetAppSecretKey.
            apiData.AppSecretProof = HMACSHA256(token.TokenString, GetAppSecretKey());
            apiData.OsDevice = StaticData.Inst.OsDevice();
            apiData.OsVersion = StaticData.Inst.OsVersion();
            AddStatusText("Facebook DoFBLoginAPI");

            if (isBind)
            {
                callback?.Invoke(apiData);
            }
            else
            {
                FBLoginRequestEvent.Trigger(FBLoginRequestEventType.DoFBLoginAPI, apiData);
            }

        }

        // 登入失敗：與 Apple 同模式分流一般登入（推 FBLoginResponseEvent）
        // 與綁定（記錄 AnalyticsAccountTracker，非取消時呼叫 bindFailCallback）。
        private void NotifyFBLoginFailed(bool isCancelled = false)
        {
            if (!this.isBind)
            {
                // In login mode the failure event carries null data and does not tell a
                // cancellation from an error.
                FBLoginResponseEvent.Trigger(FBLoginResponseEventType.OnFBLoginFailed, null);
            }
            else
            {
                // In bind mode a cancellation is logged with -2 and any other failure with -1;
                // bindFailCallback runs only for the latter.
                AnalyticsAccountTracker.LogBindResult("facebook", false, isCancelled ? -2 : -1);
                if (!isCancelled)
                {
                    this.bindFailCallback?.Invoke();
                }
            }
        }

        void AddStatusText(string text)
        {
            // Once five messages are stored, the oldest is dropped before the new one is added.
            // After six calls the text shows messages two through six, each preceded by a newline.
            if (messages.Count == 5)
            {
                messages.RemoveAt(0);
            }
            messages.Add(text);
            string txt = "";
            foreach (string s in messages)
            {
                txt += "\n" + s;
            }
            if (this.statusText != null)
            {
                this.statusText.text = txt;
            }
        }

        private void OnHideUnity(bool isGameShown)
        {
            if (!isGameShown)
            {
                Time.timeScale = 0;
            }
            else
            {
                Time.timeScale = 1;
            }
        }
    }
}
