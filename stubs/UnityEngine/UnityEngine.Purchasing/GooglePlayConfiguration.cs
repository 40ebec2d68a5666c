// Stand-in of Unity IAP's Google Play configuration: holds the obfuscated ids.
namespace UnityEngine.Purchasing
{
    internal class GooglePlayConfiguration : IGooglePlayConfiguration
    {
        public string ObfuscatedAccountId { get; private set; }
        public string ObfuscatedProfileId { get; private set; }

        public void SetObfuscatedAccountId(string accountId) => ObfuscatedAccountId = accountId;
        public void SetObfuscatedProfileId(string profileId) => ObfuscatedProfileId = profileId;
    }
}
