/*
 * Response shape extending ResponseData with an int error code e, a State string and an
 * AuthorizeURL string.
 */
using System;

namespace Utility
{
    /// <summary>
    /// DiscordStateResponseData
    /// </summary>
    [Serializable]
    public class DiscordStateResponseData : ResponseData
    {
        /// <summary>
        /// 錯誤代號
        /// </summary>
        public int e;
        public string State;
        public string AuthorizeURL;
    }
}
