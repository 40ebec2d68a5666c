// Stand-in of the device's billing service (no Unity counterpart): a store with no payment method. It initializes with the
// configured products (no prices) and declines every purchase (OnPurchaseFailed with PaymentDeclined), so nothing is
// ever paid. Only a test may call ApprovePurchasesForTest(true), to run the code's paid path with made-up receipts.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public static class StandInStore
    {
        private static int s_NextTransaction = 1;

        public static bool PurchasesApproved { get; private set; }

        // Test use only: approve purchases (receipt {"Store":"StandIn","TransactionID":..,"Payload":".."}) or decline them again.
        public static void ApprovePurchasesForTest(bool approve) => PurchasesApproved = approve;

        internal sealed class Controller : IStoreController, IExtensionProvider
        {
            private readonly IStoreListener _listener;

            internal Controller(IStoreListener listener, IEnumerable<ProductDefinition> definitions)
            {
                _listener = listener;
                products = new ProductCollection(definitions.Select(d => new Product(d, new ProductMetadata("", d.id, "", "", 0m))).ToList());
            }

            public ProductCollection products { get; }

            public void InitiatePurchase(string productId) => InitiatePurchase(products.WithID(productId));

            public void InitiatePurchase(Product product)
            {
                Engine.Post(() =>
                {
                    if (product == null || !product.availableToPurchase)
                    {
                        _listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable);
                        return;
                    }
                    if (!PurchasesApproved)
                    {
                        Debug.Log($"[IAP stand-in] purchase of {product.definition.id} declined: no billing on this device");
                        _listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                        return;
                    }
                    string id = "STANDIN." + s_NextTransaction++;
                    product.transactionID = id;
                    product.receipt = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        Store = "StandIn",
                        TransactionID = id,
                        Payload = Newtonsoft.Json.JsonConvert.SerializeObject(new { orderId = id, productId = product.definition.id })
                    });
                    var result = _listener.ProcessPurchase(new PurchaseEventArgs(product));
                    if (result == PurchaseProcessingResult.Pending) PurchaseService.Instance.AddPending(new PendingOrder(id, product));
                });
            }

            public void ConfirmPendingPurchase(Product product)
            {
                if (product != null) PurchaseService.Instance.RemovePending(product.transactionID);
            }

            public T GetExtension<T>() where T : IStoreExtension => default;
        }
    }
}
