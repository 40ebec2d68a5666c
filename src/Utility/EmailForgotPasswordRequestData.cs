/*
 * Plain request class holding one email account string, without the Serializable attribute.
 */
namespace Utility
{
    /// <summary>
    ///  EmailForgotPasswordRequestData
    /// </summary>
    public class EmailForgotPasswordRequestData
    {
        public string EmailAccount;
    }
}
