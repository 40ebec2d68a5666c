// Stand-in of Unity IAP's PurchaseEventArgs: the product of a completed payment.
namespace UnityEngine.Purchasing
{
    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product)
        {
            purchasedProduct = product;
        }

        public Product purchasedProduct { get; }
    }
}
