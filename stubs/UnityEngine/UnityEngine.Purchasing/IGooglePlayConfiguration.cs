// Stand-in of Unity IAP's IGooglePlayConfiguration: the obfuscated ids sent with a Google Play purchase.
namespace UnityEngine.Purchasing
{
    public interface IGooglePlayConfiguration : IStoreConfiguration
    {
        void SetObfuscatedAccountId(string accountId);
        void SetObfuscatedProfileId(string profileId);
    }
}
