namespace Utility
{
    /// <summary>
    /// EmailForgotPasswordResponseData
    /// </summary>
    public class EmailForgotPasswordResponseData : ResponseData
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
