// Stand-in of Sign in with Apple's AppleAuthManager: no Apple service here, so a login completes
// with a local identity made from the device id (unless the player dismissed it: Engine.TakeSignInCancel), delivered on the next Update as the native
// callbacks are.
using System;
using System.Collections.Generic;
using System.Text;
using AppleAuth.Enums;
using AppleAuth.Interfaces;
using AppleAuth.Native;
using UnityEngine;

namespace AppleAuth
{
    public class AppleAuthManager : IAppleAuthManager
    {
        private readonly Queue<Action> _pending = new Queue<Action>();

        /// <summary>As the library: only on Apple platforms (iOS, tvOS, macOS players).</summary>
        public static bool IsCurrentPlatformSupported =>
            Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer;

        public AppleAuthManager(IPayloadDeserializer payloadDeserializer)
        {
        }

        public void LoginWithAppleId(AppleAuthLoginArgs loginArgs, Action<ICredential> successCallback,
            Action<IAppleError> errorCallback)
        {
            if (Engine.TakeSignInCancel())
            {
                Debug.Log("[AppleAuth] cancelled by the player");
                _pending.Enqueue(() => errorCallback?.Invoke(new AppleError
                    { Code = (int)AuthorizationErrorCode.Canceled, LocalizedDescription = "The user canceled the authorization attempt." }));
                return;
            }
            string id = SystemInfo.deviceUniqueIdentifier;
            var scopes = new List<string>();
            if ((loginArgs.Options & LoginOptions.IncludeFullName) != 0) scopes.Add("name");
            if ((loginArgs.Options & LoginOptions.IncludeEmail) != 0) scopes.Add("email");
            var credential = new AppleIDCredential
            {
                User = id,
                IdentityToken = Encoding.UTF8.GetBytes(id),
                AuthorizationCode = Encoding.UTF8.GetBytes(id),
                State = loginArgs.State,
                AuthorizedScopes = scopes.ToArray(),
                FullName = (loginArgs.Options & LoginOptions.IncludeFullName) != 0
                    ? new PersonName { GivenName = "Player", FamilyName = string.Empty }
                    : null,
                Email = (loginArgs.Options & LoginOptions.IncludeEmail) != 0 ? id + "@local" : null,
                RealUserStatus = RealUserStatus.Unknown,
            };
            Debug.Log($"[AppleAuth] signed in as {id}");
            _pending.Enqueue(() => successCallback?.Invoke(credential));
        }

        /// <summary>Credentials are never revoked here.</summary>
        public void SetCredentialsRevokedCallback(Action<string> credentialsRevokedCallback)
        {
        }

        public void Update()
        {
            while (_pending.Count > 0)
            {
                _pending.Dequeue()();
            }
        }
    }
}
