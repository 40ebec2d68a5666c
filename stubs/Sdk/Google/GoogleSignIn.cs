// Stand-in of Google Sign-In: no Google service here, so a sign-in completes with a local identity
// made from the device id (unless the player dismissed it: Engine.TakeSignInCancel).
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Google
{
    public class GoogleSignIn
    {
        public class SignInException : Exception
        {
            public GoogleSignInStatusCode Status { get; }

            public SignInException(GoogleSignInStatusCode status, string message) : base(message)
            {
                Status = status;
            }
        }

        private static GoogleSignIn _defaultInstance;
        private GoogleSignInUser _user;

        public static GoogleSignInConfiguration Configuration { get; set; }

        public static GoogleSignIn DefaultInstance => _defaultInstance ??= new GoogleSignIn();

        public Task<GoogleSignInUser> SignIn()
        {
            if (Configuration == null)
            {
                return Task.FromException<GoogleSignInUser>(
                    new SignInException(GoogleSignInStatusCode.Error, "GoogleSignIn.Configuration is not set"));
            }

            if (Engine.TakeSignInCancel())
            {
                Debug.Log("[GoogleSignIn] cancelled by the player");
                return Task.FromException<GoogleSignInUser>(new SignInException(GoogleSignInStatusCode.Canceled, "Sign-in cancelled"));
            }
            string id = SystemInfo.deviceUniqueIdentifier;
            // IdToken is the bare device id rather than a signed token, and Email is a made-up
            // local address; each stays null unless its option is set in Configuration.
            _user = new GoogleSignInUser
            {
                UserId = id,
                DisplayName = "Player",
                GivenName = "Player",
                FamilyName = string.Empty,
                Email = Configuration.RequestEmail ? id + "@local" : null,
                IdToken = Configuration.RequestIdToken ? id : null,
            };
            Debug.Log($"[GoogleSignIn] signed in as {id}");
            return Task.FromResult(_user);
        }

        /// <summary>Succeeds only after an earlier SignIn in this run.</summary>
        public Task<GoogleSignInUser> SignInSilently()
        {
            return _user != null
                ? Task.FromResult(_user)
                : Task.FromException<GoogleSignInUser>(
                    new SignInException(GoogleSignInStatusCode.SignInRequired, "No earlier sign-in"));
        }

        public void SignOut()
        {
            _user = null;
        }

        /// <summary>
        /// Only forgets the signed-in user, the same as SignOut; Google Sign-In's Disconnect also
        /// revokes the app's access to the account.
        /// </summary>
        public void Disconnect()
        {
            _user = null;
        }
    }
}
