// Stand-in of Unity IAP 5's Apple order info: the StoreKit 2 signed transaction.
namespace UnityEngine.Purchasing
{
    public class AppleOrderInfo
    {
        public string jwsRepresentation { get; internal set; }
    }
}
