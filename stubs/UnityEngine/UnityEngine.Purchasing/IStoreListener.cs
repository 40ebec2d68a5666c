// Stand-in of Unity IAP's IStoreListener: the game's side of initialization and purchases.
namespace UnityEngine.Purchasing
{
    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        void OnInitializeFailed(InitializationFailureReason error, string message);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs purchaseEvent);
    }
}
