/*
 * Plain request class holding one email account string, not marked Serializable.
 */
namespace Utility
{
    /// <summary>
    /// EmailCreateRequestData
    /// </summary>
    public class EmailCreateRequestData
    {
        public string EmailAccount;
    }
}
