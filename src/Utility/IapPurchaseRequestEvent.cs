/*
 * Sends IAP requests through EventMGR using one shared static instance. Buy fills the order fields
 * and clears the transaction id, while Confirm fills the transaction id and clears the order
 * fields.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// IAP 相關請求事件：觸發 SDK 端的購買流程。
    /// </summary>
    public struct IapPurchaseRequestEvent
    {
        public enum Kind
        {
            /// <summary>啟動新購買流程。</summary>
            Buy,
            /// <summary>確認待完成的交易。</summary>
            Confirm
        }

        public Kind Type;

        // Buy 時填入
        public string ProductId;
        public int StoreId;
        public string OrderId;
        public string RequestKey;

        // Confirm 時填入
        public string TransactionId;

        /// <summary>
        /// Reused by every send. Each helper rewrites all fields, so values from an earlier Buy,
        /// such as OrderId, never leak into a Confirm.
        /// </summary>
        private static IapPurchaseRequestEvent _event;

        public static void Buy(string productId, int storeId, string orderId, string requestKey)
        {
            _event.Type = Kind.Buy;
            _event.ProductId = productId;
            _event.StoreId = storeId;
            _event.OrderId = orderId;
            _event.RequestKey = requestKey;
            _event.TransactionId = null;
            EventMGR.SendNotify(_event);
        }

        public static void Confirm(string productId, string transactionId = null)
        {
            _event.Type = Kind.Confirm;
            _event.ProductId = productId;
            // StoreId is reset to 0 because Confirm carries only the product id and the
            // transaction id.
            _event.StoreId = 0;
            _event.OrderId = null;
            _event.RequestKey = null;
            _event.TransactionId = transactionId;
            EventMGR.SendNotify(_event);
        }
    }
}
