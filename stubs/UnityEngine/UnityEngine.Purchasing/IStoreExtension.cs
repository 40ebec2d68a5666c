// Stand-in of Unity IAP's IStoreExtension: a store-specific extension.
namespace UnityEngine.Purchasing
{
    public interface IStoreExtension
    {
    }
}
