// Stand-in of Unity IAP 5's purchase service: the orders awaiting confirmation.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public class PurchaseService
    {
        internal static readonly PurchaseService Instance = new PurchaseService();

        private readonly List<Order> _orders = new List<Order>();

        /// <summary>
        /// Never raised in this stub; Unity IAP raises it when fetching purchases fails.
        /// </summary>
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;

        public IReadOnlyList<Order> GetPurchases() => _orders.ToArray();

        public void ConfirmPurchase(PendingOrder order)
        {
            if (order != null) _orders.Remove(order);
        }

        internal void AddPending(PendingOrder order) => _orders.Add(order);

        internal void RemovePending(string transactionId) => _orders.RemoveAll(o => o.Info?.TransactionID == transactionId);
    }
}
