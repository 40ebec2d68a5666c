// Stand-in of the Facebook SDK's AccessToken.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
    public class AccessToken
    {
        public string TokenString { get; }
        public DateTime ExpirationTime { get; }
        public IEnumerable<string> Permissions { get; }
        public string UserId { get; }
        public DateTime? LastRefresh { get; }
        public string GraphDomain { get; }

        /// <summary>
        /// No argument is checked here, unlike the Facebook SDK, which throws on an empty token
        /// string or user id.
        /// </summary>
        public AccessToken(string tokenString, string userId, DateTime expirationTime,
            IEnumerable<string> permissions, DateTime? lastRefresh, string graphDomain)
        {
            TokenString = tokenString;
            UserId = userId;
            ExpirationTime = expirationTime;
            Permissions = permissions;
            LastRefresh = lastRefresh;
            GraphDomain = graphDomain;
        }
    }
}
