/*
 * Drives the panel for buying the advanced or luxury battle pass and runs the purchase handshake
 * between the server and the platform store. A buy button picks a product by pass rank and item
 * name and asks the server for an order. The matching StorePurchaseSelectInfo then sends the
 * platform product code to the IAP layer. A successful IapPurchaseResultEvent stores the
 * transaction as a pending confirmation and reports it to the server; StorePurchaseFinish confirms
 * it, reloads pass info and closes the panel. _isBuying, _awaitingOrder and the pending fields
 * filter out stray responses, and a room reconnect hands any unconfirmed transaction to
 * IapOrphanRecovery.
 */
using AppleAuth;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    public class CanvasAdvancedRewardsManage : BaseUIController,
        IEventListener<BackEvent>,
        IEventListener<BattlePassEvent>,
        IEventListener<StoreEvent>,
        IEventListener<IapPurchaseResultEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<BaseService.BaseServiceEvent>
    {
        private const string NodeAdvancedRewardsManage       = "AdvancedRewardsManage";
        private const string NodeBackgroundCloseFullScreenScaler = "BackgroundCloseFullScreenScaler";
        private const string ProviderGoogle         = "google";
        private const string ProviderApple          = "apple";
        /// <summary>
        /// Item-name markers passed to PassTicketInfoListComment.IsPassItem to pick the basic, full
        /// and differential pass products from the store list.
        /// </summary>
        private const string PassItemBasic         = "通行證基礎";
        private const string PassItemAll           = "通行證全部";
        private const string PassItemDifferential  = "通行證差價";
        /// <summary>
        /// Sent as the purchase key with each server request. It is compared with the s field of
        /// store responses to recognise replies meant for this panel.
        /// </summary>
        private const string PurchaseKeyPassTicket   = "PassTicket";

        /// <summary>
        /// Tags IAP requests so that only IapPurchaseResultEvent messages carrying this key are
        /// handled. It also clears the IapManager context on unregister and on reconnect.
        /// </summary>
        private const string RequestKey           = "PassTicketBuy";
        private AdvancedRewardsManage _advancedRewardsManage;
        private ProductsInfo _buyProduct;
        private BattlePassInfo _battlePassInfo;

        /// <summary>
        /// Filled on a successful IAP result and emptied by confirmation, by purchase failure or by
        /// reconnect. A non-empty product id means a paid transaction still awaits the server's
        /// finish.
        /// </summary>
        private string _pendingConfirmProductId;
        private string _pendingConfirmTransactionId;
        private IapStore _pendingConfirmStore;
        private string _pendingConfirmToken;
        /// <summary>
        /// Counts recoveries started on reconnect. Each PendingCheckoutResult uses up one and
        /// triggers a pass-info reload; once the count is zero, further results are ignored.
        /// </summary>
        private int _recoveryRefreshCount;
        /// <summary>
        /// True from the StorePurchaseSelect request until its reply, failure or a reconnect.
        /// </summary>
        private bool _awaitingOrder;
        
        private BackgroundCloseActor _backgroundCloseActor;
        
        /// <summary>
        /// The rank value that marks a player who has not bought any pass. It decides which product
        /// each buy button targets.
        /// </summary>
        private const     string RankFree          = "PassTicketRankFree";
        private const     string PassticketInfoReload = "Reload";
        
        /// <summary>
        /// 打開頁面
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.SpecialReward);
            _backgroundCloseActor.OpenBackgroundClose();
        }

        /// <summary>
        /// 關閉
        /// </summary>
        public override void HideCanvas()
        {
            // Hides the inner rewards component without awaiting it, then hides this canvas.
            _advancedRewardsManage.HideCanvas().Forget();
            base.HideCanvas();
        }

        /// <summary>
        /// 初始畫面
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _advancedRewardsManage = Utilities.Select(RootTransformCache, transform, NodeAdvancedRewardsManage).GetComponent<AdvancedRewardsManage>();
            _advancedRewardsManage.Initialization();
            // Picks the store provider once at initialisation; ResolveProductCode and every
            // StorePurchaseSelect call use it.
            OpenStore();

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, NodeBackgroundCloseFullScreenScaler).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // Closing through the background goes through OnClose, which also resets the lobby
            // position.
            _backgroundCloseActor.CloseCallback = OnClose;
        }
        
        /// <summary>
        /// 初始按鈕事件
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            _advancedRewardsManage.BuyAdvancedPass += OnBuyAdvancedPass;
            _advancedRewardsManage.BuyLuxuryPass   += OnBuyLuxuryPass;
        }
        
        /// <summary>
        /// 註冊事件
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<BattlePassEvent>(this);
            EventMGR.Subscribe<StoreEvent>(this);
            EventMGR.Subscribe<IapPurchaseResultEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        /// <summary>
        /// 解除註冊
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<BattlePassEvent>(this);
            EventMGR.UnSubscribe<StoreEvent>(this);
            EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            Singleton<IapManager>.Inst.ClearBuyContext(RequestKey);
        }        

        /// <summary>
        /// 初始資料
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden. The panel only appears when a StorePurchaseList reply for this
            // panel's location arrives.
            HideCanvas();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.GoToHome)
            {
                HideCanvas();
            }
        }
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseGamePassReward)
            {
                _backgroundCloseActor.StopFlash();
                OnClose();
            }
        }

        public void OnEventTrigger(BattlePassEvent events)
        {
            // A null payload is ignored, so the last known pass info stays in use.
            if (events.Type == BattlePassType.SetBattlePassInfo && events.BattlePassInfo != null)
            {
                _battlePassInfo = events.BattlePassInfo;
            }
        }

        /// <summary>
        /// Needs _battlePassInfo from an earlier SetBattlePassInfo. Only a free-rank player gets a
        /// purchase here, using the first basic product in the list; any other rank does nothing.
        /// </summary>
        private void OnBuyAdvancedPass()
        {
            if (_isBuying) return;
            _buyProduct = null;
            if (_battlePassInfo.Rank == RankFree)
            {
                foreach (ProductsInfo item in _products)
                {
                    if (IsPassProduct(item, PassItemBasic))
                    {
                        // Passes this method as the retry callback. If Intercept returns true, no
                        // purchase state is set and no order is requested.
                        if (GuestBindReminder.Intercept(item.StoreID, OnBuyAdvancedPass)) return;
                        _buyProduct = item;
                        _isBuying = true;
                        _awaitingOrder = true;
                        Singleton<ClientSend>.Inst.StorePurchaseSelect(item.StoreID, 1, _providerType, PurchaseKeyPassTicket);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A free-rank player buys the full pass; any other rank buys the differential product. The
        /// first matching product in _products wins.
        /// </summary>
        private void OnBuyLuxuryPass()
        {
            if (_isBuying) return;
            _buyProduct = null;
            foreach (ProductsInfo item in _products)
            {
                if (_battlePassInfo.Rank == RankFree)
                {
                    if (IsPassProduct(item, PassItemAll))
                    {
                        if (GuestBindReminder.Intercept(item.StoreID, OnBuyLuxuryPass)) return;
                        _buyProduct = item;
                        _isBuying = true;
                        _awaitingOrder = true;
                        Singleton<ClientSend>.Inst.StorePurchaseSelect(item.StoreID, 1, _providerType, PurchaseKeyPassTicket);
                        return;
                    }
                }
                else
                {
                    if (IsPassProduct(item, PassItemDifferential))
                    {
                        if (GuestBindReminder.Intercept(item.StoreID, OnBuyLuxuryPass)) return;
                        _buyProduct = item;
                        _isBuying = true;
                        _awaitingOrder = true;
                        Singleton<ClientSend>.Inst.StorePurchaseSelect(item.StoreID, 1, _providerType, PurchaseKeyPassTicket);
                        return;
                    }
                }
            }
        }

        private static bool IsPassProduct(ProductsInfo item, string normalItemName)
        {
            return PassTicketInfoListComment.IsPassItem(item.ItemName, normalItemName);
        }

        public void OnEventTrigger(StoreEvent events)
        {
            switch (events.Type)
            {
                case StoreType.StorePurchaseList:
                    // The list is replaced on every reply and stays empty when the reply has no
                    // products, so stale products are never offered.
                    _products = new System.Collections.Generic.List<ProductsInfo>();
                    if (events.StorePurchaseListInfo.PurchaseLocation == "通行證介面")
                    {
                        // The buying lock is only released if no order request and no unconfirmed
                        // transaction are outstanding.
                        if (!HasPurchaseInFlight()) _isBuying = false;
                        if (events.StorePurchaseListInfo.Products.Count > 0)
                        {
                            _products = events.StorePurchaseListInfo.Products;
                        }

                        ShowCanvas();
                        _advancedRewardsManage.ShowCanvas(_battlePassInfo, _products);
                    }
                    break;
                case StoreType.StorePurchaseSelectInfo:
                    // Both the pass-ticket key and _awaitingOrder must match, so duplicate or
                    // unrelated order replies are dropped.
                    if (events.StorePurchaseSelectInfo.s == PurchaseKeyPassTicket && _awaitingOrder)
                    {
                        _awaitingOrder = false;
                        _orderId = events.StorePurchaseSelectInfo.OrderID;
                        if (_buyProduct != null)
                        {
                            string productId = ResolveProductCode(_buyProduct);
                            // An empty code, for example an iOS build on an environment other than
                            // Prd, Dev or Qa, releases the lock without starting a store purchase.
                            if (!string.IsNullOrEmpty(productId))
                            {
                                IapPurchaseRequestEvent.Buy(
                                    productId,
                                    _buyProduct.StoreID,
                                    _orderId,
                                    RequestKey);
                            }
                            else
                            {
                                _isBuying = false;
                            }
                        }
                        else
                        {
                            _isBuying = false;
                        }
                    }
                    break;
                case StoreType.StorePurchaseSelectFail:
                    // Only failures that IsOwnFailResponse accepts release the lock, so failures
                    // from other purchase flows leave this one running.
                    if (IsOwnFailResponse(events.StorePurchaseSelectInfo?.s))
                    {
                        _isBuying = false;
                        _awaitingOrder = false;
                    }
                    break;
                case StoreType.StorePurchaseFinish:
                {
                    if (events.StorePurchaseInfo.s == PurchaseKeyPassTicket)
                    {
                        // Confirms with the store before reloading and closing, so the pending
                        // transaction is finalised even if the panel is torn down.
                        ConfirmPendingPurchase();
                        Singleton<ClientSend>.Inst.PassticketInfo(PassticketInfoReload);
                        _backgroundCloseActor.StopFlash();
                        OnClose();
                        _isBuying = false;
                    }
                    break;
                }
                case StoreType.StorePurchaseFail:
                    if (IsOwnFailResponse(events.StorePurchaseInfo?.s))
                    {
                        _isBuying = false;
                        ClearPendingPurchase();
                    }
                    break;
                case StoreType.PendingCheckoutResult:
                    // Reloads pass info only for recoveries this panel started on reconnect.
                    if (_recoveryRefreshCount > 0)
                    {
                        _recoveryRefreshCount--;
                        Singleton<ClientSend>.Inst.PassticketInfo(PassticketInfoReload);
                    }
                    break;
            }
        }

        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            if (e.RequestKey != RequestKey) return;
            // A failed result only releases the lock; no order was reported to the server, so
            // nothing is pending.
            if (!e.Success) _isBuying = false;
            if (e.Success)
            {
                // A successful result with no selected product is ignored and no report is sent.
                if (_buyProduct != null)
                {
                    _pendingConfirmProductId     = e.ProductId;
                    _pendingConfirmTransactionId = e.TransactionId;
                    _pendingConfirmStore         = e.Store;
                    _pendingConfirmToken         = e.Token;
                    Singleton<ClientSend>.Inst.StorePurchase(
                        _buyProduct.StoreID,
                        1,
                        _orderId,
                        e.Token,
                        PurchaseKeyPassTicket,
                        e.TransactionId);
                }
            }
        }

        /// <summary>
        /// Does nothing when no transaction is pending, so a repeated finish event does not confirm
        /// twice.
        /// </summary>
        private void ConfirmPendingPurchase()
        {
            if (string.IsNullOrEmpty(_pendingConfirmProductId)) return;
            IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId, _pendingConfirmTransactionId);
            ClearPendingPurchase();
        }

        private bool HasPurchaseInFlight()
        {
            return _awaitingOrder || !string.IsNullOrEmpty(_pendingConfirmProductId);
        }

        private void ClearPendingPurchase()
        {
            _pendingConfirmProductId     = null;
            _pendingConfirmTransactionId = null;
            _pendingConfirmToken         = null;
        }

        /// <summary>
        /// Copies the pending details first, because ClearPendingPurchase nulls them. All in-flight
        /// state is then dropped, and only a paid but unconfirmed transaction is passed to
        /// recovery.
        /// </summary>
        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;
            bool hasPendingConfirm = !string.IsNullOrEmpty(_pendingConfirmProductId);
            if (!_awaitingOrder && !hasPendingConfirm) return;

            IapStore reconnectPendingStore = _pendingConfirmStore;
            string   reconnectPendingProductId     = _pendingConfirmProductId;
            string   reconnectPendingToken         = _pendingConfirmToken;
            string   reconnectPendingTransactionId = _pendingConfirmTransactionId;

            ClearPendingPurchase();
            _awaitingOrder = false;
            Singleton<IapManager>.Inst.ClearBuyContext(RequestKey);
            _isBuying = false;

            if (hasPendingConfirm)
            {
                UnityEngine.Debug.LogWarning($"[CanvasAdvancedRewardsManage] 重連放棄在途核銷，改交補單 txn={reconnectPendingTransactionId} productId={reconnectPendingProductId}");
                // Raises the counter so the next PendingCheckoutResult triggers one more pass-info
                // reload.
                _recoveryRefreshCount++;
                Singleton<IapOrphanRecovery>.Inst.Recover(
                    reconnectPendingStore,
                    reconnectPendingProductId,
                    reconnectPendingToken,
                    reconnectPendingTransactionId);
                Singleton<ClientSend>.Inst.PassticketInfo(PassticketInfoReload);
            }
        }

        /// <summary>
        /// Accepts failures only while a purchase is in progress. A null or empty source counts as
        /// this panel's, as does the pass-ticket key; any other key is rejected.
        /// </summary>
        private bool IsOwnFailResponse(string source)
        {
            if (!_isBuying) return false;
            return string.IsNullOrEmpty(source) || source == PurchaseKeyPassTicket;
        }

        /// <summary>
        /// Google uses the Android product code. Apple picks the iOS code for the current server
        /// environment and returns an empty string for any other environment.
        /// </summary>
        private string ResolveProductCode(ProductsInfo product)
        {
            if (_providerType == ProviderGoogle)
                return product.AndroidProductCode;
            switch (Singleton<StaticData>.Inst.Environment)
            {
                case Utility.Environment.PrdServer: return product.IosProductPrd;
                case Utility.Environment.DevServer: return product.IosProductDev;
                case Utility.Environment.QaServer:  return product.IosProductQa;
                default: return string.Empty;
            }
        }

        private void OpenStore()
        {
            // Chooses Apple on platforms where the AppleAuth manager reports support, and Google
            // everywhere else.
            _providerType = AppleAuthManager.IsCurrentPlatformSupported ? ProviderApple : ProviderGoogle;
        }

        /// <summary>
        /// Sets the lobby position back to the special page before hiding, undoing what ShowCanvas
        /// set.
        /// </summary>
        private void OnClose()
        {
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Special);
            HideCanvas();
        }
        
        private System.Collections.Generic.List<ProductsInfo> _products = new System.Collections.Generic.List<ProductsInfo>();
        private string _orderId = string.Empty;
        private string _providerType = string.Empty;
        /// <summary>
        /// Blocks a second buy press until the current flow finishes, fails or is reset.
        /// </summary>
        private bool _isBuying;
    }
}
