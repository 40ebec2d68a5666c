/*
 * Plain request carrying an email account, a password and the device's OS name and version.
 */
namespace Utility
{
    /// <summary>
    /// EmailLoginRequestData
    /// </summary>
    public class EmailLoginRequestData 
    {
        public string EmailAccount;
        public string Password;
        public string OsDevice;
        public string OsVersion;
    }
}
