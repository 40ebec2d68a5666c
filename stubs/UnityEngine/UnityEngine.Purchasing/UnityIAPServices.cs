// Stand-in of Unity IAP 5's UnityIAPServices: the default store and purchase services of the stand-in store.
namespace UnityEngine.Purchasing
{
    public static class UnityIAPServices
    {
        public static StoreService DefaultStore() => StoreService.Instance;
        public static PurchaseService DefaultPurchase() => PurchaseService.Instance;
    }
}
