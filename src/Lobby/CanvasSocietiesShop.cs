/*
 * Runs a two-tab (Club and Race) shop canvas, driven by event-bus messages for open and close,
 * shelf snapshots, purchase results and wallet changes. Opening the shop resets the bought counts,
 * restyles the view for the chosen tab, shows the canvas and asks the server for a fresh shop
 * list. When the list arrives it becomes the snapshot, and RefreshShelves merges and filters its
 * rows into a fixed and a rotation section, each fed to its own loop scroll. Clicking an item
 * opens an exchange popup with a clamped quantity. Confirming re-checks the latest rows, sets a
 * buy lock and sends the request, which the result handlers release. On the Club tab a cancellable
 * countdown shows the rotation time left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Public.Tools;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Listens to four event types through the interfaces below; RegisterEvent and UnregisterEvent
    /// subscribe and unsubscribe all four together.
    /// </summary>
    public class CanvasSocietiesShop : BaseUIController,
        IEventListener<SocietiesShopEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<WalletEvent>
    {
        /// <summary>
        /// Tab button images, where index i belongs to tab i; an entry stays null when its node is
        /// missing.
        /// </summary>
        private readonly List<Image> _tabButtons = new List<Image>();
        private readonly List<Text> _tabLabels = new List<Text>();
        /// <summary>
        /// Holds two headline images, fixed first and rotation second; both get the same sprite for
        /// the picked tab.
        /// </summary>
        private readonly List<Image> _headLines = new List<Image>();
        /// <summary>
        /// Rows visible on the current tab after race locking and tab filtering; its first row
        /// decides UnitName.
        /// </summary>
        private readonly List<SocietiesShopItemInfo> _shownRows = new List<SocietiesShopItemInfo>();
        /// <summary>
        /// All merged rows of both tabs, kept even while Race is locked, so ConfirmExchange and
        /// ShowBuyErrorText can find a shelf by ID.
        /// </summary>
        private readonly List<SocietiesShopItemInfo> _rows = new List<SocietiesShopItemInfo>();

        /// <summary>
        /// Background tint for each tab, applied to _imgBleed in RefreshTabLook.
        /// </summary>
        private static readonly Color ClubBleed = new Color32(0xE4, 0xF2, 0xF9, 0xFF);
        private static readonly Color RaceBleed = new Color32(0xFB, 0xF8, 0xEE, 0xFF);
        /// <summary>
        /// Label ink for the picked tab and for idle tabs.
        /// </summary>
        private static readonly Color TabInkPicked = new Color32(0x33, 0x33, 0x33, 0xFF);
        private static readonly Color TabInkIdle = new Color32(0x69, 0x7B, 0x7B, 0xFF);

        /// <summary>
        /// Pairs an image with its Club and Race sprites; it is serializable so it can be filled in
        /// the inspector, and ApplyTabLayers picks one sprite per tab.
        /// </summary>
        [Serializable]
        private struct TabSprite
        {
            /// <summary>
            /// Target image whose sprite is swapped when the tab changes; a null image is skipped.
            /// </summary>
            public Image Image;
            public Sprite Club;
            public Sprite Race;
        }

        private Text _txtRotate, _txtCoin, _txtHint, _txtEmpty;
        private GameObject _fixedBlock, _rotateBlock;
        /// <summary>
        /// Loop scrolls for the fixed and rotation sections; both share the buy callback and the
        /// _boughtMap dictionary.
        /// </summary>
        private SocietiesShopLoopScrollInitialize _fixedScroll, _rotateScroll;

        /// <summary>
        /// Rects that LayoutSections moves and resizes each time the shelves refresh.
        /// </summary>
        private RectTransform _fixedBlockRect, _rotateBlockRect;
        private RectTransform _fixedScrollRect, _rotateScrollRect, _sectionsRect;

        /// <summary>
        /// Sprite arrays indexed by the tab's integer value and read through SpriteAt, so a short
        /// or null array leaves the image unchanged.
        /// </summary>
        [SerializeField] private Sprite[] _spriteArt;
        [SerializeField] private Sprite[] _spriteHeadLine;
        [SerializeField] private Sprite[] _spriteTabPicked;
        [SerializeField] private Sprite[] _spriteTabIdle;
        [SerializeField] private Sprite[] _spriteFooter;
        /// <summary>
        /// Image layers that switch between their Club and Race sprites with the current tab.
        /// </summary>
        [SerializeField] private TabSprite[] _tabLayers;
        /// <summary>
        /// Nodes shown only while the Club tab is picked.
        /// </summary>
        [SerializeField] private GameObject[] _clubOnly;
        private Image _imgArt, _imgFooter, _imgBleed;
        private Text _txtInfoLabel;
        private Text _txtCoinName;
        private Text _txtEmptySub;
        private GameObject _emptyPanel;
        private GameObject _coinIcon, _clockIcon;

        /// <summary>
        /// Target ID passed to the wallet lookup for both medal types.
        /// </summary>
        private const string CoinTargetID = "0";
        private const string SourceClub = "Club";
        /// <summary>
        /// Number of tab buttons and labels looked up and bound; their node names end in _0 and _1.
        /// </summary>
        private const int TabCount = 2;
        private const string LocKeyCancel = "14";
        /// <summary>
        /// Current tab; it starts on Club and is replaced by OpenWithInfo and SwitchTab.
        /// </summary>
        private SocietiesShopTab _tab = SocietiesShopTab.Club;
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Last shop list from the server; it is null until the first SetShopList arrives, and
        /// OnBuyDone creates an empty one if needed.
        /// </summary>
        private SocietiesShopListInfo _snapshot;
        /// <summary>
        /// Owns the running countdown; StopClock cancels it, disposes it and clears it.
        /// </summary>
        private CancellationTokenSource _clockCts;
        /// <summary>
        /// Set by ApplyInfoCell; the countdown loop writes the rotation text only while this is
        /// true.
        /// </summary>
        private bool _showClock;

        /// <summary>
        /// Confirm-button and panel sprites for the exchange popup, indexed by the item's tab;
        /// _spriteExchangeOkOff is used when coins are short.
        /// </summary>
        [SerializeField] private Sprite[] _spriteExchangePanel;
        [SerializeField] private Sprite[] _spriteExchangeOk;
        [SerializeField] private Sprite _spriteExchangeOkOff;
        [SerializeField] private TabSprite[] _exchangeLayers;

        private GameObject _exchangePopup, _exchangeQtyRow;
        private Image _imgExchangePanel, _imgExchangeIcon, _imgExchangeConfirm;
        private Text _txtExchangeNeed, _txtExchangeName, _txtExchangeEach, _txtExchangeLimit;
        private Text _txtExchangeQty, _txtExchangeTotal, _txtExchangeOwned, _txtExchangeNote;
        private Text _txtExchangeMinus, _txtExchangePlus, _txtExchangeConfirm;
        /// <summary>
        /// Item in the open exchange popup; null means the popup is closed, and the refresh and
        /// count methods return early in that case.
        /// </summary>
        private SocietiesShopItemInfo _exchangeInfo;
        /// <summary>
        /// Quantity chosen in the popup, kept between 1 and ExchangeMax by the clamp in
        /// RefreshExchange.
        /// </summary>
        private int _exchangeCount = 1;

        /// <summary>
        /// Maps a shelf ID to the bought count the server reported. The scrolls receive this same
        /// instance, so entries written in OnBuyDone reach them without copying. It is cleared on
        /// open and when the shelf changes.
        /// </summary>
        private readonly Dictionary<long, int> _boughtMap = new Dictionary<long, int>();
        /// <summary>
        /// Realtime until which buy clicks and confirms are ignored. It is set to now plus
        /// BuyInFlightTimeout when a buy is sent and reset to 0 by every result handler, so if no
        /// reply comes, input reopens after five seconds.
        /// </summary>
        private float _buyLockUntil;
        private const float BuyInFlightTimeout = 5f;
        private static readonly Color ExchangeInk = new Color32(53, 53, 53, 255);
        private static readonly Color ExchangeDisabled = new Color32(139, 156, 148, 255);
        private static readonly Color ExchangeMuted = new Color32(102, 124, 124, 255);
        private static readonly Color ExchangeWarn = new Color32(191, 98, 93, 255);
        /// <summary>
        /// FallbackSectionsHeight is used when _sectionsRect is missing; SectionSpacing separates
        /// the two sections; SectionHeadHeight is taken off a section's height to size its scroll.
        /// </summary>
        private const float FallbackSectionsHeight = 1355f;
        private const float SectionSpacing = 24f;
        private const float SectionHeadHeight = 85f;

        /// <summary>
        /// Static flags that other code can read to learn whether the shop or its exchange popup is
        /// showing.
        /// </summary>
        public static bool IsOpened { get; private set; }
        public static bool IsExchangeOpened { get; private set; }

        /// <summary>
        /// Sends each shop event type to its handler; any other type is ignored.
        /// </summary>
        public void OnEventTrigger(SocietiesShopEvent events)
        {
            switch (events.Type)
            {
                case SocietiesShopEventType.OpenShop:
                    OpenWithInfo(events.MyInfo, events.Tab);
                    break;
                case SocietiesShopEventType.CloseShop:
                    HideCanvas();
                    break;
                case SocietiesShopEventType.SetShopList:
                    SetSnapshot(events.ShopList);
                    break;
                case SocietiesShopEventType.SetShopBuy:
                    OnBuyDone(events.ShopBuy);
                    break;
                case SocietiesShopEventType.ShelfChanged:
                    OnShelfChanged();
                    break;
                case SocietiesShopEventType.BuyFailed:
                    OnBuyFailed(events.ShopBuy);
                    break;
                case SocietiesShopEventType.CloseExchange:
                    CloseExchange();
                    break;
            }
        }

        /// <summary>
        /// A SetMyInfo event carrying null keeps the stored info. Closing the club info also hides
        /// the shop.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.SetMyInfo:
                    if (events.MyInfo != null) _myInfo = events.MyInfo;
                    break;
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Ignored while the canvas is hidden. Otherwise it updates the coin label, the
        /// affordability state in both scrolls, and the popup if one is open.
        /// </summary>
        public void OnEventTrigger(WalletEvent events)
        {
            if (!IsShow) return;
            RefreshCoin();
            RefreshShelfCoinState();
            if (_exchangeInfo != null) RefreshExchange();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.Removed) HideCanvas();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        /// <summary>
        /// Closes the popup and stops the clock before hiding, so no countdown keeps writing to
        /// hidden text. InitializeData also calls this, so the canvas starts hidden.
        /// </summary>
        public override void HideCanvas()
        {
            CloseExchange();
            StopClock();
            base.HideCanvas();
            IsOpened = false;
        }

        /// <summary>
        /// True only when a skin-acquire return is valid and its destination is League.
        /// </summary>
        public static bool IsSkinAcquireReturnPending
        {
            get
            {
                return Singleton<CacheData>.Inst.SkinAcquireReturn.IsValid
                       && Singleton<CacheData>.Inst.SkinAcquireReturn.Destination == LobbyTarget.League;
            }
        }

        /// <summary>
        /// While a return to League is pending, closing runs the full exit path instead of just
        /// hiding this canvas.
        /// </summary>
        private void OnClickClose()
        {
            if (IsSkinAcquireReturnPending) { CloseClubForSkinAcquireReturn(); return; }
            HideCanvas();
        }

        /// <summary>
        /// First closes the club info and the shop through events; the shop's own listener then
        /// hides the canvas. After that, and only if the return is still valid, it restores the
        /// lobby music, navigates to the lobby and records the lobby position.
        /// </summary>
        public static void CloseClubForSkinAcquireReturn()
        {
            SocietiesEvent.Trigger(SocietiesEventType.CloseInfo);
            SocietiesShopEvent.Trigger(SocietiesShopEventType.CloseShop);
            if (!Singleton<CacheData>.Inst.SkinAcquireReturn.IsValid) return;
            SocietiesBgm.RestoreLobby();
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
        }

        /// <summary>
        /// Resolves every node by name. A missing node leaves its field null, and the setter
        /// helpers check for null. The lists are cleared before they are filled, so running this
        /// again does not duplicate entries.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtRotate = SelectText("txt_ShopRotate");
            _txtCoin = SelectText("txt_ShopCoin");
            _txtHint = SelectText("txt_ShopHint");
            _txtEmpty = SelectText("txt_ShopEmpty");
            _txtInfoLabel = SelectText("txt_ShopInfoLabel");
            _txtCoinName = SelectText("txt_ShopCoinName");
            _txtEmptySub = SelectText("txt_ShopEmptySub");
            _emptyPanel = Select("obj_ShopEmpty");
            _coinIcon = Select("img_ShopCoinIcon");
            _clockIcon = Select("img_ShopClock");

            _imgArt = Select("img_ShopArt")?.GetComponent<Image>();
            _imgFooter = Select("img_bottomBar")?.GetComponent<Image>();
            _imgBleed = Select("img_BG")?.GetComponent<Image>();

            _tabButtons.Clear();
            _tabLabels.Clear();
            // Button i and label i are looked up with the same index, so both lists line up with
            // the tab values.
            for (var i = 0; i < TabCount; i++)
            {
                _tabButtons.Add(Select($"btn_ShopTab_{i}")?.GetComponent<Image>());
                _tabLabels.Add(SelectText($"txt_ShopTab_{i}"));
            }

            _headLines.Clear();
            _headLines.Add(Select("img_ShopFixedHeadLine")?.GetComponent<Image>());
            _headLines.Add(Select("img_ShopRotateHeadLine")?.GetComponent<Image>());

            _fixedBlock = Select("ShopFixedBlock");
            _rotateBlock = Select("ShopRotateBlock");
            _fixedScroll = Select("LoopVerticalScrollFixed")?.GetComponent<SocietiesShopLoopScrollInitialize>();
            _rotateScroll = Select("LoopVerticalScrollRotate")?.GetComponent<SocietiesShopLoopScrollInitialize>();

            _fixedBlockRect = _fixedBlock?.GetComponent<RectTransform>();
            _rotateBlockRect = _rotateBlock?.GetComponent<RectTransform>();
            _fixedScrollRect = _fixedScroll?.GetComponent<RectTransform>();
            _rotateScrollRect = _rotateScroll?.GetComponent<RectTransform>();
            _sectionsRect = Select("ShopSections")?.GetComponent<RectTransform>();

            _exchangePopup = Select("ExchangePopup");
            _exchangeQtyRow = Select("ExchangeQtyRow");
            _imgExchangePanel = Select("img_ExchangePanel")?.GetComponent<Image>();
            _imgExchangeIcon = Select("img_ExchangeIcon")?.GetComponent<Image>();
            _imgExchangeConfirm = Select("btn_ExchangeConfirm")?.GetComponent<Image>();
            _txtExchangeNeed = SelectText("txt_ExchangeNeed");
            _txtExchangeName = SelectText("txt_ExchangeName");
            _txtExchangeEach = SelectText("txt_ExchangeEach");
            _txtExchangeLimit = SelectText("txt_ExchangeLimit");
            _txtExchangeQty = SelectText("txt_ExchangeQty");
            _txtExchangeTotal = SelectText("txt_ExchangeTotal");
            _txtExchangeOwned = SelectText("txt_ExchangeOwned");
            _txtExchangeNote = SelectText("txt_ExchangeNote");
            _txtExchangeMinus = SelectText("txt_ExchangeMinus");
            _txtExchangePlus = SelectText("txt_ExchangePlus");
            _txtExchangeConfirm = SelectText("txt_ExchangeConfirm");

            // The scrolls are wired last because InitScroll needs the scroll fields looked up
            // above.
            InitScroll(_fixedScroll);
            InitScroll(_rotateScroll);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView", OnClickClose, SoundType.Cancel);
            // Each lambda captures the per-iteration tab local, not the shared loop variable i, so
            // each button switches to its own tab.
            for (var i = 0; i < TabCount; i++)
            {
                var tab = (SocietiesShopTab)i;
                BindClick($"btn_ShopTab_{i}", () => SwitchTab(tab));
            }

            BindClick("txt_ShopHint", OpenShopInfo);
            BindClick("img_ExchangeScrim", CloseExchange, SoundType.Cancel);
            BindClick("btn_ExchangeCancel", CloseExchange, SoundType.Cancel);
            // Minus and plus pass the current count minus or plus one; ChangeExchangeCount clamps
            // it, so minus at 1 stays at 1.
            BindClick("btn_ExchangeMinus", () => ChangeExchangeCount(_exchangeCount - 1));
            BindClick("btn_ExchangePlus", () => ChangeExchangeCount(_exchangeCount + 1));
            BindClick("btn_ExchangeMax", () => ChangeExchangeCount(ExchangeMax));
            BindClick("btn_ExchangeConfirm", ConfirmExchange);
            BindClick("img_ExchangeIcon", OnClickExchangeIcon);

            // Adds a scale effect to the exchange icon, which is also clickable through the
            // binding above.
            Select("img_ExchangeIcon").GetOrAddComponent<ButtonScaleEffect>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<SocietiesShopEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<SocietiesShopEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        /// <summary>
        /// Fills the static and button texts once, then hides the canvas until an OpenShop event
        /// arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            ApplyStaticTexts();
            SetText(_txtExchangeConfirm, SocietiesShopDefine.ExchangeConfirmText);
            SetText(SelectText("txt_ExchangeCancel"), MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel));
            HideCanvas();
        }

        /// <summary>
        /// Gives the scroll the buy callback and the shared bought-count dictionary before it
        /// initializes; a missing scroll is skipped.
        /// </summary>
        private void InitScroll(SocietiesShopLoopScrollInitialize scroll)
        {
            if (scroll == null) return;
            scroll.OnClickBuy = OnClickBuy;
            scroll.BoughtMap = _boughtMap;
            scroll.Initialize();
        }

        /// <summary>
        /// Stores the info unless it is null and resets the bought counts. It restyles for the tab,
        /// shows the canvas, and renders with whatever snapshot is already held. Then it requests a
        /// fresh list, which SetSnapshot renders once it arrives, and asks for updated medal
        /// counts.
        /// </summary>
        private void OpenWithInfo(SocietiesMyInfo info, SocietiesShopTab tab)
        {
            if (info != null) _myInfo = info;
            _boughtMap.Clear();

            _tab = tab;
            RefreshTabLook();
            ApplyStaticTexts();

            ShowCanvas();
            RefreshShelves();
            RefreshCoin();

            SocietiesRefresh.ShopList();
            SendMedalRefresh();
        }

        /// <summary>
        /// Builds one request entry per club prize from its type and target ID and sends them
        /// tagged with the club source. Nothing is sent when the prize table is missing or empty.
        /// </summary>
        private static void SendMedalRefresh()
        {
            var source = Singleton<PrizeTable>.Inst?.ClubPrizesTypeItemDictionary;
            if (source == null || source.Count == 0) return;

            var list = new List<PrizesTypeItemInput>(source.Count);
            foreach (var pair in source)
                list.Add(new PrizesTypeItemInput { PrizeType = pair.Value.PrizeType, TargetID = pair.Value.TargetID });

            Singleton<ClientSend>.Inst.SelfPrizeType(list, SourceClub);
        }

        /// <summary>
        /// Sets the section heads, empty texts, tab labels and popup labels; it runs at init and on
        /// every open.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_ShopFixedHead"), SocietiesShopDefine.FixedHead);
            SetText(SelectText("txt_ShopRotateHead"), SocietiesShopDefine.RotateHead);
            SetText(_txtEmpty, SocietiesShopDefine.EmptyText);
            SetText(_txtEmptySub, SocietiesShopDefine.RaceLockedSubText);

            for (var i = 0; i < _tabLabels.Count; i++)
                SetText(_tabLabels[i], SocietiesShopDefine.TabLabelOf((SocietiesShopTab)i));

            SetText(SelectText("txt_ExchangeTitle"), SocietiesShopDefine.ExchangeQtyText);
            SetText(SelectText("txt_ExchangeQtyLabel"), SocietiesShopDefine.ExchangeQtyText);
            SetText(SelectText("txt_ExchangeOwnedLabel"), SocietiesShopDefine.ExchangeOwnedLabel);
            SetText(SelectText("txt_ExchangeTapClose"), SocietiesShopDefine.TapCloseText);
            CloseHintFlash.Attach(SelectText("txt_ExchangeTapClose"));
        }

        /// <summary>
        /// Re-clicking the current tab does nothing. A real switch re-filters the stored snapshot
        /// without asking the server again.
        /// </summary>
        private void SwitchTab(SocietiesShopTab tab)
        {
            if (_tab == tab) return;
            _tab = tab;
            RefreshTabLook();
            RefreshShelves();
            RefreshCoin();
        }

        /// <summary>
        /// Button i gets the picked sprite at index i when it is the current tab, otherwise the
        /// idle sprite at i. For example, on tab 1, button 0 shows idle[0] and button 1 shows
        /// picked[1].
        /// </summary>
        private void RefreshTabLook()
        {
            var picked = (int)_tab;
            for (var i = 0; i < _tabButtons.Count; i++)
                SetSprite(_tabButtons[i], SpriteAt(i == picked ? _spriteTabPicked : _spriteTabIdle, i));

            for (var i = 0; i < _tabLabels.Count; i++)
                if (_tabLabels[i] != null)
                    _tabLabels[i].color = i == picked ? TabInkPicked : TabInkIdle;

            ApplyTabLayers(_tabLayers, _tab);
            SetText(SelectText("txt_Title"), SocietiesShopDefine.TabLabelOf(_tab));

            // Club-only nodes are turned on for Club and off for Race.
            if (_clubOnly != null)
                foreach (var node in _clubOnly)
                    SetActive(node, _tab == SocietiesShopTab.Club);

            SetSprite(_imgArt, SpriteAt(_spriteArt, picked));
            SetSprite(_imgFooter, SpriteAt(_spriteFooter, picked));

            for (var i = 0; i < _headLines.Count; i++)
                SetSprite(_headLines[i], SpriteAt(_spriteHeadLine, picked));

            // The background tint uses RaceBleed for Race and ClubBleed for every other tab value.
            if (_imgBleed != null)
                _imgBleed.color = _tab == SocietiesShopTab.Race ? RaceBleed : ClubBleed;
        }

        /// <summary>
        /// Picks the Race or Club sprite for each layer; a null array is skipped.
        /// </summary>
        private static void ApplyTabLayers(TabSprite[] layers, SocietiesShopTab tab)
        {
            if (layers == null) return;
            foreach (var layer in layers)
                SetSprite(layer.Image, tab == SocietiesShopTab.Race ? layer.Race : layer.Club);
        }

        /// <summary>
        /// Returns null for a null array or an index out of range.
        /// </summary>
        private static Sprite SpriteAt(Sprite[] sprites, int index)
        {
            return sprites != null && index >= 0 && index < sprites.Length ? sprites[index] : null;
        }

        /// <summary>
        /// Assigns only when both the image and the sprite exist, so a null sprite keeps the
        /// current one.
        /// </summary>
        private static void SetSprite(Image image, Sprite sprite)
        {
            if (image != null && sprite != null) image.sprite = sprite;
        }

        /// <summary>
        /// True only when a snapshot exists and it says the race group shop can't be used; with no
        /// snapshot, Race is not locked.
        /// </summary>
        private bool RaceLocked => _snapshot != null && !_snapshot.CanUseRaceGroupShop;

        /// <summary>
        /// A null snapshot is ignored. A valid one is stored even while hidden, but rendering and
        /// the countdown restart only while shown.
        /// </summary>
        private void SetSnapshot(SocietiesShopListInfo snapshot)
        {
            if (snapshot == null) return;
            _snapshot = snapshot;
            if (!IsShow) return;
            RefreshShelves();
            RefreshCoin();
            StartClock();
        }

        /// <summary>
        /// Refreshes the unit name, the medal count for the current tab and the coin icon.
        /// </summary>
        private void RefreshCoin()
        {
            SetText(_txtCoinName, UnitName);
            SetText(_txtCoin, SocietiesShopDefine.CoinText(CoinOf(_tab)));
            ApplyCoinIcon();
        }

        /// <summary>
        /// Swaps the coin icon only when the image, the resource service and the sprite all exist.
        /// </summary>
        private void ApplyCoinIcon()
        {
            var target = _coinIcon != null ? _coinIcon.GetComponent<Image>() : null;
            if (target == null || Singleton<ResourceService>.Inst == null) return;

            var sprite = Singleton<ResourceService>.Inst.GetItem(SocietiesShopDefine.CoinIconKey(_tab));
            if (sprite != null) target.sprite = sprite;
        }

        /// <summary>
        /// A missing ItemTool gives -1, and the result is clamped at zero, so callers always get 0
        /// or more.
        /// </summary>
        private static long WalletCount(string prizeType)
        {
            var count = Singleton<ItemTool>.Inst != null
                ? Singleton<ItemTool>.Inst.GetItem(prizeType, CoinTargetID)
                : -1L;
            return count > 0 ? count : 0L;
        }

        /// <summary>
        /// Race reads the race medal and every other tab reads the club medal.
        /// </summary>
        private static long CoinOf(SocietiesShopTab tab)
        {
            return WalletCount(tab == SocietiesShopTab.Race ? "ClubRaceMedal"
                                                            : "ClubMedal");
        }

        /// <summary>
        /// Uses the item's own tab rather than the current tab, so price checks compare against the
        /// right medal.
        /// </summary>
        private static long CoinFor(SocietiesShopItemInfo info)
        {
            return CoinOf(SocietiesShopDefine.TabOf(info));
        }

        /// <summary>
        /// Takes the unit name from the first visible row, or falls back to the default coin name
        /// for the tab when nothing is shown.
        /// </summary>
        private string UnitName => _shownRows.Count > 0
            ? SocietiesShopDefine.UnitName(_shownRows[0])
            : (_tab == SocietiesShopTab.Race ? SocietiesShopDefine.RaceCoinName
                                             : SocietiesShopDefine.CoinName);

        /// <summary>
        /// Builds the fixed list by merging the local table rows with snapshot rows filtered by 1,
        /// and takes rotation rows filtered by 2. With no snapshot, the fixed list holds only the
        /// table rows.
        /// </summary>
        private void RefreshShelves()
        {
            var fixedRows = _snapshot?.List;
            var source = SocietiesShopTableSource.Merge(SocietiesShopTableSource.Build(),
                SocietiesShopDefine.Filter(fixedRows, 1));
            var rotation = SocietiesShopDefine.Filter(fixedRows, 2);

            // _rows keeps every row of both tabs before tab filtering or locking.
            _rows.Clear();
            _rows.AddRange(source);
            _rows.AddRange(rotation);

            // If Race is picked while locked, both lists become empty. Otherwise each list is
            // narrowed to the current tab.
            var locked = _tab == SocietiesShopTab.Race && RaceLocked;
            source = locked ? new List<SocietiesShopItemInfo>() : SocietiesShopDefine.FilterTab(source, _tab);
            rotation = locked ? new List<SocietiesShopItemInfo>() : SocietiesShopDefine.FilterTab(rotation, _tab);

            _shownRows.Clear();
            _shownRows.AddRange(source);
            _shownRows.AddRange(rotation);

            // Only non-empty sections are turned on and laid out; both scrolls are fed even when
            // empty.
            var fixedOn = source.Count > 0;
            var rotateOn = rotation.Count > 0;
            SetActive(_fixedBlock, fixedOn);
            SetActive(_rotateBlock, rotateOn);
            LayoutSections(fixedOn, rotateOn);
            FeedScroll(_fixedScroll, source);
            FeedScroll(_rotateScroll, rotation);

            // When both lists are empty the empty panel shows, with the locked text and its sub
            // text if Race is locked.
            var empty = source.Count == 0 && rotation.Count == 0;
            SetText(_txtEmpty, locked ? SocietiesShopDefine.RaceLockedText : SocietiesShopDefine.EmptyText);
            SetActive(_emptyPanel, empty);
            SetActive(_txtEmptySub != null ? _txtEmptySub.gameObject : null, locked);

            var hint = SocietiesShopDefine.InfoEntryText;
            SetText(_txtHint, hint);
            SetActive(_txtHint != null ? _txtHint.gameObject : null, true);

            ApplyInfoCell(rotateOn);
        }

        /// <summary>
        /// The countdown shows only on the Club tab with rotation rows; otherwise the info label
        /// shows per-tab text and the rotation text is cleared. The countdown is written at once so
        /// it is correct before the clock ticks.
        /// </summary>
        private void ApplyInfoCell(bool rotateOn)
        {
            _showClock = _tab == SocietiesShopTab.Club && rotateOn;
            _txtInfoLabel?.gameObject.SetActive(!_showClock);
            _clockIcon?.SetActive(_showClock);
            if (_showClock)
            {
                SetText(_txtRotate, SocietiesTimeText.FormatCountdown(RemainMs(_snapshot?.RotateTime ?? 0L)));
                return;
            }

            SetText(_txtInfoLabel, _tab == SocietiesShopTab.Race
                ? SocietiesShopDefine.InfoRaceLabel : SocietiesShopDefine.InfoClubLabel);
            SetText(_txtRotate, string.Empty);
        }

        private void OpenShopInfo()
        {
            CanvasSocietiesTip.ShowInfo(SocietiesShopDefine.InfoTitle, SocietiesShopDefine.HintOf(_tab), true);
        }

        /// <summary>
        /// Splits the available height between the active sections. For example, with 1000
        /// available and both on, each is (1000-24)/2 = 488 high: fixed at y 0, rotation at y -512,
        /// each scroll 403 high. With one section it fills 1000 at y 0; with none, nothing moves.
        /// </summary>
        private void LayoutSections(bool fixedOn, bool rotateOn)
        {
            var active = (fixedOn ? 1 : 0) + (rotateOn ? 1 : 0);
            if (active == 0) return;

            var available = _sectionsRect != null ? _sectionsRect.rect.height : FallbackSectionsHeight;
            var height = active == 2 ? (available - SectionSpacing) / 2f : available;
            var y = 0f;
            if (fixedOn)
            {
                PlaceSection(_fixedBlockRect, _fixedScrollRect, y, height);
                y -= height + SectionSpacing;
            }

            if (rotateOn) PlaceSection(_rotateBlockRect, _rotateScrollRect, y, height);
        }

        /// <summary>
        /// Keeps the block's x position and width, and sets its y and height. The scroll height is
        /// the section height minus the head, but never below zero.
        /// </summary>
        private static void PlaceSection(RectTransform block, RectTransform scroll, float y, float height)
        {
            if (block != null)
            {
                block.anchoredPosition = new Vector2(block.anchoredPosition.x, y);
                block.sizeDelta = new Vector2(block.sizeDelta.x, height);
            }

            if (scroll != null)
                scroll.sizeDelta = new Vector2(scroll.sizeDelta.x, Mathf.Max(0f, height - SectionHeadHeight));
        }

        /// <summary>
        /// Updates only the coin value and redraws the existing rows, without replacing the lists.
        /// </summary>
        private void RefreshShelfCoinState()
        {
            RefreshScrollCoin(_fixedScroll);
            RefreshScrollCoin(_rotateScroll);
        }

        private void RefreshScrollCoin(SocietiesShopLoopScrollInitialize scroll)
        {
            if (scroll == null) return;
            scroll.Coin = CoinOf(_tab);
            scroll.RefreshData();
        }

        /// <summary>
        /// Replaces the scroll's list. The coin value and bought counts are set first so the new
        /// rows render with them.
        /// </summary>
        private void FeedScroll(SocietiesShopLoopScrollInitialize scroll, List<SocietiesShopItemInfo> rows)
        {
            if (scroll == null) return;
            scroll.Coin = CoinOf(_tab);
            scroll.BoughtMap = _boughtMap;
            scroll.SetListBank(rows);
        }

        /// <summary>
        /// Returns without action when a buy is in flight. A sold-out item or too few coins shows a
        /// tip; otherwise the exchange popup opens.
        /// </summary>
        private void OnClickBuy(SocietiesShopItemInfo info)
        {
            if (info == null) return;
            if (Time.realtimeSinceStartup < _buyLockUntil) return;

            if (SocietiesShopDefine.IsSoldOut(info))
            {
                ShowTipText(SocietiesShopDefine.SoldOutText);
                return;
            }

            if (SocietiesShopDefine.IsCoinLack(info, CoinFor(info)))
            {
                ShowTipText(CoinLackText(info));
                return;
            }

            OpenExchange(info);
        }

        /// <summary>
        /// Does nothing if the popup node is missing. It resets the quantity to 1 and styles the
        /// panel by the item's tab, not the current one. The per-unit line uses Amount, but never
        /// less than 1.
        /// </summary>
        private void OpenExchange(SocietiesShopItemInfo info)
        {
            if (_exchangePopup == null) return;

            _exchangeInfo = info;
            _exchangeCount = 1;

            var tab = (int)SocietiesShopDefine.TabOf(info);
            SetSprite(_imgExchangePanel, SpriteAt(_spriteExchangePanel, tab));
            ApplyTabLayers(_exchangeLayers, (SocietiesShopTab)tab);
            SetText(_txtExchangeNeed, string.Format(SocietiesShopDefine.ExchangeNeedFormat, SocietiesShopDefine.UnitName(info)));
            ApplyExchangeIcon(info);
            SetText(_txtExchangeName, SocietiesShopDefine.DisplayName(info));
            SetText(_txtExchangeEach, string.Format(SocietiesShopDefine.ExchangeEachFormat,
                SocietiesShopDefine.TotalPriceLabel(Math.Max(1, info.Amount))));
            RefreshExchange();

            // The open flag and the activation come after the content is filled, so the popup
            // never shows stale values.
            IsExchangeOpened = true;
            _exchangePopup.SetActive(true);
        }

        /// <summary>
        /// Safe to call when already closed. Clearing _exchangeInfo makes wallet refreshes and
        /// count changes skip the popup.
        /// </summary>
        private void CloseExchange()
        {
            _exchangeInfo = null;
            IsExchangeOpened = false;
            SetActive(_exchangePopup, false);
        }

        /// <summary>
        /// Recalculated on every read from the item and its tab's medal count, so it follows wallet
        /// changes.
        /// </summary>
        private int ExchangeMax => SocietiesShopDefine.MaxBuyCountOf(_exchangeInfo, CoinFor(_exchangeInfo));

        /// <summary>
        /// Ignored while no popup is open; otherwise the count is clamped to 1 through ExchangeMax
        /// and redrawn.
        /// </summary>
        private void ChangeExchangeCount(int count)
        {
            if (_exchangeInfo == null) return;
            _exchangeCount = Mathf.Clamp(count, 1, ExchangeMax);
            RefreshExchange();
        }

        /// <summary>
        /// Re-clamps the count, then compares coins with price times count. For example, price 30,
        /// count 3 and 100 coins give a total of 90, which is enough, so the note shows 10 left.
        /// With 80 coins the note warns and the confirm button uses the off sprite.
        /// </summary>
        private void RefreshExchange()
        {
            var info = _exchangeInfo;
            if (info == null) return;

            var max = ExchangeMax;
            _exchangeCount = Mathf.Clamp(_exchangeCount, 1, max);
            var coin = CoinFor(info);
            var total = info.Price * _exchangeCount;
            var enough = coin >= total;

            // The quantity row shows only when more than one can be bought.
            SetActive(_exchangeQtyRow, max > 1);
            SetText(_txtExchangeQty, _exchangeCount.ToString());
            SetTextColor(_txtExchangeMinus, _exchangeCount > 1);
            SetTextColor(_txtExchangePlus, _exchangeCount < max);

            // Cosmetic items show the one-time text. Otherwise an item with LimitTotal above 0
            // shows its remaining count, or LimitLabel when LimitCount is negative, joined with
            // the weekly reset text.
            var cosmetic = SocietiesShopDefine.IsCosmetic(info);
            var limited = info.LimitTotal > 0;
            SetActive(_txtExchangeLimit != null ? _txtExchangeLimit.gameObject : null, cosmetic || limited);
            if (cosmetic) SetText(_txtExchangeLimit, SocietiesShopDefine.OneTimeLimitText);
            else if (limited)
            {
                var amount = info.LimitCount >= 0
                    ? string.Format(SocietiesShopDefine.ExchangeLimitFormat, info.LimitCount)
                    : SocietiesShopDefine.LimitLabel(info, -1);
                SetText(_txtExchangeLimit, amount + "・" + SocietiesShopDefine.WeeklyResetText);
            }
            SetText(_txtExchangeTotal, SocietiesShopDefine.TotalPriceLabel(total));
            SetText(_txtExchangeOwned, SocietiesShopDefine.CoinText(coin));

            var note = enough
                ? string.Format(SocietiesShopDefine.ExchangeAfterFormat, SocietiesShopDefine.CoinText(coin - total))
                : CoinLackText(info);

            SetText(_txtExchangeNote, note);
            if (_txtExchangeNote != null) _txtExchangeNote.color = enough ? ExchangeMuted : ExchangeWarn;

            SetSprite(_imgExchangeConfirm, enough ? SpriteAt(_spriteExchangeOk, (int)SocietiesShopDefine.TabOf(info)) : _spriteExchangeOkOff);
            SetTextColor(_txtExchangeConfirm, enough);
        }

        /// <summary>
        /// Looks up the icon by key and falls back to a name-based key. The callback and the direct
        /// check both enable the image only once it has a sprite, which covers a sprite that
        /// arrives at once or later.
        /// </summary>
        private void ApplyExchangeIcon(SocietiesShopItemInfo info)
        {
            if (_imgExchangeIcon == null || Singleton<ResourceService>.Inst == null) return;
            var item = Singleton<ResourceService>.Inst.GetItem(SocietiesShopDefine.IconKeyOf(info));
            if (item == null) item = Singleton<ResourceService>.Inst.GetItem(SocietiesShopDefine.IconKeyByName(SocietiesShopDefine.DisplayName(info)));
            Singleton<ResourceService>.Inst.SetSkinAvatarIcon(
                _imgExchangeIcon, SocietiesShopDefine.SkinIDOf(info), item,
                _ => _imgExchangeIcon.enabled = _imgExchangeIcon.sprite != null);
            _imgExchangeIcon.enabled = _imgExchangeIcon.sprite != null;
        }

        /// <summary>
        /// Opens the item info only when the item has a prize ID or its name is found in the item
        /// table.
        /// </summary>
        private void OnClickExchangeIcon()
        {
            var info = _exchangeInfo;
            if (info == null) return;

            var name = Singleton<ItemTable>.Inst?.FindDataByType(info.PrizeType, info.TargetID)?.ITEM_NAME;
            if (info.PrizeID == 0 && string.IsNullOrEmpty(name))
                return;

            Singleton<BaseCreate>.Inst.ShowItemInfo(info.PrizeID, name, null);
        }

        private static void SetTextColor(Text target, bool enabled)
        {
            if (target != null) target.color = enabled ? ExchangeInk : ExchangeDisabled;
        }

        /// <summary>
        /// Re-validates against _rows before sending. A vanished shelf closes the popup and
        /// refetches the list; sold-out or a locked Race page closes it with a tip. The count is
        /// re-clamped against the live row, and coins are re-checked at its current price, leaving
        /// the popup open if short.
        /// </summary>
        private void ConfirmExchange()
        {
            var info = _exchangeInfo;
            if (info == null || !IsShow) return;
            if (Time.realtimeSinceStartup < _buyLockUntil) return;

            var live = SocietiesShopDefine.Find(_rows, info.ShelfID);
            if (live == null)
            {
                CloseExchange();
                ShowTipText(SocietiesShopDefine.ShelfChangedText);
                SocietiesRefresh.ShopList();
                return;
            }

            if (SocietiesShopDefine.IsSoldOut(live))
            {
                CloseExchange();
                ShowTipText(SocietiesShopDefine.SoldOutText);
                return;
            }

            if (SocietiesShopDefine.TabOf(live) == SocietiesShopTab.Race && RaceLocked)
            {
                CloseExchange();
                ShowTipText(SocietiesShopDefine.RaceLockedText);
                return;
            }

            var count = Mathf.Clamp(_exchangeCount, 1, SocietiesShopDefine.MaxBuyCountOf(live, CoinFor(live)));
            if (CoinFor(live) < live.Price * count)
            {
                ShowTipText(CoinLackText(live));
                RefreshExchange();
                return;
            }

            // The popup closes and the lock is set before the request goes out, so repeated
            // confirms can't send twice.
            CloseExchange();
            _buyLockUntil = Time.realtimeSinceStartup + BuyInFlightTimeout;
            SocietiesRefresh.ShopBuy(live.ShelfID, count);
        }

        /// <summary>
        /// Race uses its own coin-lack text; every other tab uses the localized coin-lack string.
        /// </summary>
        private static string CoinLackText(SocietiesShopItemInfo info)
        {
            return SocietiesShopDefine.TabOf(info) == SocietiesShopTab.Race
                ? SocietiesShopDefine.RaceCoinLackText
                : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(SocietiesShopDefine.LocKeyCoinLack);
        }

        /// <summary>
        /// Releases the lock and records the bought count only when it is positive. A missing
        /// snapshot is created so SkinCoin can be stored. It refreshes club info, applies the
        /// awards and shows them, or a plain tip if none are shown, then refreshes medals. The UI
        /// refreshes only while shown.
        /// </summary>
        private void OnBuyDone(SocietiesShopBuyInfo info)
        {
            if (info == null) return;
            _buyLockUntil = 0f;

            if (info.BoughtCount > 0) _boughtMap[info.ShelfID] = info.BoughtCount;

            if (_snapshot == null) _snapshot = new SocietiesShopListInfo();
            _snapshot.SkinCoin = info.SkinCoin;
            SocietiesRefresh.Info();
            SocietiesAwardPlay.ApplyOwnedAmount(info.Awards);
            if (!SocietiesAwardPlay.ShowGetItem(info.Awards)) ShowTipText(SocietiesShopDefine.BuyDoneText);
            SendMedalRefresh();
            if (!IsShow) return;

            RefreshCoin();
            SocietiesRefresh.ShopList();
        }

        /// <summary>
        /// Releases the lock and shows a tip even while hidden. Bought counts are cleared and the
        /// list refetched only while shown.
        /// </summary>
        private void OnShelfChanged()
        {
            _buyLockUntil = 0f;
            ShowTipText(SocietiesShopDefine.ShelfChangedText);
            if (!IsShow) return;
            _boughtMap.Clear();
            SocietiesRefresh.ShopList();
        }

        /// <summary>
        /// Releases the lock, explains the error, and always refetches so the shelves match the
        /// server.
        /// </summary>
        private void OnBuyFailed(SocietiesShopBuyInfo info)
        {
            _buyLockUntil = 0f;
            ShowBuyErrorText(info);
            SocietiesRefresh.ShopList();
        }

        /// <summary>
        /// Judges the page by the failed shelf's tab, or by the current tab if the shelf is not
        /// found. Coin lack gets a per-page text; not-in-club gets a tip only on the Race page;
        /// other codes show nothing.
        /// </summary>
        private void ShowBuyErrorText(SocietiesShopBuyInfo info)
        {
            if (info == null) return;
            var live = SocietiesShopDefine.Find(_rows, info.ShelfID);
            var racePage = (live != null ? SocietiesShopDefine.TabOf(live) : _tab) == SocietiesShopTab.Race;

            if (info.e == SocietiesShopDefine.ErrCoinLack)
            {
                ShowTipText(racePage ? SocietiesShopDefine.RaceCoinLackText
                    : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(SocietiesShopDefine.LocKeyCoinLack));
                return;
            }

            if (info.e == SocietiesShopDefine.ErrNotInClub && racePage) ShowTipText(SocietiesShopDefine.RaceLeftClubBuyText);
        }

        /// <summary>
        /// Restarts the countdown, with none when there is no rotation time. Its token is linked to
        /// the destroy token, so destroying the canvas also stops it.
        /// </summary>
        private void StartClock()
        {
            StopClock();
            if (_snapshot == null || _snapshot.RotateTime <= 0L) return;

            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(_snapshot.RotateTime, _clockCts.Token).Forget();
        }

        private void StopClock()
        {
            if (_clockCts == null) return;
            _clockCts.Cancel();
            _clockCts.Dispose();
            _clockCts = null;
        }

        /// <summary>
        /// Each pass writes the remaining time if shown, exits once it reaches zero, and waits a
        /// second. A cancellation during the wait returns quietly, because
        /// SuppressCancellationThrow reports it as true.
        /// </summary>
        private async UniTaskVoid ClockAsync(long endTime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var remain = RemainMs(endTime);
                if (_showClock) SetText(_txtRotate, SocietiesTimeText.FormatCountdown(remain));
                if (remain <= 0) return;
                if (await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: token).SuppressCancellationThrow()) return;
            }
        }

        /// <summary>
        /// Example: an end of 10000 at server time 7000 gives 3000; at server time 12000 it gives
        /// 0. An end time of 0 or less always gives 0.
        /// </summary>
        private static long RemainMs(long endTime)
        {
            if (endTime <= 0) return 0;
            var remain = endTime - GetServerNow();
            return remain < 0 ? 0 : remain;
        }

        /// <summary>
        /// Returns 0 when no server timestamp service is registered.
        /// </summary>
        private static long GetServerNow()
        {
            return MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0;
        }

        private GameObject Select(string node) => Utilities.Select(RootTransformCache, transform, node);
        private Text SelectText(string node) => Select(node)?.GetComponent<Text>();

        /// <summary>
        /// Skips a missing node without error. It reuses or adds the click component and overwrites
        /// its sound and callback, so binding twice replaces the earlier handler.
        /// </summary>
        private void BindClick(string node,
            Action call,
            SoundType soundType = SoundType.ButtonClick)
        {
            var go = Select(node);
            if (go == null) return;

            var click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }

        /// <summary>
        /// Shows a fading tip through the tip event.
        /// </summary>
        private static void ShowTipText(string content)
        {
            TipEvent.Trigger(TipEventType.Fade, content);
        }
    }
}
