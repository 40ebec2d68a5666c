/*
 * Serializable request carrying Facebook token details as strings, such as expiration, permissions
 * and user ID, plus AppSecretProof and OS info.
 */
using System;

namespace Utility
{
    /// <summary>
    /// FBLoginRequestData
    /// </summary>
    [Serializable]
    public class FBLoginRequestData
    {
        public string TokenString;
        public string ExpirationTime;
        public string GraphDomain;
        public string LastRefresh;
        public string Permissions;
        public string UserId;

        public string AppSecretProof;
        public string OsDevice;
        public string OsVersion;
    }
}
