// Stand-in of Unity IAP 5's Apple store extension: the app account token for StoreKit purchases.
using System;

namespace UnityEngine.Purchasing
{
    public class AppleStoreExtendedService
    {
        public Guid? AppAccountToken { get; private set; }

        public void SetAppAccountToken(Guid token) => AppAccountToken = token;
    }
}
