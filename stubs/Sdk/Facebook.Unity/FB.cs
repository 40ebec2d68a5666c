// Stand-in of the Facebook SDK's FB: no Facebook service here, so a login completes with a local
// identity made from the device id (unless the player dismissed it: Engine.TakeSignInCancel), and app events go to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    public static class FB
    {
        private static AccessToken _accessToken;

        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn => _accessToken != null;

        /// <summary>
        /// Marks the SDK initialized and calls onInitComplete before returning, without reading any
        /// app id; the Facebook SDK reads the app id from its settings and sets up the native
        /// platform first.
        /// </summary>
        public static void Init(InitDelegate onInitComplete = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void ActivateApp()
        {
            Debug.Log("[FB] ActivateApp");
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null,
            FacebookDelegate<ILoginResult> callback = null)
        {
            if (Engine.TakeSignInCancel())
            {
                Debug.Log("[FB] login cancelled by the player");
                callback?.Invoke(new LoginResult { Cancelled = true });
                return;
            }
            string id = SystemInfo.deviceUniqueIdentifier;
            DateTime now = DateTime.UtcNow;
            // The token string is the device id itself, and the requested permissions are recorded
            // as granted; the Facebook SDK returns a token issued by Facebook with the permissions
            // the player accepted.
            _accessToken = new AccessToken(id, id, now.AddDays(60), permissions?.ToList() ?? new List<string>(),
                now, "facebook");
            Debug.Log($"[FB] logged in as {id}");
            callback?.Invoke(new LoginResult { AccessToken = _accessToken });
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null,
            Dictionary<string, object> parameters = null)
        {
            Debug.Log($"[FB] event {logEvent} {valueToSum} {Format(parameters)}");
        }

        public static void LogPurchase(decimal logPurchase, string currency = null,
            Dictionary<string, object> parameters = null)
        {
            Debug.Log($"[FB] purchase {logPurchase} {currency} {Format(parameters)}");
        }

        private static string Format(Dictionary<string, object> parameters)
        {
            return parameters == null
                ? string.Empty
                : "{" + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + "}";
        }

        public static class Mobile
        {
            public static void SetAdvertiserTrackingEnabled(bool advertiserTrackingEnabled)
            {
                Debug.Log($"[FB] advertiser tracking {advertiserTrackingEnabled}");
            }
        }
    }
}
