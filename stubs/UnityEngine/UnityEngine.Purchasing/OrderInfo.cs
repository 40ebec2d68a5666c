// Stand-in of Unity IAP 5's order info: transaction id and receipt; no Apple info (not an Apple device).
namespace UnityEngine.Purchasing
{
    public class OrderInfo
    {
        internal OrderInfo(string transactionId, string receipt)
        {
            TransactionID = transactionId;
            Receipt = receipt;
        }

        public string TransactionID { get; }
        public string Receipt { get; }
        public AppleOrderInfo Apple => null;
    }
}
