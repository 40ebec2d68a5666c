/*
 * Runs sign-in through the Google sign-in plugin and hands the result either to a bind callback or
 * to the login request event, depending on isBind. Awake builds the configuration, and OnSignIn
 * applies it once per app session and starts sign-in. Every sign-in path ends in
 * OnAuthenticationFinished, which turns the task outcome into a request or a failure report.
 * Results and notifications are posted to the main thread through UniTask.Post, and AddStatusText
 * keeps a short on-screen log.
 */
using Utility.Analytics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class SigninSampleScript : MonoBehaviour
    {
        /// <summary>
        /// Name of a TextAsset under Resources; when it exists and is not blank, its trimmed text
        /// replaces webClientId.
        /// </summary>
        private const string WebClientIdResource = "FirebaseWebClientId";
        /// <summary>
        /// Extra status codes, cast to the plugin's status enum and treated as cancellation by
        /// IsCancelledStatus.
        /// </summary>
        private const int StatusSignInCancelled = 12501;
        private const int StatusCommonCanceled = 16;
        private const int StatusResultNullCancelled = 13;

        public string webClientId = "<your client id here>";
        public Text statusText;
        /// <summary>
        /// Bind mode sends the result to callback and logs bind analytics, instead of raising the
        /// login request event.
        /// </summary>
        public bool isBind;

        public Action<GoogleLoginRequestData> callback;
        public Action bindFailCallback;

        /// <summary>
        /// Set only in bind mode; it blocks a second OnSignIn until OnAuthenticationFinished or the
        /// exception handler clears it.
        /// </summary>
        private bool _isSigningIn;
        private Google.GoogleSignInConfiguration configuration;
        private List<string> messages = new List<string>();
        /// <summary>
        /// Static, so the configuration block in OnSignIn runs once per app session across all
        /// instances.
        /// </summary>
        private static bool _configApplied;

        private void Awake()
        {
            var webClientIdAsset = Resources.Load<TextAsset>(WebClientIdResource);
            if (webClientIdAsset != null && !string.IsNullOrWhiteSpace(webClientIdAsset.text))
            {
                webClientId = webClientIdAsset.text.Trim();
            }

            // Built in Awake, so Awake must run before any sign-in method; a Resources value takes
            // priority over the inspector value.
            configuration = new Google.GoogleSignInConfiguration
            {
                WebClientId = webClientId,
                RequestIdToken = true
            };
        }

        public void OnSignIn()
        {
            // The re-entry guard and the bind-start analytics apply only when binding; plain login
            // calls are not blocked.
            if (isBind)
            {
                if (_isSigningIn)
                {
                    return;
                }

                _isSigningIn = true;
                AnalyticsAccountTracker.LogBindStart("google");
            }

            try
            {
                if (!_configApplied)
                {
                    Google.GoogleSignIn.Configuration = configuration;
                    Google.GoogleSignIn.Configuration.UseGameSignIn = false;
                    Google.GoogleSignIn.Configuration.RequestIdToken = true;
                    Google.GoogleSignIn.Configuration.RequestEmail = true;
                    Google.GoogleSignIn.Configuration.RequestAuthCode = true;
                    Google.GoogleSignIn.Configuration.RequestProfile = true;
                    _configApplied = true;
                }

                AddStatusText("Calling SignIn");
                // ContinueWith runs OnAuthenticationFinished once the task ends, whether it
                // succeeded, faulted or was cancelled.
                Google.GoogleSignIn.DefaultInstance.SignIn().ContinueWith(OnAuthenticationFinished);
            }
            catch (Exception exception)
            {
                // A throw while configuring or starting sign-in is reported as a failure that was
                // not cancelled.
                Debug.LogException(exception);
                _isSigningIn = false;
                NotifyGoogleLoginFailed();
            }
        }

        private void NotifyGoogleLoginFailed(bool isCancelled = false)
        {
            // Plain login failures, cancelled or not, all raise the same failed event, posted back
            // to the main thread as the bind reporting below is.
            if (!isBind)
            {
                UniTask.Post(() => { GoogleLoginResponseEvent.Trigger(GoogleLoginResponseEventType.OnGoogleLoginFailed, null); });
                return;
            }

            // Bind failures are logged with -2 for cancellation and -1 for anything else.
            var bindErrorCode = isCancelled ? -2 : -1;
            UniTask.Post(() => { AnalyticsAccountTracker.LogBindResult("google", false, bindErrorCode); });

            // A cancelled bind is only logged; bindFailCallback runs just for other failures.
            if (isCancelled)
            {
                return;
            }

            UniTask.Post(() => { bindFailCallback?.Invoke(); });
        }


        /// <summary>
        /// 로그아웃 버튼 이벤트 처리 - OnSignIn 으로 다시 로그인할 수 있습니다.
        /// </summary>
        public void OnSignOut()
        {
            AddStatusText("Calling SignOut");
            Google.GoogleSignIn.DefaultInstance.SignOut();
        }

        /// <summary>
        /// 이 게임과의 연결을 끊는 버튼 이벤트 처리.
        /// </summary>
        public void OnDisconnect()
        {
            AddStatusText("Calling Disconnect");
            Google.GoogleSignIn.DefaultInstance.Disconnect();
        }

        private static bool IsCancelledStatus(Google.GoogleSignInStatusCode status)
        {
            // Cancellation is the named Canceled status or any of the three constant codes.
            return status == Google.GoogleSignInStatusCode.Canceled
                   || status == (Google.GoogleSignInStatusCode)StatusSignInCancelled
                   || status == (Google.GoogleSignInStatusCode)StatusCommonCanceled
                   || status == (Google.GoogleSignInStatusCode)StatusResultNullCancelled;
        }

        internal void OnAuthenticationFinished(Task<Google.GoogleSignInUser> task)
        {
            // Cleared first, so every outcome, faults included, allows a new bind attempt.
            _isSigningIn = false;

            if (task.IsFaulted)
            {
                var isCancelled = false;

                using (IEnumerator<Exception> enumerator =
                       task.Exception.InnerExceptions.GetEnumerator())
                {
                    // Only the first inner exception is inspected; any exception other than
                    // SignInException counts as not cancelled.
                    if (enumerator.MoveNext() && enumerator.Current is Google.GoogleSignIn.SignInException error)
                    {
                        AddStatusText("Got Error: ");
                        AddStatusText(error.Status + " " + error.Message);
                        isCancelled = IsCancelledStatus(error.Status);
                    }
                    else
                    {
                        AddStatusText("Got Unexpected Exception?!?" + task.Exception);
                    }
                }

                NotifyGoogleLoginFailed(isCancelled);
            }
            else if (task.IsCanceled)
            {
                AddStatusText("Canceled");
                // A cancelled task always counts as cancellation.
                NotifyGoogleLoginFailed(true);
            }
            else
            {
                // The success work is posted to the main thread, where the status text, StaticData
                // and the callback or event run.
                UniTask.Post(() =>
                {
                AddStatusText("Welcome: " + task.Result.DisplayName + "!");
                AddStatusText("AuthCode: " + task.Result.Email + "!");

                // Copies the profile fields and ID token from the signed-in user and adds the
                // device OS name and version from StaticData.
                GoogleLoginRequestData request = new GoogleLoginRequestData();
                request.UserId = task.Result.UserId;
                request.DisplayName = task.Result.DisplayName;
                request.Email = task.Result.Email;
                request.FamilyName = task.Result.FamilyName;
                request.GivenName = task.Result.GivenName;
                request.ImageUrl = task.Result.ImageUrl;
                request.IdToken = task.Result.IdToken;
                request.OsDevice = StaticData.Inst.OsDevice();
                request.OsVersion = StaticData.Inst.OsVersion();
                
                if (isBind)
                    callback?.Invoke(request);
                else
                    GoogleLoginRequestEvent.Trigger(GoogleLoginRequestEventType.DoGoogleLoginAPI, request);
                });
            }
        }

        /// <summary>
        /// 사일런트 로그인을 요청합니다. 이 경우 이전에 로그인한 적이 있으면 로그인되고 그렇지 않으면 실패합니다.
        /// </summary>
        public void OnSignInSilently()
        {
            // Applies configuration on every call regardless of _configApplied and sets only these
            // three values; the other request flags keep whatever the configuration already holds.
            Google.GoogleSignIn.Configuration = configuration;
            Google.GoogleSignIn.Configuration.UseGameSignIn = false;
            Google.GoogleSignIn.Configuration.RequestIdToken = true;
            AddStatusText("Calling SignIn Silently");

            Google.GoogleSignIn.DefaultInstance.SignInSilently().ContinueWith(OnAuthenticationFinished);
        }

        public void OnGamesSignIn()
        {
            Google.GoogleSignIn.Configuration = configuration;
            Google.GoogleSignIn.Configuration.UseGameSignIn = true;
            // Games sign-in sets UseGameSignIn and turns the ID token request off before signing
            // in.
            Google.GoogleSignIn.Configuration.RequestIdToken = false;

            AddStatusText("Calling Games SignIn");

            Google.GoogleSignIn.DefaultInstance.SignIn().ContinueWith(OnAuthenticationFinished);
        }

        /// <summary>
        /// 화면에 텍스트 추가
        /// </summary>
        private void AddStatusText(string text)
        {
            // Keeps at most five messages by dropping the oldest when a sixth arrives. For
            // example, after messages A to F the list holds B to F.
            if (messages.Count == 5)
            {
                messages.RemoveAt(0);
            }

            messages.Add(text);

            // Every message is prefixed by a newline, so the shown text begins with an empty line.
            string txt = "";
            foreach (string s in messages)
            {
                txt += "\n" + s;
            }

            // The message list is still kept when no Text is assigned.
            if (statusText != null)
                statusText.text = txt;
        }
    }
}
