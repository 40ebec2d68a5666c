// Stand-in of Unity IAP 5's PurchasesFetchFailureDescription: why existing purchases could not be fetched.
namespace UnityEngine.Purchasing
{
    public class PurchasesFetchFailureDescription
    {
        public PurchasesFetchFailureDescription(PurchasesFetchFailureReason reason, string message)
        {
            FailureReason = reason;
            Message = message;
        }

        public PurchasesFetchFailureReason FailureReason { get; }
        public string Message { get; }
    }
}
