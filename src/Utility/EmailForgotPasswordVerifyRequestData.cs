/*
 * Plain request grouping an email account, a verify code and a new password string.
 */
namespace Utility
{
    /// <summary>
    /// EmailForgotPasswordVerifyRequestData
    /// </summary>
    public class EmailForgotPasswordVerifyRequestData
    {
        public string EmailAccount;
        public string VerifyCode;
        public string NewPassword;
    }
}
