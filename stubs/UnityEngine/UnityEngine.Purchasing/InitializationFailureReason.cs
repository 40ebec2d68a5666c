// Stand-in of Unity IAP's InitializationFailureReason: why the store did not initialize.
namespace UnityEngine.Purchasing
{
    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
        NoProductsAvailable,
        AppNotKnown
    }
}
