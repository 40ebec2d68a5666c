using System;

namespace Utility
{
    /// <summary>
    /// GameVersionResponseData
    /// </summary>
    [Serializable]
    public class GameVersionResponseData : ResponseData
    {
        /// <summary>
        /// 錯誤代碼
        /// </summary>
        public string e;
        /// <summary>
        /// iOS版本號
        /// </summary>
        public string ios;
        /// <summary>
        /// 安卓版本號
        /// </summary>
        public string android;
        /// <summary>
        /// Store fields sit beside the per-platform versions. Note that e above is a string, not an
        /// int as in the other responses.
        /// </summary>
        public string googlestore;
        public string applestore;
        /// <summary>
        /// IP
        /// </summary>
        public string ip;
    }
}
