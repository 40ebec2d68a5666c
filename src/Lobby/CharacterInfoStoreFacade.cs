/*
 * Runs the character gallery's in-app purchases through the shared purchase event bus.
 * DetectProviderType picks Apple or Google and subscribes this listener once. BuyProduct stores
 * the caller's callback and raises a buy request tagged with this class's request key, and
 * OnEventTrigger acts only on results carrying that key. On success the product and transaction
 * are held as pending, the callback gets true, and OnPayloadReady hands out store id, order id and
 * token so the caller can verify the order with its backend; the caller then calls ConfirmPending
 * to finish the transaction or ClearPendingPurchase to drop it. Dispose unsubscribes and drops the
 * callback and all event handlers.
 */
using System;
using System.Collections.Generic;
using AppleAuth;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 角色圖鑑 × IAP Facade：以專屬 RequestKey 發起平台購買，只接收自己請求的購買結果事件，
    /// 成功時保留待確認交易並經 <see cref="OnPayloadReady"/> 交出付款憑證，由角色圖鑑自行向後台驗單。
    /// </summary>
    internal sealed class CharacterInfoStoreFacade : IEventListener<IapPurchaseResultEvent>
    {
        private const string ProviderTypeApple = "apple";
        private const string ProviderTypeGoogle = "google";
        /// <summary>
        /// Ties buy requests to their results: OnEventTrigger ignores results with any other key,
        /// and ClearBuyContext is called with the same key, so every use must stay in step.
        /// </summary>
        private const string RequestKey = "CharacterInfoBuy";

        /// <summary>
        /// Defaults to Apple, the first enum member, so ProviderType reads "apple" until
        /// DetectProviderType sets it.
        /// </summary>
        private Provider _provider;
        private bool _subscribed;
        /// <summary>
        /// Only the latest caller is kept; each BuyProduct call replaces the previous callback.
        /// </summary>
        private Action<bool> _buyCallback;
        private string _pendingConfirmProductId;
        private string _pendingConfirmTransactionId;

        public string ProviderType => _provider == Provider.Apple ? ProviderTypeApple : ProviderTypeGoogle;

        /// <summary>平台憑證就緒：參數依序為 StoreId、OrderId、Token。</summary>
        public event Action<int, string, string> OnPayloadReady;

        /// <summary>最近一次成功購買的交易號（對帳參考）。</summary>
        public string LastTransactionId { get; private set; }

        /// <summary>判定目前平台（Apple / Google），並在首次呼叫時訂閱購買結果事件。</summary>
        public string DetectProviderType()
        {
            _provider = AppleAuthManager.IsCurrentPlatformSupported ? Provider.Apple : Provider.Google;

            // Repeated detection calls subscribe only once; Dispose resets the flag, so a later
            // DetectProviderType subscribes again.
            if (!_subscribed)
            {
                _subscribed = true;
                EventMGR.Subscribe(this);
            }

            return ProviderType;
        }

        public void Dispose()
        {
            if (_subscribed)
            {
                _subscribed = false;
                EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
            }

            OnPayloadReady = null;
            _buyCallback = null;
        }

        public void RegisterProducts(List<string> productIds)
        {
        }

        /// <summary>以角色圖鑑的 RequestKey 發起平台購買；結果經 buyCallback 與 <see cref="OnPayloadReady"/> 回報。</summary>
        public void BuyProduct(string productId, int storeId, string orderId, Action<bool> buyCallback)
        {
            _buyCallback = buyCallback;
            IapPurchaseRequestEvent.Buy(productId, storeId, orderId, RequestKey);
        }

        public void ConfirmPending()
        {
            // Does nothing when no purchase is pending, e.g. after a failed result or a second
            // call, since the fields are cleared after the first confirm.
            if (string.IsNullOrEmpty(_pendingConfirmProductId)) return;
            IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId, _pendingConfirmTransactionId);
            _pendingConfirmProductId = null;
            _pendingConfirmTransactionId = null;
        }

        /// <summary>明確中止交易：清掉待確認交易與此 RequestKey 的購買上下文（不可 Confirm 的情形使用）。</summary>
        public void ClearPendingPurchase()
        {
            _pendingConfirmProductId = null;
            _pendingConfirmTransactionId = null;
            // Also drops the manager's buy context stored under this key, not just the local
            // pending fields.
            Singleton<IapManager>.Inst.ClearBuyContext(RequestKey);
        }

        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            // Results raised for other request keys belong to other buyers and are skipped.
            if (e.RequestKey != RequestKey) return;

            if (e.Success)
            {
                _pendingConfirmProductId = e.ProductId;
                _pendingConfirmTransactionId = e.TransactionId;
                LastTransactionId = e.TransactionId;
                // The pending fields are already set here, so a success callback or payload
                // handler may call ConfirmPending straight away; the callback runs before the
                // payload event.
                _buyCallback?.Invoke(true);
                OnPayloadReady?.Invoke(e.StoreId, e.OrderId, e.Token);
            }
            else
            {
                _buyCallback?.Invoke(false);
            }
        }

        /// <summary>依平台與環境排列客戶端商品 ID 清單（Google 用 Android 代碼，iOS 依 Prd / Dev / QA 取對應欄）。</summary>
        public static List<string> SortProductCodes(List<ProductsInfo> products, string providerType)
        {
            var productIdList = new List<string>();
            // A null product list yields an empty list rather than an exception.
            if (products == null) return productIdList;

            for (var i = 0; i < products.Count; i++)
            {
                // Any provider string other than "google" takes the iOS branch.
                if (providerType == ProviderTypeGoogle)
                {
                    productIdList.Add(products[i].AndroidProductCode);
                }
                else
                {
                    // One entry is added per product even if the environment matches no case, so
                    // the result stays index-aligned with the products list.
                    var iosProductId = "";
                    switch (Singleton<StaticData>.Inst.Environment)
                    {
                        case Utility.Environment.Prd:
                            iosProductId = products[i].IosProductPrd;
                            break;
                        case Utility.Environment.Dev:
                            iosProductId = products[i].IosProductDev;
                            break;
                        case Utility.Environment.QA:
                            iosProductId = products[i].IosProductQa;
                            break;
                    }
                    productIdList.Add(iosProductId);
                }
            }

            return productIdList;
        }

        public enum Provider
        {
            Apple,
            Google
        }
    }
}
