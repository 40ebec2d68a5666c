// Stand-in of Unity IAP 5's StoreConnectionFailureDescription: why the store connection dropped.
namespace UnityEngine.Purchasing
{
    public class StoreConnectionFailureDescription
    {
        public StoreConnectionFailureDescription(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
