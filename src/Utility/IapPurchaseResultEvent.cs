/*
 * Reports the outcome of an IAP purchase or verification through EventMGR by overwriting one
 * shared static instance and sending it.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// IAP 購買結果事件：SDK 完成購買/驗證後回傳。
    /// </summary>
    public struct IapPurchaseResultEvent
    {
        /// <summary>購買是否成功。</summary>
        public bool Success;

        /// <summary>購買所用的商店。</summary>
        public IapStore Store;

        /// <summary>商品 Id。</summary>
        public string ProductId;

        /// <summary>收據字串。</summary>
        public string Token;

        /// <summary>商店 StoreId。</summary>
        public int StoreId;

        /// <summary>訂單號。</summary>
        public string OrderId;

        /// <summary>請求編號。</summary>
        public string RequestKey;
        
        /// <summary>購買失敗或驗證失敗時的原因。</summary>
        public string FailReason;
        
        /// <summary>
        /// 交易 ID。
        /// </summary>
        public string TransactionId;

        /// <summary>
        /// Shared between calls. Trigger assigns all nine fields each time, so no value from an
        /// earlier result remains.
        /// </summary>
        private static IapPurchaseResultEvent _event;

        /// <summary>
        /// 填入購買結果並發送通知。
        /// </summary>
        public static void Trigger(bool success, IapStore store, string productId, string token, int storeId, string orderId, string requestKey, string failReason = "", string transactionId = "")
        {
            _event.Success = success;
            _event.Store = store;
            _event.ProductId = productId;
            _event.Token = token;
            _event.StoreId = storeId;
            _event.OrderId = orderId;
            _event.RequestKey = requestKey;
            // FailReason and TransactionId default to empty strings, not null, when the caller
            // omits them, so a success result usually carries "" for both.
            _event.FailReason = failReason;
            _event.TransactionId = transactionId;
            EventMGR.SendNotify(_event);
        }
    }
}
