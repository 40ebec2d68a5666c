/*
 * Plain request carrying an email account, a password and a verify code string.
 */
namespace Utility
{
    /// <summary>
    /// EmailVerifyRequestData
    /// </summary>
    public class EmailVerifyRequestData
    {
        public string EmailAccount;
        public string Password;
        public string VerifyCode;
    }
}
