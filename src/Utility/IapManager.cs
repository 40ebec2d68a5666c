/*
 * Bridges the upstream purchase layer and Unity IAP by listening for IapPurchaseRequestEvent and
 * answering every purchase outcome with IapPurchaseResultEvent. Register stores the product list,
 * picks Apple or Google, subscribes to events and starts initialization; OnInitialized later
 * supplies the controller that every buy, price lookup and confirm needs. A Buy request saves its
 * context in the _buy* fields, and ProcessPurchase or OnPurchaseFailed later reads and clears that
 * context when the store calls back. A successful purchase is not confirmed here. Confirm only
 * happens when upstream sends a Confirm request with the transaction ID carried in the result
 * event.
 */
using System;
using System.Collections.Generic;
using AppleAuth;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Utility
{
    /// <summary>
    /// 通用 IAP 出口（Switch 專用）。
    /// 上游（Switch IAP 協調層）在 <see cref="Register"/> 帶入商品清單觸發初始化，
    /// 在 <see cref="Unregister"/> 切走商店（不再聽外部請求事件）；
    /// 下單向上游要 IAP 用 <see cref="IapPurchaseRequestEvent"/>，
    /// 結果一律拋 <see cref="IapPurchaseResultEvent"/>，
    /// 入帳／核銷等商業邏輯完全收進上游，本類只負責「付錢收據 → 拋結果 → (上游回請求) 核銷」。
    /// </summary>
    public class IapManager : Singleton.Singleton<IapManager>, IStoreListener,
        Event.IEventListener<IapPurchaseRequestEvent>
    {
        /// <summary>
        /// Sentinel payload value: a receipt whose payload equals this is reported as "FakeReceipt"
        /// and is never sent on as granted.
        /// </summary>
        private const string FakeReceiptData = "ThisIsFakeReceiptData";

        private ConfigurationBuilder _builder;
        private IStoreController _controller;
        private IExtensionProvider _extensions;
        /// <summary>
        /// Means initialization has been started, not that it succeeded. It is set before
        /// UnityPurchasing.Initialize and reset only by HandleInitializeFailed, so it blocks
        /// duplicate Initialize calls while one is still in flight.
        /// </summary>
        private bool _iapInitialized;
        /// <summary>
        /// Gate for OnEventTrigger and OnAppResume. Register sets it and Unregister clears it.
        /// </summary>
        private bool _active;
        /// <summary>
        /// Copy of the last non-empty product list passed to Register, kept so that retries from
        /// OnAppResume or BuyProduct rebuild the same catalog.
        /// </summary>
        private List<string> _lastProductIds;
        /// <summary>
        /// Chosen once per Register call, and decides both how receipts are parsed and which
        /// store-specific setup BuyProduct applies.
        /// </summary>
        private IapStore _store;

        // 本次購買 context（BuyProduct 寫入，ProcessPurchase／OnPurchaseFailed 消化）。
        private string _buyProductId;
        private int _buyStoreId;
        private string _buyOrderId;
        private string _buyRequestKey;

        // 同一交易重送時沿用原購買 context 的時間窗（秒）。
        private const float ReplayContextWindowSeconds = 5f;

        // 最後一筆購買紀錄（依交易 ID 比對重送）。
        private string _lastBuyTxnId;
        private string _lastBuyRequestKey;
        private int _lastBuyStoreId;
        private string _lastBuyOrderId;
        /// <summary>
        /// Measured in Time.realtimeSinceStartup seconds and compared against
        /// ReplayContextWindowSeconds in ProcessPurchase.
        /// </summary>
        private float _lastBuyAt;
        /// <summary>
        /// Set only after ProcessPurchase has emitted a granted result for _lastBuyTxnId. A
        /// redelivery of that transaction within the window is then skipped instead of being
        /// reported a second time.
        /// </summary>
        private bool _lastBuySucceeded;

        /// <summary>
        /// 商店是否已初始化（向 Unity IAP 要來 controller／extensions）。
        /// 供上游活動 IAP 判斷商品是否可用，決定要不要出按鈕／書架；
        /// 純唯讀查詢、不觸發事件。
        /// </summary>
        public bool IsInitialized => _controller != null && _extensions != null;

        /// <summary>
        /// 由 商店後台商品 ID 查 Unity IAP 商品的本地化價格（商店幣別＋格式化金額），
        /// 供上游活動 IAP 各自渲染書架與按鈕的價格顯示（付費項目不寫死價格）。
        /// </summary>
        /// <returns>找到且有價格則回 true、本地化金額寫入 <paramref name="price"/>；
        /// 否則回 false。未初始化／商品不在可購買清單／尚未拉到價格 皆回 false，
        /// 呼叫端應顯示佔位並待價格可用再刷新。</returns>
        public bool TryGetLocalizedPrice(string productId, out string price)
        {
            price = null;
            // Returns false with price null when the controller is not ready or the ID is empty,
            // so callers never see a partial value.
            if (!IsInitialized || string.IsNullOrEmpty(productId)) return false;
            // WithID returns null for IDs missing from the configured catalog, and the
            // null-conditional chain turns that into a null string, which means false.
            string localized = _controller.products.WithID(productId)?.metadata?.localizedPriceString;
            if (string.IsNullOrEmpty(localized)) return false;
            price = localized;
            return true;
        }

        /// <summary>
        /// 由 商店後台商品 ID 直接取本地化價格字串（商店幣別＋格式化金額，例如台幣的「NT$720」）。
        /// 價格取自 Unity IAP 商品中繼資料（<c>Product.metadata.localizedPriceString</c>）。
        /// 未取得（未初始化／商品不在可購買清單／尚未拉到價格）時回傳 null，
        /// 呼叫端據此顯示佔位並待價格可用再刷新；編輯器（Application.isEditor）一律回 null。
        /// </summary>
        public string GetLocalizedPrice(string productId)
        {
            // Unlike TryGetLocalizedPrice, the editor always gets null here, so callers show their
            // placeholder.
            if (Application.isEditor) return null;
            if (!IsInitialized || string.IsNullOrEmpty(productId)) return null;
            string localized = _controller.products.WithID(productId)?.metadata?.localizedPriceString;
            return string.IsNullOrEmpty(localized) ? null : localized;
        }

        /// <summary>
        /// 上游啟用 Switch 付費時呼叫：寫入活動 IAP 商品清單，必要時觸發 Unity IAP 初始化；
        /// 之後由上游 <see cref="IapPurchaseRequestEvent"/> 驅動下單／確認。
        /// </summary>
        public void Register(List<string> productIds)
        {
            // Platforms where AppleAuthManager reports support are treated as Apple, and all other
            // platforms as Google.
            _store = (AppleAuthManager.IsCurrentPlatformSupported ? IapStore.Apple : IapStore.Google);
            _active = true;
            Event.EventMGR.Subscribe<IapPurchaseRequestEvent>(this);
            // A null or empty list leaves the previous _lastProductIds untouched, so calling
            // Register again with no products can still initialize from the earlier list.
            if (productIds != null && productIds.Count > 0)
            {
                _lastProductIds = new List<string>(productIds);
            }
            TryInitialize();
        }

        /// <summary>
        /// App 從背景回前景時呼叫：
        /// 若本管理器已啟用（Register）但 Unity IAP 尚未初始化成功，則補跑一次初始化。
        /// 已初始化成功（IsInitialized）則完全略過、不重複初始化。
        /// </summary>
        public void OnAppResume()
        {
            // Skips when the manager is inactive or already connected; TryInitialize itself also
            // skips while an earlier attempt is still pending.
            if (!_active || IsInitialized) return;
            TryInitialize();
        }

        private void TryInitialize()
        {
            if (_iapInitialized) return;
            // Without a product list there is nothing to register with the builder, so
            // initialization waits for a later Register.
            if (_lastProductIds == null || _lastProductIds.Count == 0) return;

            // Every non-empty ID is added as Consumable. Empty entries are skipped, so a list of
            // ["a", "", "b"] registers two products.
            _builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
            for (int i = 0; i < _lastProductIds.Count; i++)
            {
                if (!string.IsNullOrEmpty(_lastProductIds[i]))
                {
                    _builder.AddProduct(_lastProductIds[i], ProductType.Consumable);
                }
            }
            // Marked before Initialize is called, so a resume or a buy that arrives while the
            // store is still connecting cannot start a second initialization.
            _iapInitialized = true;
            AttachLegacyServiceCallbacks();
            UnityPurchasing.Initialize(this, _builder);
        }

        /// <summary>
        /// 掛上預設商店／購買服務的 OnStoreConnected / OnStoreDisconnected / OnPurchasesFetchFailed 回呼（先移除再加，避免重複）。
        /// </summary>
        static void AttachLegacyServiceCallbacks()
        {
            // Each handler is removed before it is added, so repeated initialization attempts
            // leave exactly one subscription per event instead of stacking copies.
            var store = UnityIAPServices.DefaultStore();
            store.OnStoreConnected -= OnStoreConnected;
            store.OnStoreConnected += OnStoreConnected;
            store.OnStoreDisconnected -= OnStoreDisconnected;
            store.OnStoreDisconnected += OnStoreDisconnected;

            var purchase = UnityIAPServices.DefaultPurchase();
            purchase.OnPurchasesFetchFailed -= OnPurchasesFetchFailed;
            purchase.OnPurchasesFetchFailed += OnPurchasesFetchFailed;
        }

        static void OnStoreConnected() { }

        static void OnStoreDisconnected(StoreConnectionFailureDescription failure)
        {
            Debug.LogWarning("[IapManager] 商店連線中斷：" + failure?.Message);
        }

        static void OnPurchasesFetchFailed(PurchasesFetchFailureDescription failure)
        {
            Debug.LogWarning($"[IapManager] 取得既有購買失敗 reason={failure?.FailureReason} msg={failure?.Message}");
        }

        /// <summary>上游停用 Switch 付費時呼叫（離開 Switch）。</summary>
        public void Unregister()
        {
            // After the unsubscribe, pending store callbacks can still arrive. Clearing both the
            // current and last-buy contexts means their results carry no stale request key.
            _active = false;
            Event.EventMGR.UnSubscribe<IapPurchaseRequestEvent>(this);
            _buyProductId = null;
            _buyOrderId = null;
            _buyRequestKey = null;
            _buyStoreId = 0;
            ClearLastBuyRecord();
        }

        /// <summary>
        /// 上游 IAP 請求（Buy 下單 / Confirm 消耗）。
        /// </summary>
        public void OnEventTrigger(IapPurchaseRequestEvent e)
        {
            // Requests that arrive after Unregister are dropped without any result event.
            if (!_active) return;
            switch (e.Type)
            {
                case IapPurchaseRequestEvent.Kind.Buy:
                    BuyProduct(e);
                    break;
                case IapPurchaseRequestEvent.Kind.Confirm:
                    ConfirmPurchase(e.ProductId, e.TransactionId);
                    break;
            }
        }

        private void BuyProduct(IapPurchaseRequestEvent e)
        {
            // The result is reported as failed at once rather than queued. The retry TryInitialize
            // starts only helps a later Buy, once OnInitialized has run.
            if (!IsInitialized)
            {
                TryInitialize();
                IapPurchaseResultEvent.Trigger(false, _store, e.ProductId, null,
                    e.StoreId, e.OrderId, e.RequestKey, "NotInitialized");
                return;
            }
            var product = _controller.products.WithID(e.ProductId);
            // A missing catalog entry and a product the store marks unavailable both produce the
            // same "ProductUnavailable" failure.
            if (product == null || !product.availableToPurchase)
            {
                IapPurchaseResultEvent.Trigger(false, _store, e.ProductId, null,
                    e.StoreId, e.OrderId, e.RequestKey, "ProductUnavailable");
                return;
            }
            // 記下本次購買 context，交易完成時由 ProcessPurchase 比對用。
            _buyProductId = e.ProductId;
            _buyStoreId = e.StoreId;
            _buyOrderId = e.OrderId;
            _buyRequestKey = e.RequestKey;
            // A fresh buy drops the previous last-buy record, so the replay window in
            // ProcessPurchase only ever applies to the most recent completed transaction.
            ClearLastBuyRecord();
            if (_store == IapStore.Google && _builder != null && Application.platform == RuntimePlatform.Android)
            {
                var googleConfiguration = _builder.Configure<IGooglePlayConfiguration>();
                googleConfiguration.SetObfuscatedAccountId(CacheData.Inst.SetObfuscatedAccountID());
                // 雙欄比對：把自家訂單號帶入 obfuscatedProfileId。
                if (!string.IsNullOrEmpty(e.OrderId)) googleConfiguration.SetObfuscatedProfileId(e.OrderId);
            }
            if (_store == IapStore.Apple && Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // Apple 雙欄比對：把自家訂單號當 appAccountToken 帶進 StoreKit 交易。
                // OrderID 未帶來 / 非合法 UUID 時不設（給具體 log，不讓購買失敗）。
                if (Guid.TryParse(e.OrderId, out var accountToken) && accountToken != Guid.Empty)
                {
                    UnityIAPServices.DefaultStore().Apple?.SetAppAccountToken(accountToken);
                }
                else
                {
                    Debug.LogError($"[IapManager] OrderId 非合法 UUID，未帶 appAccountToken productId={e.ProductId} orderId={e.OrderId}");
                }
            }
            // The outcome arrives asynchronously through ProcessPurchase or OnPurchaseFailed,
            // which read the context saved above.
            _controller.InitiatePurchase(product);
        }

        /// <summary>
        /// 上游判定網路／後端失敗後呼叫：RequestKey 對上「最後一筆購買紀錄」時清掉該紀錄，
        /// 對上本次 Buy 的 context 時一併消化。其他 RequestKey 不動。
        /// </summary>
        public void ClearBuyContext(string requestKey)
        {
            if (string.IsNullOrEmpty(requestKey)) return;
            // The two checks are independent: one key can match the last-buy record, the pending
            // buy, both, or neither, and each match clears only its own fields.
            if (string.Equals(requestKey, _lastBuyRequestKey, StringComparison.Ordinal))
            {
                ClearLastBuyRecord();
            }
            if (!string.Equals(requestKey, _buyRequestKey, StringComparison.Ordinal)) return;
            _buyProductId = null;
            _buyOrderId = null;
            _buyRequestKey = null;
            _buyStoreId = 0;
        }

        private void ClearLastBuyRecord()
        {
            _lastBuyTxnId = null;
            _lastBuyRequestKey = null;
            _lastBuyStoreId = 0;
            _lastBuyOrderId = null;
            _lastBuyAt = 0f;
            _lastBuySucceeded = false;
        }

        /// <summary>
        /// 從原生收據解出交易 ID：Apple = TransactionID；Google = raw payload 裡的 orderId。
        /// 解不出（收據格式異常 / Google fake payload / 解析失敗）回 null。
        /// </summary>
        private string TryResolveTransactionId(string receipt)
        {
            // Every parse failure, including a thrown exception, ends as null, which only turns
            // off replay matching in ProcessPurchase.
            if (string.IsNullOrEmpty(receipt)) return null;
            try
            {
                // An Apple receipt needs one JSON parse to reach TransactionID.
                if (_store == IapStore.Apple)
                {
                    var dataApple = JsonConvert.DeserializeObject<ProcessPurchaseAppleData>(receipt);
                    return dataApple?.TransactionID;
                }
                // A Google receipt is JSON nested three deep: the receipt's Payload string holds a
                // JSON object whose json field is another JSON string, and that inner string
                // carries orderId.
                var dataGoogle = JsonConvert.DeserializeObject<ProcessPurchaseGoogleData>(receipt);
                if (dataGoogle == null || string.IsNullOrEmpty(dataGoogle.Payload) || dataGoogle.Payload == FakeReceiptData)
                    return null;
                var payloadData = JsonConvert.DeserializeObject<PayloadData>(dataGoogle.Payload);
                if (payloadData == null || string.IsNullOrEmpty(payloadData.json)) return null;
                var payloadGoogle = JsonConvert.DeserializeObject<PayloadGoogle>(payloadData.json);
                return payloadGoogle?.orderId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void ConfirmPurchase(string productId, string transactionId)
        {
            // Confirm requests that arrive before initialization, or that have no product ID, are
            // ignored without any fallback.
            if (!IsInitialized || string.IsNullOrEmpty(productId)) return;
            // The analytics event is sent before the confirm itself, and any failure inside it is
            // caught, so confirming never depends on it.
            LogMetaPurchase(productId, transactionId);
            // 有交易 ID 時依交易 ID 找該筆 PendingOrder 消耗；
            // 找不到則改用 ConfirmPendingPurchase(Product) fallback。
            if (!string.IsNullOrEmpty(transactionId))
            {
                // 確認的是最後一筆購買時，清掉最後一筆購買紀錄。
                if (string.Equals(transactionId, _lastBuyTxnId, StringComparison.Ordinal))
                {
                    ClearLastBuyRecord();
                }
                // 配對用鍵（Android）：上游給的是訂單號，原生交易物件要用 Google token 才找得到。
                var lookup = transactionId;
                // On Google, upstream gets the order number as the transaction ID, but native
                // orders are keyed by purchase token. The mapping is used once and then removed.
                if (_googleTokenByOrderId.TryGetValue(transactionId, out var token))
                {
                    lookup = token;
                    _googleTokenByOrderId.Remove(transactionId);
                }
                // If no pending order matches, or the transaction ID is empty, the code falls
                // through and confirms by product instead.
                if (TryConfirmByTransactionId(lookup)) return;
            }

            var product = _controller.products.WithID(productId);
            if (product != null)
            {
                _controller.ConfirmPendingPurchase(product);
            }
        }

        /// <summary>
        /// 送 Meta App Events 購買事件（單價／ISO 幣別／商品／交易 ID）。
        /// 價格取自 Unity IAP 商品中繼資料：
        /// <c>Product.metadata.localizedPrice</c>（decimal）／<c>isoCurrencyCode</c>（ISO 3 碼）。
        /// </summary>
        private void LogMetaPurchase(string productId, string transactionId)
        {
            try
            {
                // Products missing from the catalog give null metadata and skip the event with
                // only a warning.
                var metadata = _controller.products.WithID(productId)?.metadata;
                if (metadata == null)
                {
                    Debug.LogWarning("[IapManager] 查無商品資訊，不送 Meta 購買事件 productId=" + productId);
                    return;
                }
                // The price sent is metadata.localizedPrice, a decimal in the store's currency,
                // paired with its ISO currency code.
                MetaAppEvents.LogPurchase(metadata.localizedPrice, metadata.isoCurrencyCode, productId, transactionId);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[IapManager] 送 Meta 購買事件失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// 依交易 ID 找到對應的 PendingOrder 再 ConfirmPurchase，命中即停。
        /// 回傳 true 表示已找到並送出確認；
        /// false 表示找不到對應 PendingOrder、無法取得購買服務或發生例外。
        /// </summary>
        private static bool TryConfirmByTransactionId(string targetTxnId)
        {
            try
            {
                // Only entries of type PendingOrder can be confirmed, and the first order whose
                // Info.TransactionID equals the target is confirmed.
                var purchaseService = UnityIAPServices.DefaultPurchase();
                var orders = purchaseService?.GetPurchases();
                if (orders == null) return false;

                for (int i = 0; i < orders.Count; i++)
                {
                    // Entries that are not of type PendingOrder are skipped, so already-confirmed
                    // orders never match.
                    if (!(orders[i] is PendingOrder pending)) continue;
                    var info = pending.Info;
                    if (info == null || info.TransactionID != targetTxnId) continue;
                    purchaseService.ConfirmPurchase(pending);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Debug.LogError("[IapManager] 依交易 ID Confirm 失敗: " + e);
                return false;
            }
        }

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            _controller = controller;
            _extensions = extensions;
        }

        /// <summary>
        /// 依交易 ID 自目前 purchases 反查該筆交易的 Apple JWS（jwsRepresentation）。
        /// 回傳 null 表示找不到 / 原生收據不可用。
        /// </summary>
        private static string TryGetAppleJws(string targetTxnId)
        {
            // Unlike the confirm lookup, this scan accepts any order type and returns the JWS of
            // the first transaction that matches.
            if (string.IsNullOrEmpty(targetTxnId)) return null;
            try
            {
                var purchaseService = UnityIAPServices.DefaultPurchase();
                var orders = purchaseService?.GetPurchases();
                if (orders == null) return null;

                for (int i = 0; i < orders.Count; i++)
                {
                    var info = orders[i]?.Info;
                    if (info == null || info.TransactionID != targetTxnId) continue;
                    // Non-Apple info, or an order without a JWS, gives null, which ProcessPurchase
                    // reports as "EmptyJws".
                    return info.Apple?.jwsRepresentation;
                }
                return null;
            }
            catch (Exception e)
            {
                Debug.LogError("[IapManager] 反查 JWS 失敗: " + e);
                return null;
            }
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
            // Both Unity IAP failure callbacks share one handler; this overload passes no message.
            HandleInitializeFailed(error, null);
        }

        /// <summary>
        /// 帶 message 的初始化失敗版本。
        /// </summary>
        public void OnInitializeFailed(InitializationFailureReason error, string message)
        {
            HandleInitializeFailed(error, message);
        }

        private void HandleInitializeFailed(InitializationFailureReason error, string message)
        {
            // 退回「未初始化」狀態，讓下次回前景(OnAppResume)／下單(BuyProduct)時可重試
            // UnityPurchasing.Initialize，而不是就此卡在失敗狀況。
            _iapInitialized = false;
            if (string.IsNullOrEmpty(message))
            {
                Debug.LogError("[IapManager] init failed: " + error.ToString());
            }
            else
            {
                Debug.LogError($"[IapManager] init failed: {error} / {message}");
            }
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
        {
            // A null product is reported under an empty product ID, and the match check below then
            // cannot clear the context.
            var productId = product != null ? product.definition.id : "";
            Debug.LogError($"[IapManager] purchase failed: {productId}, reason={reason}");
            // The key is captured before the event is raised, so that if a handler starts another
            // Buy during Trigger, the check below sees a changed key and leaves the newer context
            // alone.
            var failedRequestKey = _buyRequestKey;
            // The result always carries whatever context is currently stored, and the failure
            // reason's enum name is used as the error text.
            IapPurchaseResultEvent.Trigger(false, _store, productId, null,
                _buyStoreId, _buyOrderId, _buyRequestKey, reason.ToString());
            // 只 drain 當前這筆失敗 Buy 的 context；
            // 僅在商品 id 相符且 RequestKey 未變時清 context，不能誤清後續 pending 購買。
            if (string.Equals(productId, _buyProductId, StringComparison.Ordinal) &&
                string.Equals(failedRequestKey, _buyRequestKey, StringComparison.Ordinal))
            {
                _buyProductId = null;
                _buyOrderId = null;
                _buyRequestKey = null;
                _buyStoreId = 0;
            }
        }

        /// <summary>
        /// 交易成功：parse 收據 → 拋 <see cref="IapPurchaseResultEvent"/> →
        /// 不直接 Confirm，等上游驗證後回請求再 Confirm。
        /// </summary>
        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
        {
            // Matching against the pending buy is by product ID only; the transaction ID is used
            // for the replay record.
            string productId = args.purchasedProduct.definition.id;
            // 解出交易 ID（Google=訂單號 / Apple=TransactionID），供重送比對。
            string transactionId = TryResolveTransactionId(args.purchasedProduct.receipt);
            // 商品 ID 對上本次購買請求時，帶出本次購買 context 並消化之。
            // 否則若為最後一筆購買在時間窗內重送，沿用原購買 context（已送出核銷則略過）。
            bool match = string.Equals(productId, _buyProductId, StringComparison.Ordinal);
            // 抓本次購買 context 到區域變數。
            string reqKey = match ? _buyRequestKey : null;
            // Without a match, all three values start empty and stay that way unless the replay
            // branch below fills them.
            int reqStoreId = match ? _buyStoreId : 0;
            string reqOrderId = match ? _buyOrderId : null;
            if (match)
            {
                _buyProductId = null;
                _buyOrderId = null;
                _buyRequestKey = null;
                _buyStoreId = 0;
                // A last-buy record is kept only when a transaction ID could be resolved, because
                // replays are recognised by that ID.
                if (!string.IsNullOrEmpty(transactionId))
                {
                    _lastBuyTxnId = transactionId;
                    _lastBuyRequestKey = reqKey;
                    _lastBuyStoreId = reqStoreId;
                    _lastBuyOrderId = reqOrderId;
                    // Example: a record made at 100.0 seconds, redelivered at 104.0, gives 4 ≤ 5
                    // and reuses the context; redelivered at 106.0, it gives 6 > 5 and the result
                    // goes out with no request key.
                    _lastBuyAt = Time.realtimeSinceStartup;
                    _lastBuySucceeded = false;
                }
            }
            else if (!string.IsNullOrEmpty(transactionId) &&
                     string.Equals(transactionId, _lastBuyTxnId, StringComparison.Ordinal) &&
                     Time.realtimeSinceStartup - _lastBuyAt <= ReplayContextWindowSeconds)
            {
                // The same transaction was already sent upstream as granted, so it is completed
                // without emitting a second result.
                if (_lastBuySucceeded)
                {
                    Debug.LogWarning("[IapManager] 同一交易緊接重送且已送出核銷，略過 txn=" + transactionId
                        + " productId=" + productId);
                    return PurchaseProcessingResult.Complete;
                }
                reqKey = _lastBuyRequestKey;
                reqStoreId = _lastBuyStoreId;
                reqOrderId = _lastBuyOrderId;
                Debug.LogWarning("[IapManager] 同一交易重送，沿用原購買 context txn=" + transactionId
                    + " productId=" + productId + " requestKey=" + reqKey);
            }
            // Marks whether a success event was emitted, so that only a granted result sets
            // _lastBuySucceeded below.
            bool emittedGranted = false;
            try
            {
                string receipt = args.purchasedProduct.receipt;
                if (_store == IapStore.Apple)
                {
                    var dataApple = JsonConvert.DeserializeObject<ProcessPurchaseAppleData>(receipt);
                    // The Apple path sends the JWS, not the raw receipt, as the proof for backend
                    // verification.
                    if (dataApple.Payload == FakeReceiptData)
                    {
                        IapPurchaseResultEvent.Trigger(false, _store, productId, null, reqStoreId, reqOrderId, reqKey, "FakeReceipt");
                        return PurchaseProcessingResult.Complete;
                    }
                    // 原生 AppleInfo 沒帶 JWS 就不送後端驗證。
                    string jws = TryGetAppleJws(dataApple.TransactionID);
                    // If the JWS cannot be found, the purchase is reported as failed with
                    // "EmptyJws" rather than granted.
                    if (string.IsNullOrEmpty(jws))
                    {
                        Debug.LogError($"[IapManager] 取不到 Apple JWS，不送後端 productId={productId} transactionId={dataApple.TransactionID} appReceiptEmpty={string.IsNullOrEmpty(dataApple.Payload)}");
                        IapPurchaseResultEvent.Trigger(false, _store, productId, null, reqStoreId, reqOrderId, reqKey, "EmptyJws");
                        return PurchaseProcessingResult.Complete;
                    }
                    // The transaction ID passed here is what upstream later returns in its Confirm
                    // request.
                    IapPurchaseResultEvent.Trigger(true, _store, productId, jws, reqStoreId, reqOrderId, reqKey, "", transactionId: dataApple.TransactionID);
                    emittedGranted = true;
                }
                else
                {
                    var dataGoogle = JsonConvert.DeserializeObject<ProcessPurchaseGoogleData>(receipt);
                    if (dataGoogle.Payload == FakeReceiptData)
                    {
                        IapPurchaseResultEvent.Trigger(false, _store, productId, null, reqStoreId, reqOrderId, reqKey, "FakeReceipt");
                        return PurchaseProcessingResult.Complete;
                    }
                    var payloadData = JsonConvert.DeserializeObject<PayloadData>(dataGoogle.Payload);
                    var payload = JsonConvert.DeserializeObject<PayloadGoogle>(payloadData.json);
                    // A purchaseState of 0 is the only value treated as granted; any other state
                    // is reported as "GooglePending" and no token mapping is saved.
                    if (payload.purchaseState == 0)
                    {
                        // 記下 orderId→token 配對，確認時依訂單號換回 token 找原生交易。
                        if (!string.IsNullOrEmpty(payload.orderId) && !string.IsNullOrEmpty(payload.purchaseToken))
                        {
                            // The mapping is stored before the event is raised, so a handler that
                            // sends Confirm synchronously can already resolve the token.
                            _googleTokenByOrderId[payload.orderId] = payload.purchaseToken;
                        }
                        // The purchase token is the proof sent for verification, and the order
                        // number is the transaction ID that comes back in Confirm.
                        IapPurchaseResultEvent.Trigger(true, _store, productId, payload.purchaseToken, reqStoreId, reqOrderId, reqKey, "", transactionId: payload.orderId);
                        emittedGranted = true;
                    }
                    else
                    {
                        IapPurchaseResultEvent.Trigger(false, _store, productId, null, reqStoreId, reqOrderId, reqKey, "GooglePending");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while parsing a receipt, including a null field reached along the
                // way, becomes a single "ParseReceiptError" failure carrying the same context.
                Debug.LogError("[IapManager] parse receipt error: " + e);
                IapPurchaseResultEvent.Trigger(false, _store, productId, null, reqStoreId, reqOrderId, reqKey, "ParseReceiptError");
            }
            // _lastBuySucceeded is set only when the granted transaction is the one currently
            // recorded, so a granted result for an unrelated purchase leaves the record unchanged.
            if (emittedGranted && !string.IsNullOrEmpty(transactionId) &&
                string.Equals(transactionId, _lastBuyTxnId, StringComparison.Ordinal))
            {
                _lastBuySucceeded = true;
            }
            // Every path returns Complete; the later confirm goes through the purchase service or
            // ConfirmPendingPurchase in ConfirmPurchase.
            return PurchaseProcessingResult.Complete;
        }

        // Android：保留 ProcessPurchase 解出來的 orderId→purchaseToken 配對，
        // ConfirmPurchase 依上游給的訂單號換回 token，再用 token 找原生 PendingOrder。
        private readonly Dictionary<string, string> _googleTokenByOrderId = new Dictionary<string, string>();
    }
}
