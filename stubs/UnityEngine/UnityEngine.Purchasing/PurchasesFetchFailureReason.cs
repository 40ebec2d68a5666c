// Stand-in of Unity IAP's PurchasesFetchFailureReason: why existing purchases could not be fetched.
namespace UnityEngine.Purchasing
{
    public enum PurchasesFetchFailureReason
    {
        StoreNotConnected,
        PurchasesFetchFailed,
        Unknown
    }
}
