// Stand-in of Unity IAP 5's Order: a purchase with its info.
namespace UnityEngine.Purchasing
{
    public abstract class Order
    {
        protected Order(OrderInfo info)
        {
            Info = info;
        }

        public OrderInfo Info { get; }
    }
}
