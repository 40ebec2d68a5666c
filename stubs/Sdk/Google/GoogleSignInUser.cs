// Stand-in of Google Sign-In's GoogleSignInUser: the signed-in profile.
using System;

namespace Google
{
    /// <summary>
    /// Unlike the Google Sign-In class, this stub has no AuthCode property.
    /// </summary>
    public class GoogleSignInUser
    {
        public string DisplayName { get; internal set; }
        public string Email { get; internal set; }
        public string UserId { get; internal set; }
        public string FamilyName { get; internal set; }
        public string GivenName { get; internal set; }
        public Uri ImageUrl { get; internal set; }
        public string IdToken { get; internal set; }
    }
}
