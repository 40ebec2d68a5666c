/*
 * Drives the first-reserve purchase panel through a chain of events. An OpenFirstReserve event
 * requests the store list. The matching list reply records the store id, picks a product code for
 * the platform and environment, fills the price or already-bought text, and shows the panel. The
 * buy button requests an order, and the order reply starts a store purchase. A successful purchase
 * result is sent to the server with its token, and the server's finish reply confirms the store
 * transaction and hides the panel. Pending product and transaction ids tie the purchase result to
 * that finish or fail reply.
 */
using AppleAuth;
using AppleAuth.Native;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// Each event type listed here is subscribed in RegisterEvent and unsubscribed in
    /// UnregisterEvent. A new listener interface needs an entry in both to receive events.
    /// </summary>
    public class CanvasFirstReserve : BaseUIController,IEventListener<FirstReserveEvent>, IEventListener<BackEvent>, IEventListener<Lobby.StoreEvent>, IEventListener<IapPurchaseResultEvent>, IEventListener<LobbyEvent>
    {
        private const string UiNameTxtAmount = "txt_amount";
        private const string UiNameBtnBuy = "btn_buy";
        private const string UiNameBackgroundCloseFullScreenScaler = "BackgroundCloseFullScreenScaler";
        /// <summary>
        /// PurchaseSelectKey tags the order request and filters its reply. PurchaseKey tags the
        /// server purchase request so that finish and fail replies can be matched to this panel.
        /// </summary>
        private const string PurchaseSelectKey = "FirstReserve";
        private const string PurchaseKey = "FirstReservePurchase";
        private const string LocKeyAlreadyPurchased = "83"; // 已購買
        /// <summary>
        /// Gives the character scale-out in ResetAsync time to play before the canvas is hidden.
        /// </summary>
        private const int ResetCloseDelayMs = 200;
        private const int FirstReservePurchaseCount = 1;
        
        public Character character;
        /// <summary>
        /// Set by OpenStore during InitializeUI. Until then it is empty, and an empty value takes
        /// the iOS branch when the list reply picks a product code.
        /// </summary>
        public string ProviderType { get; private set; } = "";
        
        private Text txt_amount;
        
        private int _storeId;
        /// <summary>
        /// Filled from the order reply, then passed both to the store purchase and to the server
        /// purchase request.
        /// </summary>
        private string _orderId = "";
        /// <summary>
        /// Left empty, or left at an earlier value, when the list reply carries no product code.
        /// While it is empty, the order reply starts no store purchase.
        /// </summary>
        private string _currentProductCode = "";
        /// <summary>
        /// Stamped on each store purchase request. Result events with any other key are ignored, so
        /// purchases started elsewhere do not reach this panel.
        /// </summary>
        private const string RequestKeyFirstReserve = "FirstReserveBuy";
        /// <summary>
        /// Set on a successful store result and held until the server's finish or fail reply. A
        /// non-empty product id means a confirmation is still owed.
        /// </summary>
        private string _pendingConfirmProductId;
        private string _pendingConfirmTransactionId;
        private BackgroundCloseActor _backgroundCloseActor;

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseFirstReserve)
            {
                OnClose();   
            }  
        }
        
        public void OnEventTrigger(FirstReserveEvent events)
        {
            // Only asks the server for the list. The panel opens later, when the matching
            // StorePurchaseList reply arrives.
            if(events.Type == FirstReserveEventType.OpenFirstReserve)
            {
                Singleton<ClientSend>.Inst.StorePurchaselist("大廳介面");
            }
        }
        
        public void OnEventTrigger(Lobby.StoreEvent events)
        {
            switch (events.Type)
            {
                case Lobby.StoreType.StorePurchaseList:
                    // List replies for other locations share this event. The panel reacts only
                    // when the location equals the string sent by the OpenFirstReserve handler and
                    // the first product has the item type also checked against the store table on
                    // finish. Only Products[0] is read.
                    if(events.StorePurchaseListInfo.PurchaseLocation != "大廳介面" || events.StorePurchaseListInfo.Products[0].ItemType != "首充")
                    {
                        return;
                    }
                    _storeId = events.StorePurchaseListInfo.Products[0].StoreID;
                    // UniStore 使用商店配置的 product_code，不從 local 表查
                    if (events.StorePurchaseListInfo.Products[0].AndroidProductCode != "" ||
                        events.StorePurchaseListInfo.Products[0].IosProductDev != "")
                    {
                        // Google takes the Android code. Any other provider takes the iOS code for
                        // the current environment, and an environment other than Prd, Dev or QA
                        // yields an empty code.
                        if (ProviderType == "google")
                        {
                            _currentProductCode = events.StorePurchaseListInfo.Products[0].AndroidProductCode;
                        }
                        else
                        {
                            var iosProductCode = "";
                            switch (Singleton<StaticData>.Inst.Environment)
                            {
                                case Environment.Prd:
                                {
                                    iosProductCode = events.StorePurchaseListInfo.Products[0].IosProductPrd;
                                }
                                    break;
                                case Environment.Dev:
                                {
                                    iosProductCode = events.StorePurchaseListInfo.Products[0].IosProductDev;
                                }
                                    break;
                                case Environment.QA:
                                {
                                    iosProductCode = events.StorePurchaseListInfo.Products[0].IosProductQa;
                                }
                                    break;          
                            }
                            _currentProductCode = iosProductCode;
                        }
                    }
                    
                    // When the first recharge is already done, the buy button is disabled and the
                    // price is replaced by a localized message. Otherwise the converted price is
                    // shown with an NT prefix.
                    if (Singleton<CacheData>.Inst.StoreNewbie.FirstRecharged)
                    {
                        Utilities.Select(RootTransformCache, transform, UiNameBtnBuy).GetComponent<Button>().interactable = false;
                        txt_amount.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyAlreadyPurchased);
                    }
                    else
                    {
                        txt_amount.text = "NT " + Singleton<CurrencyConverter>.Inst.FormatConversion(events.StorePurchaseListInfo.Products[0].ItemPrice);
                    }
                    
                    ShowCanvas();
                    break;
                case Lobby.StoreType.StorePurchaseSelectInfo:
                    // Order replies for other requests carry a different key and are skipped. The
                    // order id is stored first because the result handler later sends it back to
                    // the server.
                    if(events.StorePurchaseSelectInfo.s != PurchaseSelectKey)
                    {
                        return;
                    }
                    _orderId = events.StorePurchaseSelectInfo.OrderID;
                    // Without a product code no store purchase starts, and the order goes no
                    // further here.
                    if (!string.IsNullOrEmpty(_currentProductCode))
                    {
                        IapPurchaseRequestEvent.Buy(_currentProductCode, _storeId, _orderId, RequestKeyFirstReserve);
                    }
                    break;
                case Lobby.StoreType.StorePurchaseFinish:
                    // The store transaction is confirmed only after the server reports the
                    // purchase finished, and only once, because the pending ids are cleared right
                    // after the confirm call.
                    if (events.StorePurchaseInfo?.s == PurchaseKey
                        && !string.IsNullOrEmpty(_pendingConfirmProductId))
                    {
                        IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId, _pendingConfirmTransactionId);
                        _pendingConfirmProductId = null;
                        _pendingConfirmTransactionId = null;
                    }
                    // The hide step runs for any finish reply whose store id maps to a row with
                    // that item type, whether or not a confirm happened above. A missing row or
                    // another item type leaves the panel as it is.
                    var storeID = events.StorePurchaseInfo.StoreID;
                    var storeClass = Singleton<StoreTable>.Inst.FindDataByID(storeID);

                    if (storeClass == null || storeClass.ITEM_TYPE != "首充")
                    {
                        return;
                    }
                    LobbyEvent.Trigger(LobbyEventType.HideFirstReserve);
                    HideCanvas();
                    break;
                case Lobby.StoreType.StorePurchaseFail:
                    // Clearing the pending ids drops the owed confirmation, so a later finish
                    // reply will not confirm this transaction.
                    if (IsOwnPurchaseFail(events.StorePurchaseInfo?.s))
                    {
                        _pendingConfirmProductId = null;
                        _pendingConfirmTransactionId = null;
                    }
                    break;
            }
        }

        /// <summary>
        /// Decides whether a fail reply belongs to this panel. A source equal to PurchaseKey
        /// counts, and any other non-empty source does not. An empty or null source counts only
        /// while a confirmation is pending; for example, a null source with a pending product id
        /// gives true, while the source "x" gives false.
        /// </summary>
        private bool IsOwnPurchaseFail(string source)
        {
            if (source == PurchaseKey)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(source))
            {
                return false;
            }

            return !string.IsNullOrEmpty(_pendingConfirmProductId);
        }

        /// <summary>
        /// Besides showing the canvas, opens the background close actor, records FirstReserve as
        /// the current position, and runs the scale-in on each character scale module.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.FirstReserve);
            foreach (var characterScale in character.FindModules<CharacterScale>())
            {
                characterScale.DoScale();
            }
        }

        /// <summary>
        /// Resets the current position to Lobby, so every hide path restores it, including the
        /// finish reply and CloseHallInterface.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
        }
        
        /// <summary>
        /// Runs the scale-out on each character scale module, waits ResetCloseDelayMs, then hides.
        /// OnClose starts it without awaiting it.
        /// </summary>
        private async UniTaskVoid ResetAsync()
        {
            foreach (var characterScale in character.FindModules<CharacterScale>())
            {
                characterScale.DoScaleOut();
            }
            await UniTask.Delay(ResetCloseDelayMs);
            HideCanvas();
        }

        /// <summary>
        /// Caches the amount text and the background close actor. The actor's close callback is
        /// wired to OnClose, so a background close runs the same delayed close as the back event.
        /// OpenStore here sets the ProviderType that the list reply needs.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            character.Initialization();
            txt_amount = Utilities.Select(RootTransformCache, transform, UiNameTxtAmount).GetComponent<Text>();
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, UiNameBackgroundCloseFullScreenScaler).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
            OpenStore();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The buy button gets a click-with-sound component whose callback is OnBuy.
            Utilities.Select(RootTransformCache, transform, UiNameBtnBuy).AddComponent<ClickEventWithSound>().OnClickCall = OnBuy;
        }
        
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<FirstReserveEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<Lobby.StoreEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<IapPurchaseResultEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<FirstReserveEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<Lobby.StoreEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden and appears only after a matching list reply.
            HideCanvas();
        }
        
        private void OpenStore()
        {
            // AppleAuthManager's platform support decides between "apple" and "google". The value
            // selects the product code and is sent with the order request.
            ProviderType = AppleAuthManager.IsCurrentPlatformSupported ? "apple" : "google";
        }

        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            if (e.RequestKey != RequestKeyFirstReserve) return;
            
            // On success the ids are kept for the confirm step. The token, order id and
            // transaction id go to the server tagged with PurchaseKey, and its finish or fail
            // reply resolves them. A failed result changes nothing here.
            if (e.Success)
            {
                _pendingConfirmProductId = e.ProductId;
                _pendingConfirmTransactionId = e.TransactionId;
                Singleton<ClientSend>.Inst.StorePurchase(_storeId, FirstReservePurchaseCount, _orderId, e.Token, PurchaseKey, e.TransactionId );
            }
        }
        
        private void OnClose()
        {
            ResetAsync().Forget();
        }
        
        private void OnBuy()
        {
            // When the guest bind reminder intercepts, the order request is not sent, and OnBuy is
            // handed over as its callback.
            if (GuestBindReminder.Intercept(_storeId, OnBuy))
            {
                return;
            }

            Singleton<ClientSend>.Inst.StorePurchaseSelect(_storeId,FirstReservePurchaseCount,ProviderType,PurchaseSelectKey);
        }
        
        public void OnEventTrigger(LobbyEvent events)
        {
            // Closing the hall hides the panel at once, without the scale-out delay that OnClose
            // uses.
            if (events.Type == LobbyEventType.CloseHallInterface)
            {
                HideCanvas(); 
            }
        }
    }
}
