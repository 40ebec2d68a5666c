// Stand-in of Unity IAP 5's store service: connection events; no Apple extension (not an Apple device).
using System;

namespace UnityEngine.Purchasing
{
    public class StoreService
    {
        internal static readonly StoreService Instance = new StoreService();

        public event Action OnStoreConnected;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;

        public AppleStoreExtendedService Apple => null;

        internal void Connect() => OnStoreConnected?.Invoke();
    }
}
