/*
 * Runs the in-lobby store screen: it receives store, lobby, back, reconnect, character-list and
 * native purchase-result events from EventMGR and turns them into page changes, server requests
 * through ClientSend and native purchases. A purchase starts in HandleStoreSelectProduct, which
 * sends StoreuserSelect. The reply, HandleStoreUserSelect, takes one of two routes. Items with no
 * store product code go through a confirm box or the skin or plural views, then StoreuserCheckout.
 * Items with a product code start a native purchase whose result,
 * OnEventTrigger(IapPurchaseResultEvent), submits the receipt and waits for
 * SendPurchaseProcessingResult. _connectionGeneration is bumped on every room reconnect and
 * compared with values captured before each wait, so late replies from a dropped connection are
 * discarded or handed to IapOrphanRecovery. InitializeUI must have run before any handler touches
 * the scroll list or tab images.
 */
using System;
using System.Collections.Generic;
using AppleAuth;
using AppleAuth.Enums;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// One IEventListener per event type; RegisterEvent and UnregisterEvent subscribe and
    /// unsubscribe exactly these seven types.
    /// </summary>
    public class CanvasStore : BaseUIController, IEventListener<StoreEvent>, IEventListener<LobbyEvent>,
        IEventListener<WalletEvent>, IEventListener<BackEvent>, IEventListener<BaseService.BaseServiceEvent>, IEventListener<IapPurchaseResultEvent>, IEventListener<LobbyCharacterEvent>
 {
        /// <summary>
        /// Tab indices are used as indices into the tab sprite arrays and as page indices passed to
        /// ShowPage. Page 4 has no constant of its own and shares the Money tab's look and
        /// background.
        /// </summary>
        private const int TabSpecialOffers = 0;
        private const int TabSkin = 1;
        private const int TabResources = 2;
        private const int TabMoney = 3;

        // 選中 tab 往上下「溢出」的延伸量，避免切到下一頁時露邊：
        // 選中只增高、不位移（中心不動）；未選中回到內容區。
        private const float TabSelectedExtendTop = 25f;
        /// <summary>
        /// PlayTabRise negates this value. A selected tab ends with offsetMax.y = 25 and
        /// offsetMin.y = -38, so it is 63 units taller than an unselected tab, whose offsets both
        /// return to 0.
        /// </summary>
        private const float TabSelectedExtendBottom = 38f;

        // tab 內文字的垂直偏移與字級：選中時往上推一點。
        private const float TabLabelOffsetY = 3f;
        /// <summary>
        /// The label's anchored Y goes from 3 to 21 when its tab is selected, i.e. 18 units higher;
        /// PlayTabRise also forces its X to 0.
        /// </summary>
        private const float TabLabelSelectedOffsetY = 21f;
        /// <summary>
        /// Font size and colour switch instantly in SetTabSprite; only the offsets and the label
        /// position are animated.
        /// </summary>
        private const int TabLabelFontSize = 40;
        private const int TabLabelSelectedFontSize = 44;
        private static readonly Color TabLabelColor = new Color32(0x58, 0x61, 0x67, 0xFF);
        private static readonly Color TabLabelSelectedColor = new Color32(0x35, 0x35, 0x35, 0xFF);

        /// <summary>
        /// At most one rise tween per tab RectTransform is tracked here; starting a new one kills
        /// the previous one for the same rect.
        /// </summary>
        private const float TabRiseDuration = 0.15f;
        private readonly System.Collections.Generic.Dictionary<RectTransform, Tween> _tabRiseTweens =
            new System.Collections.Generic.Dictionary<RectTransform, Tween>();

        /// <summary>
        /// Set by OpenStore to "apple" or "google" and mirrored into StoreDatabase. While it is
        /// still empty, HandleStoreSelectProduct picks the iOS code, because only "google" selects
        /// the Android code.
        /// </summary>
        public string ProviderType { get; private set; } = "";

        /// <summary>
        /// Outer list is indexed by page (0–4), inner lists hold that page's items. SetProductlist
        /// replaces it wholesale; ApplyCardRedeem edits its items in place.
        /// </summary>
        private List<List<ProductsInfo>> _currentProducts = new List<List<ProductsInfo>>();

        /// <summary>
        /// Empty or null sends the select reply down the confirm/skin/plural path; a non-empty code
        /// sends it to the native purchase.
        /// </summary>
        private string _currentProductCode = "";

        /// <summary>IAP 購買請求的識別鍵。</summary>
        private const string RequestKey = "DefaultShopBuy";

        /// <summary>已上報成功但等後端確認中的商品編號。</summary>
        private string _pendingConfirmProductId;

        /// <summary>已上報但尚未收到後端結果的交易。</summary>
        private string _inflightTransactionId;

        /// <summary>真錢付款是否仍在等原生結果（斷線修復）。</summary>
        private bool _awaitingIapResult;

        /// <summary>本次付款發起當下的連線世代；原生結果到達時若不同，代表已重連（斷線修復）。</summary>
        private int _iapBuyGeneration;

        /// <summary>正在等後端結果的 IAP 上下文，斷線時交補單器搶救用。</summary>
        private IapStore _inflightStore;
        /// <summary>
        /// Kept together with _inflightStore so AbandonRealMoneyInflight can hand the whole receipt
        /// to IapOrphanRecovery. ClearInflightCheckout nulls the token but leaves _inflightStore as
        /// it is.
        /// </summary>
        private string _inflightToken;

        private StoreTarget _storeTarget;

        /// <summary>
        /// When true and _productsInfo is set, the select reply sends a checkout with the confirm
        /// flag true without opening any view.
        /// </summary>
        private bool _isCheckBuy;

        private bool _isSkin;

        /// <summary>
        /// 0 means a single-unit selection that goes through the confirm box; a positive value
        /// comes from the event and is sent as the quantity.
        /// </summary>
        private int _amount;

        /// <summary>
        /// Set only when the event carries a positive amount or is a skin item; reset to null at
        /// the start of every selection.
        /// </summary>
        private ProductsInfo _productsInfo;

        /// <summary>
        /// Double-tap guard. It is set just before StoreuserSelect is sent and cleared by the
        /// select reply, the select-fail event, a room reconnect, or HideCanvas.
        /// </summary>
        private bool _isSelecting;

        // 在商店房「選取商品 → 使用者選擇」往返期間若斷線重連，代表用戶
        // 已移出商店房；此旗標用來在重連時放棄這趟往返，避免之後才送出
        // 的換頁/結帳指令變成「不在房間」的僵屍請求。
        private int _connectionGeneration;

        /// <summary>
        /// The confirm box currently awaited by ShowConfirmBoxAsync, so CloseConfirmBox can dismiss
        /// it on reconnect. It is null when no box is open.
        /// </summary>
        private MessageBox _confirmBox;

        /// <summary>
        /// HideCanvas resets this scroll view's vertical position. The loop-scroll component on the
        /// same object must be initialized in InitializeUI before any product list is built.
        /// </summary>
        private ScrollRect _scrollView;
        private StoreLoopHorizontalScrollInitialize _storeLoopScrollInit;

        /// <summary>
        /// Indexed by the Tab* constants. A missing or null entry leaves the tab's current sprite
        /// unchanged instead of clearing it.
        /// </summary>
        [SerializeField] private Sprite[] _spriteTabOnByTab;
        [SerializeField] private Sprite[] _spriteTabOffByTab;

        /// <summary>
        /// Each actor gets ApplyNotchOffsetToUserFrame once, during InitializeUI.
        /// </summary>
        [SerializeField] private Utility.TopUISafeAreaActor[] _topSafeAreaActors;

        /// <summary>
        /// A verticalNormalizedPosition of 1 is the top, so every reopen of the store starts
        /// scrolled to the top.
        /// </summary>
        private const float ScrollPositionTop = 1f;

        /// <summary>
        /// Page currently shown (0–4). Pages 3 and 4 both highlight the Money tab.
        /// SnapLayoutToIndex compares against it to drop background loads that finish after a page
        /// change.
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// Page to show when the next product list arrives. The SetProductlist callback copies it
        /// into _currentIndex. Handlers set it to _currentIndex to stay on the same page, OpenStore
        /// targets preset it to 2 or 3, and DoClose and OnDisable reset it to 0.
        /// </summary>
        private int _refreshIndex = 0;

        /// <summary>
        /// False only while page 1 (skin) is shown. It decides whether the cached position is
        /// ShopSkin or ShopDefault, and BuyGold uses it to pick page 2 on the skin page and page 4
        /// otherwise.
        /// </summary>
        private bool _isGold = true;

        /// <summary>
        /// Bound to the hierarchy in InitializeUIClickEvent and set to the Store tab on every
        /// ShowCanvas.
        /// </summary>
        private readonly MallTabBar _mallTabBar = new MallTabBar();

        /// <summary>
        /// Overlay made transparent and non-raycasting at init; each background load sets its alpha
        /// back to 0 again.
        /// </summary>
        private Image _imgSwitchLayoutTop;
        // 分頁背景；下方大卡片仍使用商品底圖。
        private Image _imgPageBackground;

        /// <summary>
        /// The four tab images that SetTabSprite swaps between on and off sprites and animates.
        /// </summary>
        private Image _imgSpecialOffers;

        private Image _imgSkin;

        private Image _imgResources;

        private Image _imgMoney;

        // 4 個分頁旁的左標：
        //   SpecialOffers→txt_LeftTitle_Discount(192)、Skin→…_Skin(184)、
        //   Resources→…_Resources(187)、Money→…_Money(193)。
        private GameObject _txtLeftTitleDiscount;
        private GameObject _txtLeftTitleSkin;
        private GameObject _txtLeftTitleResources;
        private GameObject _txtLeftTitleMoney;

        /// <summary>
        /// Hidden at init and toggled only by RefreshResourcesRedPoint, which may find it null and
        /// then does nothing.
        /// </summary>
        private GameObject _imgResourcesRedPoint;

        /// <summary>
        /// Reconnect handling runs in a fixed order. It drops the selection guard, bumps the
        /// generation so any awaiting confirm box or native result sees a mismatch, closes the box,
        /// and hands off real-money work in progress. Only then does it re-enter the store room if
        /// the cached position says the user was in the shop.
        /// </summary>
        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            // 伺服器重啟／框架重連：把仍停留在商店房的使用者重新帶進商店房。
            if (events.Type == BaseService.BaseServiceEventType.RoomReconnect)
            {
                // 放棄進行中的驗證（見 _connectionGeneration）
                _isSelecting = false;
                // StoreSelectItemAsync and the IAP result handler both captured the old value;
                // after this increment, their late results are discarded or sent to recovery
                // instead of being sent to the new room.
                _connectionGeneration++;
                CloseConfirmBox();

                // 已付款尚未拿到結果就斷線：放棄等待，交補單器處理。
                AbandonRealMoneyInflight();

                // Either shop position counts. ShopSkin is set by UpdateGold while the skin page
                // is shown, so the skin page is included.
                NowPosition position = Singleton<CacheData>.Inst.GetNowPosition();
                bool inShop = position == NowPosition.ShopDefault
                           || position == NowPosition.ShopSkin;
                if (inShop)
                {
                    // Starts the waiting overlay before re-entering; ShowCanvas ends it with
                    // EndWaiting when the store shows again.
                    WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                    MallRoom.ReEnterAfterReconnect();
                }
            }
        }

        /// <summary>
        /// Only ReloadCharacterList is handled, and only while the store is visible.
        /// </summary>
        public void OnEventTrigger(LobbyCharacterEvent events)
        {
            if (events.Type != LobbyCharacterEventType.ReloadCharacterList)
            {
                return;
            }

            // 角色清單更新時，以過濾後的快取角色重建商品清單（或只刷新空舞台）。
            if (!IsShow)
            {
                return;
            }

            // With no cached players, the list is not rebuilt. The loop list is refreshed only
            // when the skin page is showing, so its empty stage redraws.
            List<StoreInformationInfo> players = Singleton<CacheData>.Inst.StoreInformationPlayers;
            if (players == null || players.Count == 0)
            {
                if (_currentIndex == TabSkin)
                {
                    _storeLoopScrollInit.Refresh();
                }
                return;
            }

            // Pins the next list to the current page. The false flag makes SetProductlist refresh
            // the existing list in place rather than rebuild it and reset tab visuals.
            _refreshIndex = _currentIndex;
            SetProductlist(new StoreEvent
            {
                Players = StoreCharacterFilter.CreateFilteredCopy(players)
            }, false);
        }

        /// <summary>
        /// The back action for the store uses DoClose, so RemarkUserGet is sent and page indices
        /// reset.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseShop)
            {
                DoClose();
            }
        }

        public void OnEventTrigger(WalletEvent events)
        {
            switch (events.Type)
            {
                default:
                case WalletEventType.WalletUpdate:
                    break;
            }
        }

        /// <summary>
        /// GoTo Shop shows the canvas and then sets ProviderType in OpenStore. Any other target
        /// closes the store if it is visible or the cached position is a shop one.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                default:
                    break;
                case LobbyEventType.GoTo:
                {
                    if (events.LobbyTarget == LobbyTarget.Shop)
                    {
                        ShowCanvas();
                        OpenStore();
                    }
                    else if (Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.ShopDefault
                        || Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.ShopSkin
                        || IsShow)
                    {
                        DoClose();
                    }

                    break;
                }

                // Some targets only preset the page used when the next product list arrives (2 or
                // 3). The Buy* shortcuts switch pages right away through SelectCategory, which
                // also writes _refreshIndex.
                case LobbyEventType.OpenStore:
                    _storeTarget = events.StoreTarget;
                    switch (_storeTarget)
                    {
                        case StoreTarget.BuyDiscount:
                        case StoreTarget.DefaultShop:
                        case StoreTarget.BuyDiamondCharacter:
                        case StoreTarget.BuyDiamondRename:
                            break;
                        case StoreTarget.BuyDiamondExchange:
                        case StoreTarget.BuyDiamondResource:
                            _refreshIndex = 2;
                            break;
                        case StoreTarget.BuyDiscountCurrecy:
                            _refreshIndex = 3;
                            break;
                        case StoreTarget.BuyDiamond:
                            BuyDiamond();
                            break;
                        case StoreTarget.BuyGold:
                            BuyGold();
                            break;
                        case StoreTarget.BuyDiamondSkin:
                            BuyDiamondSkin();
                            break;
                    }

                    break;
                // KickOut hides without DoClose, so no RemarkUserGet is sent and the page indices
                // are kept.
                case LobbyEventType.KickOut:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(StoreEvent events)
        {
            switch (events.Type)
            {
                case StoreType.SetProductlist:
                    // Rebuilds the list (refill mode) and then raises GoTo Shop, which this class
                    // handles itself by showing the canvas and setting ProviderType.
                    SetProductlist(events, true);
                    LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Shop,
                        StoreTarget.DefaultShop);
                    break;

                case StoreType.StoreSelectProduct:
                    HandleStoreSelectProduct(events);
                    break;

                case StoreType.StoreuserSelect:
                    HandleStoreUserSelect(events);
                    break;

                // The guard must be cleared here; otherwise no new selection is possible until a
                // reply, reconnect or hide.
                case StoreType.StoreuserSelectFail:
                    // 後端沒開始結帳（開關關閉／後端錯誤）：收掉交易遮罩
                    _isSelecting = false;
                    EndTransaction();
                    break;

                // Keeps the current page for the list the server may send next, and drops the
                // transaction block.
                case StoreType.StoreuserCheckout:
                    _refreshIndex = _currentIndex;
                    EndTransaction();
                    break;

                case StoreType.StoreuserCardRedeem:
                    ApplyCardRedeem(events);
                    break;

                case StoreType.SendPurchaseProcessingResult:
                    // 後端通過驗證並已進結帳流程（充值修復）。
                    // 只在此處確認訂單：訂單一直停在 pending 直到此刻。
                    BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
                    // Must run before ClearInflightCheckout, which nulls the product id and
                    // transaction id that the confirmation reads.
                    ConfirmPendingPurchase();
                    ClearInflightCheckout();
                    TipEvent.Trigger(TipEventType.Fade, StoreConst.PromptPurchaseSuccess);
                    break;

                case StoreType.SendPurchaseProcessingError:
                    // 後端處理失敗：放棄等待這筆後端結果
                    BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
                    // Clears the in-flight tracking without confirming, so the pending order is
                    // never passed to IapPurchaseRequestEvent.Confirm here.
                    ClearInflightCheckout();
                    break;

                case StoreType.OnReconnect:
                    // Refresh mode: the data is swapped and redrawn without a rebuild or tab
                    // reset.
                    BlockEvent.Trigger(BlockEventType.HideBlock);
                    SetProductlist(events, false);
                    break;

                case StoreType.StopWatting:
                    EndTransaction();
                    break;
            }
        }

        /// <summary>
        /// Sends StoreuserSelect for a tapped product and records what the reply will need: product
        /// code, amount, ProductsInfo, check-buy and skin flags. Every check repeats when
        /// GuestBindReminder replays this method through its callback.
        /// </summary>
        private void HandleStoreSelectProduct(StoreEvent events)
        {
            if (!IsShow)
            {
                return;
            }

            // 購買前先確認是否要先綁定保護帳號。回傳 true＝已攔下，
            // 等使用者選擇後再重新呼叫本方法。
            if (GuestBindReminder.Intercept(events.StoreID,
                () => HandleStoreSelectProduct(events)))
            {
                return;
            }

            // 重複點擊防護：上一筆還在等後端回應時不送新請求。
            if (_isSelecting)
            {
                return;
            }

            // Set before the request goes out, so a second tap during the round trip returns
            // above.
            _isSelecting = true;

            // Example: Android code "a", iOS code "i". With ProviderType "google" the code is "a";
            // with "apple" or still empty it is "i". When both codes are empty, the code is empty
            // and the reply takes the non-native path.
            if (events.AndroidProductCode != "" || events.IosProductCode != "")
            {
                _currentProductCode = ProviderType == "google"
                    ? events.AndroidProductCode
                    : events.IosProductCode;
            }
            else
            {
                _currentProductCode = "";
            }

            // Reset on every selection so a previous item's amount or ProductsInfo cannot leak
            // into this reply.
            _amount = 0;
            _productsInfo = null;
            // A positive amount is sent as the quantity and its ProductsInfo kept; otherwise
            // quantity 1 is sent and ProductsInfo stays null unless this is a skin item.
            if (events.Amount > 0)
            {
                _amount = events.Amount;
                Singleton<ClientSend>.Inst.StoreuserSelect(events.StoreID, _amount, ProviderType, "",
                    events.ResetTime);
                _productsInfo = events.ProductsInfo;
            }
            else
            {
                Singleton<ClientSend>.Inst.StoreuserSelect(events.StoreID, 1, ProviderType, "", events.ResetTime);
            }

            _isCheckBuy = events.IsCheckBuy;
            _isSkin = events.IsSkin;
            if (_isSkin)
            {
                _productsInfo = events.ProductsInfo;
            }
        }

        /// <summary>
        /// Handles the server's answer to StoreuserSelect using the state saved in
        /// HandleStoreSelectProduct; the saved product code picks between the two purchase routes.
        /// </summary>
        private void HandleStoreUserSelect(StoreEvent events)
        {
            _isSelecting = false;

            // If the user left during the round trip, the block is hidden. A successful reply is
            // answered with the parameterless StoreuserCheckout, but only while still in the store
            // room.
            if (!IsOnShopPage)
            {
                // 使用者在等待後端回應期間已離開商店：放棄這趟結帳；
                // 若後端已回準備好結帳則主動取消。
                EndTransaction();
                if (IsSelectOk(events) && Singleton<CacheData>.Inst.InStoreRoom)
                {
                    Singleton<ClientSend>.Inst.StoreuserCheckout();
                }

                return;
            }

            if (_currentProductCode == "" || _currentProductCode == null)
            {
                if (events.StoreuserSelectInfo.IsOk == true)
                {
                    // Any compensation objects in the reply make the next view or confirm box show
                    // the store tip.
                    bool isShowTip = events.StoreuserSelectInfo.CompensateObjs.Count > 0;
                    // Branch order matters. Amount 0 on a non-skin item opens the confirm box.
                    // Skin items open the skin view. Items with ProductsInfo and no check-buy open
                    // the plural view. The last two send checkout with the confirm flag false.
                    if (_amount == 0 && !_isSkin)
                    {
                        StoreSelectItemAsync(events.StoreID, 1, events.AndroidProductCode, events.IosProductCode,
                            events.ResetTime, isShowTip).Forget();
                    }
                    else if (_isSkin)
                    {
                        StoreEvent.Trigger(StoreType.OpenSkin, productsInfo: _productsInfo,
                            isShowTip: isShowTip);
                        Singleton<ClientSend>.Inst.StoreuserCheckout("", "", "", false, "", true);
                    }
                    else if (_productsInfo != null && _isCheckBuy == false)
                    {
                        StoreEvent.Trigger(StoreType.OpenPlural, productsInfo: _productsInfo,
                            isShowTip: isShowTip);
                        Singleton<ClientSend>.Inst.StoreuserCheckout("", "", "", false, "", true);
                    }

                    // This check sits outside the else-if chain above, so it runs after whichever
                    // branch ran, whenever ProductsInfo is set and check-buy is true.
                    if (_productsInfo != null && _isCheckBuy == true)
                    {
                        Singleton<ClientSend>.Inst.StoreuserCheckout("", "", "", true, "", true);
                    }
                }
            }
            else
            {
                // A native purchase needs the server's order id; an empty id or a failed reply
                // only shows a tip.
                if (events.StoreuserSelectInfo.IsOk == true && events.StoreuserSelectInfo.OrderId != "")
                {
                    BlockEvent.Trigger(BlockEventType.ShowTransactionBlock);

                    // 記下發起代數；若付款期間斷線重連，
                    // OnEventTrigger(IapPurchaseResultEvent) 會攔下成功結果、改走補單。
                    _awaitingIapResult = true;
                    // Captured so a native success arriving after a reconnect is detected by the
                    // generation comparison in the result handler.
                    _iapBuyGeneration = _connectionGeneration;
                    IapPurchaseRequestEvent.Buy(_currentProductCode, events.StoreID,
                        events.StoreuserSelectInfo.OrderId, RequestKey);
                }
                else
                {
                    TipEvent.Trigger(TipEventType.Fade, StoreConst.PromptOrderIdEmpty);
                }
            }
        }

        /// <summary>
        /// Null-safe form of the IsOk check, used on the path where the user already left the shop.
        /// </summary>
        private static bool IsSelectOk(StoreEvent events)
        {
            return events.StoreuserSelectInfo != null && events.StoreuserSelectInfo.IsOk;
        }

        /// <summary>
        /// Every item of either card ItemType, on every page, receives both redeemed flags from the
        /// broadcast. The list is then pushed and redrawn in place on the current page.
        /// </summary>
        private void ApplyCardRedeem(StoreEvent events)
        {
            // 週卡／月卡的領取狀態由後端廣播：即時刷新
            for (int i = 0; i < _currentProducts.Count; i++)
            {
                for (int j = 0; j < _currentProducts[i].Count; j++)
                {
                    if (_currentProducts[i][j].ItemType == "真錢買周卡" ||
                        _currentProducts[i][j].ItemType == "真錢買月卡")
                    {
                        _currentProducts[i][j].MonthlyCardRedeemed =
                            events.StoreuserCaradredeemInfo.MonthlyCardRedeemed;
                        _currentProducts[i][j].WeeklyCardRedeemed =
                            events.StoreuserCaradredeemInfo.WeeklyCardRedeemed;
                    }
                }
            }

            _refreshIndex = _currentIndex;
            _storeLoopScrollInit.SetListBank(_currentProducts);
            _storeLoopScrollInit.Refresh();
        }

        /// <summary>
        /// StoreDatabase builds the page lists and calls back. The callback commits _refreshIndex
        /// into _currentIndex and updates the Resources red point before drawing.
        /// </summary>
        private void SetProductlist(StoreEvent events, bool isRefillData)
        {
            Singleton<StoreDatabase>.Inst.SetProductlist(events,
                products =>
                {
                    _currentProducts = products;
                    _currentIndex = _refreshIndex;
                    RefreshResourcesRedPoint(products);

                    // Refill mode builds the list at the target page and redraws the tabs; refresh
                    // mode only swaps the data and redraws.
                    if (isRefillData)
                    {
                        _storeLoopScrollInit.Build(products, _currentIndex);
                        ShowToolBtn(_currentIndex);
                    }
                    else
                    {
                        _storeLoopScrollInit.SetListBank(products);
                        _storeLoopScrollInit.Refresh();
                    }

                    // After an in-place refresh, page 4 is explicitly shown again; other pages are
                    // left where the refresh puts them.
                    if (!isRefillData && _currentIndex == 4)
                    {
                        _storeLoopScrollInit.ShowPage(_currentIndex);
                    }
                }, RegisterStoreLists);
        }

        /// <summary>
        /// Puts all four tabs in their unselected state, which also starts their lowering tweens,
        /// then selects one. Pages 3 and 4 both select Money. An index outside 0–4 leaves every tab
        /// unselected but still snaps the layout and sets the shop position.
        /// </summary>
        private void ShowToolBtn(int index = 0)
        {
            _isGold = true;
            ResetToolBtn();
            ShowLeftTitle(index);
            switch (index)
            {
                case 0:
                    SetTabSprite(_imgSpecialOffers, true, TabSpecialOffers);
                    break;
                case 1:
                    SetTabSprite(_imgSkin, true, TabSkin);
                    _isGold = false;
                    break;
                case 2:
                    SetTabSprite(_imgResources, true, TabResources);
                    break;
                case 3:
                case 4:
                    SetTabSprite(_imgMoney, true, TabMoney);
                    break;
            }

            SnapLayoutToIndex(index);
            UpdateGold(_isGold);
        }

        /// <summary>
        /// Activates each of the four left titles that was found in the hierarchy.
        /// </summary>
        private void ShowLeftTitle(int index)
        {
            if (_txtLeftTitleDiscount != null)
            {
                _txtLeftTitleDiscount.SetActive(true);
            }

            if (_txtLeftTitleSkin != null)
            {
                _txtLeftTitleSkin.SetActive(true);
            }

            if (_txtLeftTitleResources != null)
            {
                _txtLeftTitleResources.SetActive(true);
            }

            if (_txtLeftTitleMoney != null)
            {
                _txtLeftTitleMoney.SetActive(true);
            }
        }

        private void ResetToolBtn()
        {
            SetTabSprite(_imgSkin, false, TabSkin);
            SetTabSprite(_imgMoney, false, TabMoney);
            SetTabSprite(_imgResources, false, TabResources);
            SetTabSprite(_imgSpecialOffers, false, TabSpecialOffers);
        }

        /// <summary>
        /// The sprite changes only when the chosen array has a non-null entry at the tab index. The
        /// label is the first Text child, including inactive ones. The rise animation plays even
        /// when no sprite was found.
        /// </summary>
        private void SetTabSprite(Image image, bool selected, int tab)
        {
            if (image == null)
            {
                return;
            }

            Sprite[] sprites = selected ? _spriteTabOnByTab : _spriteTabOffByTab;
            if (sprites != null && tab < sprites.Length && sprites[tab] != null)
            {
                image.sprite = sprites[tab];
            }

            Text label = image.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.fontSize = selected ? TabLabelSelectedFontSize : TabLabelFontSize;
                label.color = selected ? TabLabelSelectedColor : TabLabelColor;
            }

            PlayTabRise(image.rectTransform, label != null ? label.rectTransform : null, selected);
        }

        /// <summary>選中分頁往上下延伸、未選中回來，平滑動畫。</summary>
        private void PlayTabRise(RectTransform rect, RectTransform label, bool selected)
        {
            // Start values are read from the current offsets, so a tween interrupted mid-way
            // continues from where it stopped instead of jumping.
            float fromTop = rect.offsetMax.y;
            float fromBottom = rect.offsetMin.y;
            float toTop = selected ? TabSelectedExtendTop : 0f;
            float toBottom = selected ? -TabSelectedExtendBottom : 0f;
            float fromLabelY = label != null ? label.anchoredPosition.y : 0f;
            float toLabelY = selected ? TabLabelSelectedOffsetY : TabLabelOffsetY;

            // Without this kill, two tweens would write the same rect's offsets at once.
            if (_tabRiseTweens.TryGetValue(rect, out Tween previousTween))
            {
                previousTween.Kill();
            }

            // Drives t from 0 to 1 over 0.15 s with OutQuad and lerps all three values each step.
            // Example: selecting from rest, at t = 0.5 the top offset is 12.5 and the bottom
            // offset is -19. SetLink ties the tween to the tab's GameObject.
            _tabRiseTweens[rect] = DOTween.To(() => 0f, t =>
                    {
                        rect.offsetMax = new Vector2(rect.offsetMax.x, Mathf.Lerp(fromTop, toTop, t));
                        rect.offsetMin = new Vector2(rect.offsetMin.x, Mathf.Lerp(fromBottom, toBottom, t));
                        if (label != null)
                        {
                            label.anchoredPosition = new Vector2(0f, Mathf.Lerp(fromLabelY, toLabelY, t));
                        }
                    }, 1f, TabRiseDuration).SetEase(Ease.OutQuad)
                .SetLink(rect.gameObject);
        }

        /// <summary>
        /// Maps a page index to a background name and loads it through TextureCacheData. Any index
        /// outside 0–4 calls back at once with null.
        /// </summary>
        private void GetLayoutSprite(int index, Action<Sprite> cb)
        {
            // 依分頁索引選背景圖（0=SpecialOffers/1=Skin/2=Resources/3,4=Money），
            // 由 TextureCacheData 非同步載入。
            string layoutName;
            switch (index)
            {
                case 0:
                    layoutName = "shop_v09_bg_offers";
                    break;

                case 1:
                    layoutName = "shop_v09_bg_skin";
                    break;

                case 2:
                    layoutName = "shop_v09_bg_resources";
                    break;

                case 3:
                case 4:
                    layoutName = "shop_v09_bg_money";
                    break;

                default:
                    cb?.Invoke(null);
                    return;
            }

            Singleton<TextureCacheData>.Inst.LoadData(layoutName, sprite => { cb?.Invoke(sprite); }, true);
        }

        /// <summary>
        /// The load may finish after another page was chosen; the index check drops such results so
        /// the background always matches _currentIndex.
        /// </summary>
        private void SnapLayoutToIndex(int index)
        {
            GetLayoutSprite(index, sprite =>
            {
                // 圖載回時若已切到別頁則不套用，避免快速切頁造成背景錯位。
                if (index != _currentIndex)
                {
                    return;
                }

                // The overlay is made transparent before the null checks, so it is cleared even
                // when no sprite loaded; the page background then keeps its old sprite.
                _imgSwitchLayoutTop.color = new Color(1f, 1f, 1f, 0f);
                if (_imgPageBackground == null || sprite == null)
                {
                    return;
                }

                _imgPageBackground.sprite = sprite;
                _imgPageBackground.color = Color.white;
            });
        }

        /// <summary>
        /// Only page 2 is inspected, and only when at least three pages exist; SetActive is called
        /// only when the state actually changes.
        /// </summary>
        private void RefreshResourcesRedPoint(List<List<ProductsInfo>> products)
        {
            // Resources 分頁紅點：第三列（index 2）有免費可購商品時顯示。
            if (_imgResourcesRedPoint == null)
            {
                return;
            }

            bool show = products != null && products.Count > 2 && HasFreePurchasableProduct(products[2]);
            if (_imgResourcesRedPoint.activeSelf != show)
            {
                _imgResourcesRedPoint.SetActive(show);
            }
        }

        /// <summary>
        /// Returns true at the first free item; a null or empty list gives false.
        /// </summary>
        private bool HasFreePurchasableProduct(List<ProductsInfo> list)
        {
            if (list == null)
            {
                return false;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (IsFreePurchasable(list[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An item counts as free only after passing every check in this order. The price unit must
        /// be one of the two currencies, there must be no purchase condition, and the item must not
        /// be owned or out of spec. It must also have purchases left and be priced 0.
        /// </summary>
        private bool IsFreePurchasable(ProductsInfo info)
        {
            if (info == null)
            {
                return false;
            }

            // 限鑽石／金幣付款
            if (info.PriceUnit != "鑽石" && info.PriceUnit != "金幣")
            {
                return false;
            }

            // 有前置條件先不算免費
            if (info.PurchaseCondition != "")
            {
                return false;
            }

            // 已擁有／規格不符：不該亮紅點
            if (info.StoreState == "ItemIsHave" ||
                info.StoreState == "SpecNotItem")
            {
                return false;
            }

            // 已買完：0＝不限量，> 0 才檢查剩餘
            if (info.PurchaseCount != 0 && info.PurchaseCount <= info.PurchaseMadeCount)
            {
                // Example: PurchaseCount 3 with PurchaseMadeCount 3 is sold out. PurchaseCount 0
                // is never sold out here.
                return false;
            }

            // A matching daily random skill overrides ItemPrice entirely; its own Purchased flag
            // and Cost decide the result.
            DailyRandomSkill skill = FindDailyRandomSkill(info.StoreID);
            // 每日隨機商品：今日未購買且價格為 0 才算免費
            if (skill != null)
            {
                return !skill.Purchased && skill.Cost == 0;
            }

            // 其他商品：ItemPrice=0 即免費
            return info.ItemPrice == 0;
        }

        /// <summary>
        /// Linear search of the cached list; null lists and null entries are skipped, and the first
        /// matching No wins.
        /// </summary>
        private DailyRandomSkill FindDailyRandomSkill(int storeId)
        {
            List<DailyRandomSkill> skills = Singleton<CacheData>.Inst.DailyRandomSkills;
            if (skills == null)
            {
                return null;
            }

            for (int i = 0; i < skills.Count; i++)
            {
                DailyRandomSkill skill = skills[i];
                if (skill != null && skill.No == storeId)
                {
                    return skill;
                }
            }

            return null;
        }


        /// <summary>
        /// ShopSkin is cached only for the skin page; the reconnect handler and GoTo handling read
        /// this position back.
        /// </summary>
        private void UpdateGold(bool isGold = true)
        {
            if (isGold)
            {
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.ShopDefault);
            }
            else
            {
                Singleton<CacheData>.Inst.SetNowPosition(NowPosition.ShopSkin);
            }
        }

        /// <summary>
        /// Sends RemarkUserGet, hides, and resets both indices and the gold flag, so the next open
        /// starts on page 0.
        /// </summary>
        public void DoClose()
        {
            Singleton<ClientSend>.Inst.RemarkUserGet();
            HideCanvas();
            _refreshIndex = 0;
            _currentIndex = 0;
            _isGold = true;
        }

        /// <summary>
        /// On the skin page this opens page 2; otherwise it opens page 4.
        /// </summary>
        private void BuyGold()
        {
            SelectCategory(_isGold ? 4 : 2);
        }

        private void BuyDiamond()
        {
            SelectCategory(3);
        }

        private void BuyDiamondSkin()
        {
            SelectCategory(1);
        }

        /// <summary>
        /// Tab buttons and the Buy* shortcuts all go through SelectCategory. Page 3 is reached both
        /// by the Money tab and BuyDiamond.
        /// </summary>
        private void OnMoney()
        {
            SelectCategory(3);
        }

        private void OnResources()
        {
            SelectCategory(2);
        }

        private void OnSkin()
        {
            SelectCategory(1);
        }

        private void OnSpecialOffers()
        {
            SelectCategory(0);
        }

        /// <summary>
        /// The index is stored even while hidden, so ShowCanvas opens on it later. The page is
        /// shown only once products exist, but tab visuals update regardless.
        /// </summary>
        private void SelectCategory(int index)
        {
            _refreshIndex = index;
            _currentIndex = index;
            if (!IsShow)
            {
                return;
            }

            if (_currentProducts.Count > 0)
            {
                _storeLoopScrollInit.ShowPage(index);
            }

            ShowToolBtn(index);
        }

        /// <summary>
        /// Handles the native purchase result for purchases started with this screen's request key.
        /// A success is submitted to the server unless a reconnect or a duplicate transaction
        /// diverts it. A failure cancels the server checkout and may mark the order as
        /// seat-released.
        /// </summary>
        public void OnEventTrigger(IapPurchaseResultEvent e)
        {
            if (e.RequestKey != RequestKey)
            {
                return; // 可能是另一個畫面發起的購買
            }

            // Read before it is cleared below, so later branches know whether this screen was
            // still waiting and should hide its block.
            bool wasAwaiting = _awaitingIapResult;
            // An order already marked seat-released is never submitted here. A success for it is
            // removed from the set and recovered. A failure is ignored and the id stays in the
            // set.
            if (!string.IsNullOrEmpty(e.OrderId) && _seatReleasedOrderIds.Contains(e.OrderId))
            {
                if (e.Success)
                {
                    _seatReleasedOrderIds.Remove(e.OrderId);
                    Debug.LogWarning($"[CanvasStore] 座位已釋放的訂單重送成功，改交補單 orderId={e.OrderId} txn={e.TransactionId} productId={e.ProductId}");
                    Singleton<IapOrphanRecovery>.Inst.Recover(e.Store, e.ProductId, e.Token, e.TransactionId);
                }

                return;
            }

            _awaitingIapResult = false;

            if (e.Success)
            {
                // 若付款期間已重連（代數不符）：改走補單器直接驗證＋上報。
                if (_iapBuyGeneration != _connectionGeneration)
                {
                    // A generation mismatch means the room was re-entered while paying, so the
                    // receipt goes to IapOrphanRecovery instead of the current room.
                    Debug.LogWarning($"[CanvasStore] 付款期間已重連，改交補單 txn={e.TransactionId} productId={e.ProductId}");
                    if (wasAwaiting)
                    {
                        // The block is hidden only if this screen was still waiting; after
                        // AbandonRealMoneyInflight it was already hidden.
                        EndTransaction();
                    }

                    Singleton<IapOrphanRecovery>.Inst.Recover(e.Store, e.ProductId, e.Token, e.TransactionId);
                    return;
                }

                // 同一交易已在途時不再重送
                if (!string.IsNullOrEmpty(e.TransactionId) && _submittedTransactionIds.Contains(e.TransactionId))
                {
                    // A transaction id still in the submitted list is being processed, so a
                    // repeated success result is dropped.
                    Debug.LogWarning($"[CanvasStore] 同一交易已有在途核銷請求，略過重送 txn={e.TransactionId} productId={e.ProductId}");
                    if (wasAwaiting)
                    {
                        EndTransaction();
                    }

                    return;
                }

                if (!string.IsNullOrEmpty(e.TransactionId))
                {
                    _submittedTransactionIds.Add(e.TransactionId);
                }

                // IAP 通過：以收據交後端核銷。記下商品編號，等後端結果
                // 再由 SendPurchaseProcessingResult 確認訂單（充值修復）。
                _pendingConfirmProductId = e.ProductId;
                // These fields let SendPurchaseProcessingResult confirm the order, and let a
                // reconnect hand the same receipt to recovery.
                _inflightTransactionId = e.TransactionId;
                _inflightStore = e.Store;
                _inflightToken = e.Token;
                // Submits the store token and transaction id for server verification; confirmation
                // waits for SendPurchaseProcessingResult.
                Singleton<ClientSend>.Inst.StoreuserCheckout(ProviderType, e.Token, "", true, e.TransactionId, true);
                return;
            }

            // Failure path: hide the block first.
            EndTransaction();

            // 付款失敗且仍在同一連線世代：取消後端結帳；送不出去則改釋放商店座位。
            if (wasAwaiting && _iapBuyGeneration == _connectionGeneration && Singleton<CacheData>.Inst.InStoreRoom)
            {
                // The parameterless checkout reports whether it could be sent; when it could not,
                // a store seat release is requested instead.
                bool sendOk = Singleton<ClientSend>.Inst.StoreuserCheckout();
                if (!sendOk)
                {
                    MallRoom.RequestStoreSeatRelease();
                }

                if (!string.IsNullOrEmpty(e.OrderId))
                {
                    // Recorded even when the cancel was sent, so a later success for the same
                    // order goes to recovery rather than a second checkout.
                    _seatReleasedOrderIds.Add(e.OrderId);
                }
            }

            // 使用者主動取消時不提示購買失敗
            if (e.FailReason == "UserCancelled")
            {
                return;
            }

            TipEvent.Trigger(TipEventType.Fade, StoreConst.PromptPurchaseFail);
        }

        /// <summary>清除在途真錢交易的追蹤。</summary>
        private void ClearInflightCheckout()
        {
            // Removing the transaction id lets a future result with the same id be submitted
            // again. _inflightStore and _awaitingIapResult are left unchanged.
            if (!string.IsNullOrEmpty(_inflightTransactionId))
            {
                _submittedTransactionIds.Remove(_inflightTransactionId);
            }

            _inflightTransactionId = null;
            _pendingConfirmProductId = null;
            _inflightToken = null;
        }

        /// <summary>
        /// 付款期間斷線（斷線修復）：放棄等待；已上報的交易交給補單器驗證＋上報。
        /// </summary>
        private void AbandonRealMoneyInflight()
        {
            // Nothing happens unless a native result is awaited or a receipt is in flight.
            // Recovery runs only for a receipt already submitted; a result still awaited is caught
            // later by the generation check.
            bool hasInflight = !string.IsNullOrEmpty(_inflightTransactionId)
                               || !string.IsNullOrEmpty(_pendingConfirmProductId);
            if (!_awaitingIapResult && !hasInflight)
            {
                return;
            }

            // 本地狀態先收乾淨，再交補單器處理。
            Debug.LogWarning($"[CanvasStore] 重連清除真錢在途 awaitingResult={_awaitingIapResult} txn={_inflightTransactionId} productId={_pendingConfirmProductId}");
            if (hasInflight)
            {
                // Copied to locals because ClearInflightCheckout nulls the fields before Recover
                // is called.
                IapStore store = _inflightStore;
                string productId = _pendingConfirmProductId;
                string token = _inflightToken;
                string transactionId = _inflightTransactionId;
                ClearInflightCheckout();
                Singleton<IapOrphanRecovery>.Inst.Recover(store, productId, token, transactionId);
            }

            _awaitingIapResult = false;
            // Clears the IapManager buy context for this request key, then hides the transaction
            // block.
            Singleton<IapManager>.Inst.ClearBuyContext(RequestKey);
            EndTransaction();
        }

        /// <summary>告訴 IapManager 確認本次購買（後端已處理完成後才呼叫）。</summary>
        private void ConfirmPendingPurchase()
        {
            // Uses the transaction id still held in _inflightTransactionId; ClearInflightCheckout
            // nulls that afterwards.
            if (string.IsNullOrEmpty(_pendingConfirmProductId))
            {
                return;
            }

            IapPurchaseRequestEvent.Confirm(_pendingConfirmProductId, _inflightTransactionId);
            _pendingConfirmProductId = null;
        }


        /// <summary>
        /// Platforms supported by AppleAuthManager use "apple"; all others use "google".
        /// </summary>
        private void OpenStore()
        {
            if (AppleAuthManager.IsCurrentPlatformSupported)
            {
                ProviderType = "apple";
            }
            else
            {
                ProviderType = "google";
            }

            Singleton<StoreDatabase>.Inst.ProviderType = ProviderType;
        }

        /// <summary>
        /// Confirm flow for single-unit items. The generation is captured before the await, and
        /// three checks after it can drop the answer. Confirm sends checkout with the flag true,
        /// Cancel sends it with the flag false; any other result sends nothing.
        /// </summary>
        private async UniTaskVoid StoreSelectItemAsync(int storeID, int amount, string androidCode, string iosCode,
            long resetTime, bool isShowTip = false)
        {
            // The transaction block is hidden so the user can reach the confirm box.
            EndTransaction();

            string content = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("161");
            int generation = _connectionGeneration;
            MessageBox.BoxResult? result =
                await ShowConfirmBoxAsync(content, false, true, isShowTip);
            if (result == null)
            {
                return; // 使用者離開商店等情況，燈箱已關閉
            }

            if (generation != _connectionGeneration)
            {
                return; // 等待期間重連；後端已忽略此選取（見重連處理）
            }

            // The user left while the box was open, so no choice is sent. While still in the store
            // room, the parameterless checkout is sent instead.
            if (!IsOnShopPage)
            {
                // 商店已關閉：若仍在商店房則主動取消結帳。
                if (Singleton<CacheData>.Inst.InStoreRoom)
                {
                    Singleton<ClientSend>.Inst.StoreuserCheckout();
                }

                return;
            }

            if (result == MessageBox.BoxResult.Confirm)
            {
                Singleton<ClientSend>.Inst.StoreuserCheckout("", "", "", true, "", true);
            }
            else if (result == MessageBox.BoxResult.Cancel)
            {
                Singleton<ClientSend>.Inst.StoreuserCheckout("", "", "", false, "", true);
            }
        }

        /// <summary>
        /// Returns the user's choice, or null when the wait is cancelled. The finally clears
        /// _confirmBox only if it still points to this box, so a newer box opened meanwhile stays
        /// tracked.
        /// </summary>
        public async UniTask<MessageBox.BoxResult?> ShowConfirmBoxAsync(string content, bool isPlaySound = true,
            bool isStore = false, bool isStoreTip = false)
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            MessageBox box = messageBox.ShowSubmitWindow("", content, "", "",
                isPlaySound, isStore, isStoreTip);
            _confirmBox = box;
            try
            {
                MessageBox.BoxResult result = await box.GetReplyAsync();
                messageBox.Close(box);
                return result;
            }
            catch (OperationCanceledException)
            {
                // 燈箱被強制關閉（等待期間離開商店 / 斷線）
                return null;
            }
            finally
            {
                if (_confirmBox == box)
                {
                    _confirmBox = null;
                }
            }
        }

        /// <summary>
        /// The field is cleared before Close, so the awaiting ShowConfirmBoxAsync will not find
        /// itself still recorded.
        /// </summary>
        private void CloseConfirmBox()
        {
            if (_confirmBox == null)
            {
                return;
            }

            MessageBox box = _confirmBox;
            _confirmBox = null;
            MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().Close(box);
        }

        /// <summary>
        /// Hides only the transaction block; the plain block is hidden by the OnReconnect branch.
        /// </summary>
        private void EndTransaction()
        {
            BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
        }

        /// <summary>
        /// Both conditions must hold: the canvas is visible and the cached lobby target is Shop.
        /// </summary>
        private bool IsOnShopPage => IsShow &&
                                     Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Shop;

        /// <summary>
        /// Any product list that arrives while disabled lands on page 0.
        /// </summary>
        private void OnDisable()
        {
            _refreshIndex = 0;
        }

        public RectTransform GetMallTabLibraryRect() => _mallTabBar.LibraryButtonRect;

        /// <summary>
        /// The position is set to ShopDefault first; ShowToolBtn then switches it to ShopSkin if
        /// the remembered page is 1. EndWaiting closes the overlay that the reconnect handler
        /// started.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();

            WalletEvent.Trigger(WalletEventType.WalletUpdate);

            SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.Shop, SoundStateType.Enter);

            CacheData.Inst.SetNowPosition(NowPosition.ShopDefault);
            ApplyLeftTitleLocalization();
            _mallTabBar.SetSelected(MallTab.Store);

            ShowToolBtn(_currentIndex);
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        /// <summary>
        /// Clears the selection guard so a reply lost while hidden cannot block the next tap. It
        /// also restores lobby music and scrolls the list back to the top.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();

            // 離開商店時保險解除選取中狀態。
            _isSelecting = false;

            SoundEvent.Trigger(SoundEventType.PlayMusic, SceneType.Lobby, SoundStateType.Enter, null, false, false,
                0f, 0f, false, null, true);

            _scrollView.verticalNormalizedPosition = ScrollPositionTop;
        }

        /// <summary>
        /// Transaction ids submitted and not yet finished. Contains is a linear search, and ids
        /// leave only through ClearInflightCheckout.
        /// </summary>
        private readonly List<string> _submittedTransactionIds = new List<string>();
        /// <summary>
        /// Orders whose payment failed while this screen waited; a later success for one of them is
        /// routed to recovery.
        /// </summary>
        private readonly HashSet<string> _seatReleasedOrderIds = new HashSet<string>();

        /// <summary>
        /// Passed to StoreDatabase.SetProductlist as its second callback; the body is empty.
        /// </summary>
        public void RegisterStoreLists(List<string> lists)
        {
        }

        /// <summary>依語系重設分頁旁左標（192/184/187/193）。</summary>
        private void ApplyLeftTitleLocalization()
        {
            if (_txtLeftTitleDiscount != null &&
                _txtLeftTitleDiscount.TryGetComponent(out Text discountText))
            {
                discountText.text =
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("192");
            }

            if (_txtLeftTitleSkin != null &&
                _txtLeftTitleSkin.TryGetComponent(out Text skinText))
            {
                skinText.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("184");
            }

            if (_txtLeftTitleResources != null &&
                _txtLeftTitleResources.TryGetComponent(out Text resourcesText))
            {
                resourcesText.text =
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("187");
            }

            if (_txtLeftTitleMoney != null &&
                _txtLeftTitleMoney.TryGetComponent(out Text moneyText))
            {
                moneyText.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("193");
            }
        }

        /// <summary>
        /// Caches every hierarchy reference used by the handlers and initializes the loop-scroll
        /// component. It ends by hiding the transaction block so the screen starts unblocked.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _imgSwitchLayoutTop = Utilities.Select(RootTransformCache, transform, "SwitchLayoutTop")
                .GetComponent<Image>();
            _imgSwitchLayoutTop.raycastTarget = false;
            _imgSwitchLayoutTop.color = new Color(1f, 1f, 1f, 0f);

            // A path relative to this transform; if it is absent, SnapLayoutToIndex skips setting
            // the background.
            Transform pageBackgroundTransform =
                transform.Find("Cav_StoreAutoScreen/img_Background");
            _imgPageBackground =
                pageBackgroundTransform != null ? pageBackgroundTransform.GetComponent<Image>() : null;

            _imgSpecialOffers = Utilities.Select(RootTransformCache, transform, "img_SpecialOffers")
                .GetComponent<Image>();
            _imgSkin = Utilities.Select(RootTransformCache, transform, "img_Skin")
                .GetComponent<Image>();
            _imgResources = Utilities.Select(RootTransformCache, transform, "img_Resources")
                .GetComponent<Image>();
            _imgMoney = Utilities.Select(RootTransformCache, transform, "img_Money")
                .GetComponent<Image>();
            _txtLeftTitleDiscount = Utilities.Select(RootTransformCache, transform, "txt_LeftTitle_Discount");
            _txtLeftTitleSkin =
                Utilities.Select(RootTransformCache, transform, "txt_LeftTitle_Skin");
            _txtLeftTitleResources = Utilities.Select(RootTransformCache, transform, "txt_LeftTitle_Resources");
            _txtLeftTitleMoney =
                Utilities.Select(RootTransformCache, transform, "txt_LeftTitle_Money");
            _imgResourcesRedPoint = Utilities.Select(RootTransformCache, transform, "img_Resources_RedPoint");
            if (_imgResourcesRedPoint != null) _imgResourcesRedPoint.SetActive(false);
            _scrollView = Utilities.Select(RootTransformCache, transform, "LoopVerticalScroll")
                .GetComponent<ScrollRect>();
            _storeLoopScrollInit = _scrollView.GetComponent<StoreLoopHorizontalScrollInitialize>();
            _storeLoopScrollInit.Initialize();

            foreach (TopUISafeAreaActor actor in _topSafeAreaActors)
            {
                actor.ApplyNotchOffsetToUserFrame();
            }

            BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
        }

        /// <summary>
        /// Each tab button gets a click-with-sound component that calls its handler, and the mall
        /// tab bar is bound to this hierarchy.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Utilities.Select(RootTransformCache, transform, "btn_SpecialOffers")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnSpecialOffers;
            Utilities.Select(RootTransformCache, transform, "btn_Skin")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnSkin;
            Utilities.Select(RootTransformCache, transform, "btn_Resources")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnResources;
            Utilities.Select(RootTransformCache, transform, "btn_Money")
                .AddComponent<ClickEventWithSound>().OnClickCall = OnMoney;
            _mallTabBar.Bind(transform);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<StoreEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.Subscribe<IapPurchaseResultEvent>(this);
            EventMGR.Subscribe<LobbyCharacterEvent>(this);
        }

        /// <summary>
        /// Unsubscribes the same seven types and drops this screen's IapManager buy context.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<StoreEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.UnSubscribe<IapPurchaseResultEvent>(this);
            EventMGR.UnSubscribe<LobbyCharacterEvent>(this);

            // 清掉本畫面發起的購買上下文
            Singleton<IapManager>.Inst.ClearBuyContext(RequestKey);
        }

        /// <summary>
        /// Hides the canvas during data setup, which runs HideCanvas's music and scroll reset; that
        /// relies on _scrollView already being cached by InitializeUI.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }
    }
}
