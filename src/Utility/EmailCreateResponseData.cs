using System;

namespace Utility
{
    /// <summary>
    /// EmailCreateResponseData
    /// </summary>
    [Serializable]
    public class EmailCreateResponseData : ResponseData
    {
        /// <summary>
        /// 錯誤代號
        /// </summary>
        public int e;
        /// <summary>
        /// IsOK is a separate flag from the int error code e.
        /// </summary>
        public bool IsOK;
    }
}
