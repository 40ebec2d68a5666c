using System;

namespace Utility
{
    /// <summary>
    /// EmailVerifyResponseData
    /// </summary>
    [Serializable]
    public class EmailVerifyResponseData : ResponseData
    {
        /// <summary>
        /// 錯誤代號
        /// </summary>
        public int e;
        /// <summary>
        /// IsOK is separate from e. EmailVerifyAPI decides success by e alone.
        /// </summary>
        public bool IsOK;
    }
}
