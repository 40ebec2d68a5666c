// Stand-in of Unity IAP's IStoreConfiguration: a store-specific configuration.
namespace UnityEngine.Purchasing
{
    public interface IStoreConfiguration
    {
    }
}
