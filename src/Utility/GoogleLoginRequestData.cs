/*
 * Serializable request holding Google account profile fields, an IdToken and OS info; ImageUrl is
 * a System.Uri rather than a string.
 */
using Google;
using System;

namespace Utility
{
    /// <summary>
    /// GoogleLoginRequestData
    /// </summary>
    [Serializable]
    public class GoogleLoginRequestData
    {
        public string DisplayName;
        public string Email;
        public string FamilyName;
        public string GivenName;
        public string UserId;
        public Uri ImageUrl;
        public string IdToken;
        public string OsDevice;
        public string OsVersion;
    }
}
