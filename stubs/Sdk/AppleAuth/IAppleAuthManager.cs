// Stand-in of Sign in with Apple's IAppleAuthManager.
using System;
using AppleAuth.Interfaces;

namespace AppleAuth
{
    public interface IAppleAuthManager
    {
        void LoginWithAppleId(AppleAuthLoginArgs loginArgs, Action<ICredential> successCallback,
            Action<IAppleError> errorCallback);

        void SetCredentialsRevokedCallback(Action<string> credentialsRevokedCallback);

        void Update();
    }
}
