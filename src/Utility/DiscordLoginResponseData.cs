using System;

namespace Utility
{
    /// <summary>
    /// DiscordLoginResponseData
    /// </summary>
    [Serializable]
    public class DiscordLoginResponseData : ResponseData
    {
        /// <summary>
        /// 錯誤代號
        /// </summary>
        public int e;
        /// <summary>
        /// 快速登入碼
        /// </summary>
        public string QuicklyToken;
        /// <summary>
        /// 鎖定碼
        /// </summary>
        public string WsToken;
        /// <summary>
        /// 登入碼
        /// </summary>
        public string LoginToken;
    }
}
