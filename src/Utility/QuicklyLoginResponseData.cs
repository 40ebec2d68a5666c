using System;

namespace Utility
{
    /// <summary>
    /// QuicklyLoginResponseData
    /// </summary>
    [Serializable]
    public class QuicklyLoginResponseData : ResponseData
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
    }
}
