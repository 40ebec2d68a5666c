/*
 * Wraps Sign in with Apple. An AppleAuthManager is created only on supported platforms and is
 * pumped every frame, and the login menu's button is set up from whether that manager exists.
 * BeginSignIn starts a login that asks for email and full name. On success the user id is stored
 * in PlayerPrefs, and SetupGameMenu turns the credential into an AppleLoginRequestData, which goes
 * to callback in bind mode or is raised as an AppleLoginRequestEvent otherwise. Errors go through
 * NotifyAppleLoginFailed, which splits the same way, and _isSigningIn stops a second login from
 * starting while one is pending.
 */
using Utility.Analytics;
using AppleAuth;
using AppleAuth.Enums;
using AppleAuth.Extensions;
using AppleAuth.Interfaces;
using AppleAuth.Native;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using System;
using Utility.Singleton;

namespace Utility
{
    public class AppleSignIn : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key that holds the Apple user id; it is written on each successful login and
        /// deleted when the credentials are revoked.
        /// </summary>
        private const string AppleUserIdKey = "AppleUserId";
        /// <summary>
        /// Chooses the bind path over the plain login path; it is read when sign-in starts and
        /// again in the success and failure handling.
        /// </summary>
        public bool isBind = false;
        /// <summary>
        /// Stays null on unsupported platforms, and every entry point checks for null before using
        /// it.
        /// </summary>
        private IAppleAuthManager _appleAuthManager;
        public AppleLoginHandler LoginMenu;
        public AppleGameHandler GameMenu;
        /// <summary>
        /// Receives the request data only when isBind is true; in login mode an event is raised
        /// instead.
        /// </summary>
        public Action<AppleLoginRequestData> callback;
        /// <summary>
        /// Called on a bind failure, but not when the user cancels.
        /// </summary>
        public Action bindFailCallback;
        public Text statusText;
        /// <summary>
        /// True from BeginSignIn until the success or error callback runs.
        /// </summary>
        private bool _isSigningIn;

        // Start is called before the first frame update
        private void Start()
        {

            // If the current platform is supported
            if (AppleAuthManager.IsCurrentPlatformSupported)
            {
                var deserializer = new PayloadDeserializer();
                _appleAuthManager = new AppleAuthManager(deserializer);
            }

            // Must run after the manager is created, because it picks the button setup by whether
            // the manager is null.
            this.InitializeLoginMenu();
        }

        // Update is called once per frame
        private void Update()
        {

            if (this._appleAuthManager != null)
            {
                // The plugin delivers pending login and revocation callbacks during this per-frame
                // call.
                this._appleAuthManager.Update();
            }

        }

        private void InitializeLoginMenu()
        {
            if (this._appleAuthManager == null)
            {
                this.SetupLoginMenuForUnsupportedPlatform();
                return;
            }

            // On revocation the button is re-enabled and the stored user id is deleted, so the
            // next login starts fresh.
            this._appleAuthManager.SetCredentialsRevokedCallback(result =>
            {
                Debug.Log("Received revoked callback " + result);
                this.SetupLoginMenuForSignInWithApple();
                PlayerPrefs.DeleteKey(AppleUserIdKey);
            });

            this.SetupLoginMenuForSignInWithApple();
        }

        /// <summary>
        /// 啟動 Sign in with Apple，成功後會推 DoAppleLoginAPI 事件給 API 流程。
        /// 回傳是否成功啟動：平台不支援時 manager 會
        /// 是 null，回傳 false 並印警告。
        /// </summary>
        public bool BeginSignIn()
        {
            if (this._appleAuthManager == null)
            {
                Debug.LogWarning("Sign in with Apple is not supported on this platform");
                return false;
            }

            // A repeat call while a login is pending returns true without starting another login
            // or logging another bind start.
            if (this._isSigningIn)
            {
                return true;
            }

            this._isSigningIn = true;
            if (this.isBind)
            {
                AnalyticsAccountTracker.LogBindStart("apple");
            }
            this.SignInWithApple();
            return true;
        }

        public void SignInWithAppleButtonPressed()
        {
            this.BeginSignIn();
        }

        private void SetupLoginMenuForUnsupportedPlatform()
        {
            this.LoginMenu.SetSignInWithAppleButton(false, false);
        }

        private void SetupLoginMenuForSignInWithApple()
        {
            this.LoginMenu.SetSignInWithAppleButton(true, true);
        }

        private void SetupGameMenu(string appleUserId, IAppleIDCredential credential)
        {


            AddStatusText("appleUserId" + appleUserId + "token");
            this.GameMenu.SetupAppleData(appleUserId,credential);
            // The credential is null when the login result is not an IAppleIDCredential (see the
            // cast in SignInWithApple), and that case counts as a failure.
            if (credential != null)
            {
                var apiData = new AppleLoginRequestData();

                // The authorization code and identity token arrive as byte arrays and are turned
                // into strings with Encoding.Default.
                apiData.AuthorizationCode = System.Text.Encoding.Default.GetString(credential.AuthorizationCode);
                apiData.AuthorizedScopes = credential.AuthorizedScopes;
                apiData.Email = credential.Email;
                apiData.FullName = credential.FullName;
                apiData.IdentityToken = System.Text.Encoding.Default.GetString(credential.IdentityToken);
                apiData.RealUserStatus = credential.RealUserStatus;
                apiData.State = credential.State;
                apiData.User = credential.User;
                apiData.OsDevice = StaticData.Inst.OsDevice();
                apiData.OsVersion = StaticData.Inst.OsVersion();

                if (this.isBind)
                {
                    this.callback?.Invoke(apiData);
                }
                else
                {
                    AppleLoginRequestEvent.Trigger(AppleLoginRequestEventType.DoAppleLogin, apiData);
                }
            }
            else
            {
                    NotifyAppleLoginFailed();
            }
        }

        private void SignInWithApple()
        {
            var loginArgs = new AppleAuthLoginArgs(LoginOptions.IncludeEmail | LoginOptions.IncludeFullName);
            this._appleAuthManager.LoginWithAppleId(
                loginArgs,

                credential =>
                {
                    // The flag is cleared before any handling, so a new sign-in can start even if
                    // the code below throws.
                    this._isSigningIn = false;
                    var appleIdCredential = credential as IAppleIDCredential;

                    // The user id is stored even when the credential turns out not to be an Apple
                    // ID credential.
                    PlayerPrefs.SetString(AppleUserIdKey, credential.User);

                    this.SetupGameMenu(credential.User, appleIdCredential);
                },
                error =>
                {
                    this._isSigningIn = false;
                    var authorizationErrorCode = error.GetAuthorizationErrorCode();

                    Debug.Log("Sign in with Apple failed " + authorizationErrorCode.ToString() + " " + error.ToString());
                    // Only the Canceled code counts as a cancellation; any other error code is a
                    // plain failure.
                    NotifyAppleLoginFailed(authorizationErrorCode == AuthorizationErrorCode.Canceled);
                });
        }

        // 登入失敗／取消：分一般登入（推 AppleLoginResponseEvent）與綁定
        // （記錄 AnalyticsAccountTracker，非取消時呼叫 bindFailCallback）。
        private void NotifyAppleLoginFailed(bool isCancelled = false)
        {
            // In login mode the failure event carries null data and does not tell a cancellation
            // from an error.
            if (!this.isBind)
            {
                AppleLoginResponseEvent.Trigger(AppleLoginResponseEventType.OnAppleLoginFailed, null);
            }
            else
            {
                // In bind mode a cancellation is logged with -2 and any other failure with -1.
                AnalyticsAccountTracker.LogBindResult("apple", false, isCancelled ? -2 : -1);
                if (!isCancelled)
                {
                    this.bindFailCallback?.Invoke();
                }
            }
        }

        void AddStatusText(string text)
        {
            // statusText is optional, so status updates are dropped when it is not assigned.
            if (this.statusText != null)
            {
                this.statusText.text = text;
            }
        }

    }
}
