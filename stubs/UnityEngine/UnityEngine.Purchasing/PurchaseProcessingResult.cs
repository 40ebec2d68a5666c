// Stand-in of Unity IAP's PurchaseProcessingResult: what the game did with a purchase.
namespace UnityEngine.Purchasing
{
    public enum PurchaseProcessingResult
    {
        Complete,
        Pending
    }
}
