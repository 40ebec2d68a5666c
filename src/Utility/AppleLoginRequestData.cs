/*
 * Serializable holder for an Apple sign-in result plus the device's OS name and version;
 * RealUserStatus and IPersonName come from the AppleAuth library, so FullName can hold any
 * implementation of that interface.
 */
using AppleAuth.Interfaces;
using System;
using AppleAuth.Enums;

namespace Utility
{
    /// <summary>
    ///  AppleLoginRequestData
    /// </summary>
    [Serializable]
    public class AppleLoginRequestData
    {
        public string IdentityToken;
        public RealUserStatus RealUserStatus;
        public string State;
        public string User;
        public IPersonName FullName;
        public string Email;
        public string[] AuthorizedScopes;
        public string AuthorizationCode;
        public string OsDevice;
        public string OsVersion;
    }
}
