// Stand-in of Unity IAP's UnityPurchasing: initializes the stand-in store (see StandInStore) at the next frame.
namespace UnityEngine.Purchasing
{
    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var definitions = builder.ProductDefinitions.ToArray();
            Engine.Post(() =>
            {
                if (definitions.Length == 0)
                {
                    listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable, "No products were configured");
                    return;
                }
                // All configured products stay available, unlike Unity, which marks ones the store
                // lacks unavailable.
                var controller = new StandInStore.Controller(listener, definitions);
                StoreService.Instance.Connect();
                listener.OnInitialized(controller, controller);
            });
        }
    }
}
