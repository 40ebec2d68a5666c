// Stand-in of Unity IAP 5's PendingOrder: a paid purchase awaiting confirmation.
namespace UnityEngine.Purchasing
{
    public class PendingOrder : Order
    {
        internal PendingOrder(string transactionId, Product product) : base(new OrderInfo(transactionId, product?.receipt))
        {
            Product = product;
        }

        internal Product Product { get; }
    }
}
