/*
 * Runs the club skill-exchange screen. It listens on the event bus for list, create, take, cancel,
 * slot-upgrade and club-info results. It keeps a local copy of the exchange orders and voucher
 * coins, and redraws the order list, slot counter, slot board and upgrade button from that copy. A
 * three-step create flow (wanted skill, offered skills, confirm) is held in fields and drawn
 * through the picker and confirm views. It ends in a create request that holds a pending slot
 * until the server replies. While the canvas is open, a one-second loop redraws countdowns.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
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
    /// Receives five event types. RegisterEvent subscribes to them and UnregisterEvent drops them,
    /// so handlers run only between those two calls.
    /// </summary>
    public class CanvasSocietiesExchange : BaseUIController,
        IEventListener<SocietiesNewsEvent>,
        IEventListener<BackEvent>,
        IEventListener<SocietiesNotifyEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<SocietiesBuildEvent>
    {
        /// <summary>
        /// Page root node. InitializeData activates it once, so showing and hiding happens on the
        /// canvas itself.
        /// </summary>
        private GameObject _exchangePage;
        private SocietiesExchangeLoopScrollInitialize _exchangeScroll;
        /// <summary>
        /// Used only when rows are kept in place: ApplyExchangeRows reads the first visible index
        /// from it and refills cells from there.
        /// </summary>
        private LoopScrollRect _exchangeLoopRect;
        /// <summary>
        /// Becomes true after the first SetListBank. Until then, a keep-scroll refresh falls back
        /// to a full rebind because no cells exist to refill.
        /// </summary>
        private bool _exRowsBound;
        /// <summary>
        /// One-shot flag. The notify handler sets it so the next list reply keeps the scroll
        /// position, and SetExchangeList clears it before the redraw.
        /// </summary>
        private bool _exKeepScrollOnNextList;
        /// <summary>
        /// Rows currently bound to the scroll view: the subset of _exchangeOrders for the selected
        /// tab. Its count before a redraw decides between a data refresh and a refill.
        /// </summary>
        private readonly List<SocietiesExchangeInfo> _exRows = new List<SocietiesExchangeInfo>();

        /// <summary>
        /// Orders from the last list reply, plus orders appended by OnExchangeCreated before the
        /// next reply. Cleared when the club changes.
        /// </summary>
        private readonly List<SocietiesExchangeInfo> _exchangeOrders = new List<SocietiesExchangeInfo>();
        /// <summary>
        /// Voucher counts per rarity. A list reply replaces it only when it carries a non-null coin
        /// object. Scroll cells read it through CoinProvider, and the take and confirm checks read
        /// it too.
        /// </summary>
        private SocietiesExchangeCoin _exchangeCoin = new SocietiesExchangeCoin();
        private GameObject _exchangeEmptyTip;
        private Text _txtCoinR;
        private Text _txtCoinSr;
        private Text _txtCoinSsr;
        private Image _imgStartExchange;
        private Text _txtExchangeSlotCount;
        /// <summary>
        /// False shows orders whose IsActionable is true, and true shows the rest as history.
        /// EnterExchange resets it to false.
        /// </summary>
        private bool _exShowHistory;
        private Text _txtExchangeHistory;
        private Text _txtExchangeEmpty;

        private GameObject _exCreateModal;
        private Text _txtExCreateTitle;
        private GameObject _exBackBtn;
        private Text _txtExBack;
        private GameObject _exNextBtn;
        private Text _txtExNext;

        /// <summary>
        /// Club whose orders are cached. It starts at 0, so the first open with a real club ID
        /// clears and redraws everything.
        /// </summary>
        private long _boundClubID;

        /// <summary>
        /// Rarity of the wanted skill in the create flow. Picking a want of a different rarity
        /// clears the offer list, so offers always share one rarity.
        /// </summary>
        private SocietiesSkillRarity _exRarity = SocietiesSkillRarity.SR;
        private readonly List<long> _exOfferSkillIDs = new List<long>();
        private long _exWantSkillID;
        /// <summary>
        /// False when every known offer on other players' open orders reports not selectable. Rows
        /// are then forced selectable instead of all appearing blocked.
        /// </summary>
        private bool _exOfferSelectableTrusted = true;

        /// <summary>
        /// The four step lists are filled together in CacheExchangeCreateNodes, so one index refers
        /// to the same step in each list.
        /// </summary>
        private readonly List<Image> _exStepChips = new List<Image>();
        private readonly List<Image> _exStepNoBoxes = new List<Image>();

        private readonly List<Text> _exStepNos = new List<Text>();
        private readonly List<Text> _exStepTexts = new List<Text>();

        /// <summary>
        /// Cancels the countdown loop. It is linked to the destroy token, so destroying the object
        /// also ends the loop.
        /// </summary>
        private System.Threading.CancellationTokenSource _exSlotClockCts;

        private static readonly Color SendBtnEnable = Color.white;
        private static readonly Color SendBtnDisable = new Color32(196, 200, 204, 255);

        private static readonly Color CoinChipNormal = new Color32(53, 53, 53, 255);
        private static readonly Color CoinChipOver = new Color32(216, 58, 58, 255);

        private static readonly Color StepPickedTxt = new Color32(53, 53, 53, 255);
        private static readonly Color StepIdleTxt = new Color32(102, 123, 133, 255);

        /// <summary>
        /// Create requests sent but not yet answered. They count as used slots, and the slot board
        /// shows them as pending cells. The created and failed replies decrement it without going
        /// below 0, and entering the screen or changing club resets it.
        /// </summary>
        private int _exPendingCreates;

        private readonly SocietiesUpgradeWindow _slotUpgradeWindow = new SocietiesUpgradeWindow();
        private SocietiesSlotUpgradeLayout _slotUpgradeLayout;

        private readonly SocietiesExchangeSlotBoard _slotBoard = new SocietiesExchangeSlotBoard();

        private readonly SocietiesExchangeTakeWindow _takeWindow = new SocietiesExchangeTakeWindow();

        /// <summary>
        /// Realtime of the last take request. float.MinValue means none is in flight. A taken or
        /// failed reply resets it; otherwise the lock ends after TakeInFlightTimeout seconds.
        /// </summary>
        private float _takeSentAt = float.MinValue;
        private const float TakeInFlightTimeout = 5f;

        private readonly SocietiesExchangePickerView _pickerView = new SocietiesExchangePickerView();

        private readonly SocietiesExchangeConfirmView _confirmView = new SocietiesExchangeConfirmView();

        /// <summary>
        /// Create-flow step: 1 picks the wanted skill, 2 the offered skills, 3 confirms.
        /// </summary>
        private int _exStep = 1;
        /// <summary>
        /// 0 lets SocietiesExchangePickDefine.DefaultCharacterID choose the character shown in the
        /// picker.
        /// </summary>
        private long _exPickCharacterID;
        private bool _exHideUnavailable = true;
        /// <summary>
        /// Filled with the player ID, so each account on a device keeps its own hide-unavailable
        /// setting.
        /// </summary>
        private const string PrefsHideUnavailable = "Exchange_HideUnavailable_{0}";

        /// <summary>
        /// True between ShowCanvas and HideCanvas. The countdown loop checks it after each tick and
        /// stops once it is false.
        /// </summary>
        public static bool IsOpened { get; private set; }


        [SerializeField] private Sprite _spriteUpgradeNormal;
        [SerializeField] private Sprite _spriteUpgradeDisabled;

        [SerializeField] private SocietiesExchangeSkin _exchangeSkin;
        private GameObject _btnSlotUpgrade;
        private GameObject _imgSlotUpgradeRedPoint;
        private RectTransform _rectExchangeHistory;
        /// <summary>
        /// Where the history tab sits when the upgrade button is shown. When the button is hidden,
        /// the tab moves to the button's own position in _historyPosNoUpgrade.
        /// </summary>
        private Vector2 _historyPosDefault;
        private Vector2 _historyPosNoUpgrade;
        private RectTransform _rectExchangeActiveTab;
        private Text _txtExchangeActiveTab;
        private Image _imgExchangeHistoryTab;
        private Image _imgExchangeActiveTab;
        private Sprite _tabSpriteOn;
        private Sprite _tabSpriteOff;
        /// <summary>
        /// Horizontal gap between the history tab and the cloned active tab, measured once from the
        /// scene layout.
        /// </summary>
        private float _tabSpacing;

        /// <summary>
        /// Dispatches server results. The list, create and take replies change cached data, and the
        /// open and close events show or hide the screen.
        /// </summary>
        public void OnEventTrigger(SocietiesNewsEvent events)
        {
            switch (events.Type)
            {
                case SocietiesNewsEventType.OpenExchange:
                    CacheData.Inst.SetNowPosition(NowPosition.Lobby);
                    // Runs before EnterExchange, so another club's cached orders are cleared
                    // before the new list request goes out.
                    ResetIfClubChanged();
                    ShowCanvas();
                    EnterExchange();
                    break;
                case SocietiesNewsEventType.CloseExchange:
                    HideForSwitch();
                    break;
                case SocietiesNewsEventType.SetExchangeList:
                    SetExchangeList(events.ExchangeList, events.ExchangeCoin);
                    break;
                case SocietiesNewsEventType.ExchangeTaken:
                    // The take reply arrived, so the in-flight lock is lifted at once instead of
                    // waiting for the timeout.
                    _takeSentAt = float.MinValue;
                    TipEvent.Trigger(TipEventType.Fade, TxtExchangeTakenSuccess);
                    break;
                case SocietiesNewsEventType.ExchangeTakeFailed:
                    _takeSentAt = float.MinValue;
                    break;
                case SocietiesNewsEventType.ExchangeCancelled:
                    TipEvent.Trigger(TipEventType.Fade, TxtExchangeCancelled);
                    break;
                case SocietiesNewsEventType.SetExchangeSkillPool:
                    SetExchangeSkillPool(events.Rarity, events.SkillPool);
                    break;
                case SocietiesNewsEventType.SkillPiecesRefreshed:
                    // Redraws rows with keepScroll so the visible position does not jump.
                    RefreshExchangeList(true);
                    break;
                case SocietiesNewsEventType.ExchangeCreated:
                    OnExchangeCreated(events.ExchangeCreated);
                    break;

                case SocietiesNewsEventType.ExchangeCreateFailed:
                    OnExchangeCreateFailed();
                    break;
            }
        }

        /// <summary>
        /// Only SetMyInfo matters here. The upgrade window is told about new data even while the
        /// screen is hidden, but the counters and buttons are redrawn only while it is shown.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            if (events.Type != SocietiesEventType.SetMyInfo) return;

            _slotUpgradeWindow.OnDataRefreshed();
            if (!IsShow) return;

            RefreshExchangeSlotState();
            RefreshSlotUpgradeButton();
            RefreshSlotUpgradeWindow();
        }

        /// <summary>
        /// Refreshes an already open upgrade window with the same arguments that OnClickSlotUpgrade
        /// opens it with. The three values (slots, fund, level) follow the label order bound in
        /// InitializeUIClickEvent.
        /// </summary>
        private void RefreshSlotUpgradeWindow()
        {
            var info = SocietiesCache.MyInfo;
            if (info == null) return;
            _slotUpgradeLayout?.SetContext(info.ExchangeSlots, info.ClubFund, info.Level);
            // The fund is formatted with "#,0" in the invariant culture, so 1234567 shows as
            // "1,234,567".
            _slotUpgradeWindow.Refresh(
                SocietiesUpgradeDefine.BuildSlot(info.ExchangeSlots, info.ExchangeSlotLevel, info.Level, info.ClubFund),
                new[]
                {
                    info.ExchangeSlots.ToString(),
                    info.ClubFund.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture),
                    info.Level.ToString()
                });
        }

        /// <summary>
        /// A failed upgrade unlocks the window. On success, a tip shows the new slot count (0 if
        /// the payload is missing), and an info refresh is requested. Its SetMyInfo reply then
        /// updates the counters through the SocietiesEvent handler.
        /// </summary>
        public void OnEventTrigger(SocietiesBuildEvent events)
        {
            if (events.Type == SocietiesBuildEventType.UpLvFailed)
            {
                _slotUpgradeWindow.OnSubmitFailed();
                return;
            }

            if (events.Type != SocietiesBuildEventType.UpLvSucceeded) return;

            var slots = events.ExchangeSlotUpLv != null ? events.ExchangeSlotUpLv.ExchangeSlots : 0;
            TipEvent.Trigger(TipEventType.Fade, SocietiesUpgradeDefine.SlotDoneText(slots));
            _slotUpgradeWindow.OnSubmitSucceeded();
            SocietiesRefresh.Info("SocietiesExchangeSlotUpLv");
        }

        /// <summary>
        /// Each back press closes only the topmost layer, in this order: cancel prompt, take
        /// window, upgrade window, create modal, slot board. The whole screen closes only when none
        /// of them is open.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseLeague) return;
            if (!IsShow) return;
            if (_slotBoard.IsCancelOpen)
            {
                _slotBoard.CloseCancel();
                return;
            }

            if (_takeWindow.IsOpen)
            {
                _takeWindow.Close();
                return;
            }

            if (_slotUpgradeWindow.IsOpen)
            {
                _slotUpgradeWindow.Close();
                return;
            }

            if (_exCreateModal != null && _exCreateModal.activeSelf)
            {
                CloseExchangeCreate();
                return;
            }

            if (_slotBoard.IsOpen)
            {
                _slotBoard.Close();
                return;
            }

            CloseView();
        }

        /// <summary>
        /// Only exchange-type notifications while the screen is shown trigger a reload. The flag
        /// keeps the scroll position when the new list arrives.
        /// </summary>
        public void OnEventTrigger(SocietiesNotifyEvent events)
        {
            if (events.Info == null) return;
            if (!SocietiesExchangeRedDot.IsExchangeType(events.Info.TypeEnum)) return;
            if (!IsShow) return;
            _exKeepScrollOnNextList = true;
            RequestExchangeList();
        }

        /// <summary>
        /// Caches the list and create-flow nodes before the click bindings run.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            CacheExchangeNodes();
            CacheExchangeCreateNodes();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView", CloseView, SoundType.Cancel);
            BindClick("img_NewsTopBanner", CloseView, SoundType.Cancel);
            BindClick("btn_StartExchange", OnClickStartExchange);
            BindClick(NodeBtnExchangeHistory, OnClickExchangeHistory);
            BindClick(NodeBtnSlotUpgrade, OnClickSlotUpgrade);

            // The upgrade button is cached before CacheHistoryButtonSlots, which reads its
            // position to lay out the tabs.
            _btnSlotUpgrade = Utilities.Select(RootTransformCache, transform, NodeBtnSlotUpgrade);
            _imgSlotUpgradeRedPoint = Utilities.Select(RootTransformCache, transform, NodeImgSlotUpgradeRedPoint);

            CacheHistoryButtonSlots();

            // With no skin assigned, the layout gets null sprite arrays instead of failing here.
            _slotUpgradeLayout = new SocietiesSlotUpgradeLayout(
                _exchangeSkin != null
                    ? new[] { _exchangeSkin.SlotUpChipOpen, _exchangeSkin.SlotUpChipNext, _exchangeSkin.SlotUpChipLocked }
                    : null,
                _exchangeSkin != null ? new[] { _exchangeSkin.SlotUpRowReady, _exchangeSkin.SlotUpRowLocked } : null);

            // The three labels are in the same order as the value arrays built in
            // OnClickSlotUpgrade and RefreshSlotUpgradeWindow.
            _slotUpgradeWindow.Bind(
                transform,
                () => SocietiesUpgradeDefine.SlotWindowTitle,
                () => new[]
                {
                    SocietiesReviewDefine.Localized("31223", "目前欄位"),
                    SocietiesReviewDefine.Localized("31307", "社團經費"),
                    SocietiesReviewDefine.Localized("658", "社團等級")
                },
                SendSlotUpLv,
                () => SocietiesRefresh.Info("SocietiesExchangeSlotUpLvTimeout"),
                _spriteUpgradeNormal,
                _spriteUpgradeDisabled,
                _slotUpgradeLayout);

            // Slot-board callbacks: an empty cell opens the create flow, cancel sends a cancel
            // request, and a locked cell tries the upgrade window.
            _slotBoard.Bind(transform, _exchangeSkin, OpenExchangeCreate, SendExchangeCancel,
                TryOpenSlotUpgradeWindow);

            _pickerView.Bind(transform, _exchangeSkin, OnPickExchangeCharacter, OnPickExchangeCard,
                OnToggleHideUnavailable, OnRemoveExchangeOffer);
            _takeWindow.Bind(transform, _exchangeSkin, SendExchangeTake);
            _confirmView.Bind(transform, _exchangeSkin, SendExchangeCreate, OnRemoveExchangeOffer, OnAddExchangeOffer);
            BindClick("btn_ExCreateClose", CloseExchangeCreate, SoundType.Cancel);
            BindClick("img_ExCreateMask", CloseExchangeCreate, SoundType.Cancel);
            BindClick("btn_ExBack", OnClickExchangeBack, SoundType.Cancel);
            BindClick("btn_ExNext", OnClickExchangeNext);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesNewsEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<SocietiesNotifyEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<SocietiesBuildEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesNotifyEvent>(this);
            EventMGR.UnSubscribe<SocietiesNewsEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<SocietiesBuildEvent>(this);
        }

        /// <summary>
        /// The screen starts hidden and opens only on the OpenExchange news event.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            if (_exchangePage != null) _exchangePage.SetActive(true);
            HideCanvas();
        }

        /// <summary>
        /// The close hint pushed here is popped by HideCanvas, so each show must be paired with a
        /// hide.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyStaticTexts();
            RefreshSlotUpgradeButton();
            IsOpened = true;
            SocietiesCloseHintStack.Push(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// Stops the countdown loop before hiding, so no tick runs against a hidden screen.
        /// </summary>
        public override void HideCanvas()
        {
            StopExchangeClock();
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// The list is wired only when the scroll node has the initializer, a cell prefab and a
        /// LoopScrollRect. Otherwise _exchangeScroll stays null, and ApplyExchangeRows stores rows
        /// without showing them.
        /// </summary>
        private void CacheExchangeNodes()
        {
            _exchangePage = Utilities.Select(RootTransformCache, transform, NodeExchangePage);
            _exchangeEmptyTip = Utilities.Select(RootTransformCache, transform, NodeExchangeEmpty);
            _txtCoinR = SelectText("txt_CoinChip_R");
            _txtCoinSr = SelectText("txt_CoinChip_SR");
            _txtCoinSsr = SelectText("txt_CoinChip_SSR");
            BindCoinChipInfo("img_CoinChip_R", SocietiesSkillRarity.R);
            BindCoinChipInfo("img_CoinChip_SR", SocietiesSkillRarity.SR);
            BindCoinChipInfo("img_CoinChip_SSR", SocietiesSkillRarity.SSR);
            _imgStartExchange = SelectImage("btn_StartExchange");
            _txtExchangeSlotCount = SelectText("txt_ExchangeSlotCount");
            _txtExchangeHistory = SelectText("txt_ExchangeHistory");
            _txtExchangeEmpty = SelectText(NodeExchangeEmpty);

            var scroll = Utilities.Select(RootTransformCache, transform, NodeExchangeScroll);
            var rows = scroll != null ? scroll.GetComponent<SocietiesExchangeLoopScrollInitialize>() : null;
            if (rows == null) return;
            if (rows.ExchangeItem == null || scroll.GetComponent<LoopScrollRect>() == null)
            {
                Debug.LogWarning("[CanvasSocietiesExchange] ExchangeLoopScroll 缺 LoopScrollRect 或 cell prefab，交換列表不會有內容。");
                return;
            }

            rows.Initialize();
            rows.OnActionClicked = OnClickExchangeAction;
            // The lambda reads the field at call time, so cells see the coin object that a later
            // list reply puts in.
            rows.CoinProvider = () => _exchangeCoin;
            _exchangeScroll = rows;
            _exchangeLoopRect = scroll.GetComponent<LoopScrollRect>();
        }

        /// <summary>
        /// Collects up to three step chips. A step whose chip image is missing is skipped in all
        /// four lists.
        /// </summary>
        private void CacheExchangeCreateNodes()
        {
            _exCreateModal = Utilities.Select(RootTransformCache, transform, NodeExCreateModal);
            _txtExCreateTitle = SelectText("txt_ExCreateTitle");
            _exBackBtn = Utilities.Select(RootTransformCache, transform, "btn_ExBack");
            _txtExBack = SelectText("txt_ExBack");
            _exNextBtn = Utilities.Select(RootTransformCache, transform, "btn_ExNext");
            _txtExNext = SelectText("txt_ExNext");

            _exStepChips.Clear();
            _exStepNoBoxes.Clear();
            _exStepNos.Clear();
            _exStepTexts.Clear();
            for (var i = 0; i < 3; i++)
            {
                var chip = SelectImage($"img_ExStep_{i}");
                if (chip == null) continue;
                _exStepChips.Add(chip);
                _exStepNoBoxes.Add(SelectImage($"img_ExStepNo_{i}"));
                _exStepNos.Add(SelectText($"txt_ExStepNo_{i}"));
                _exStepTexts.Add(SelectText($"txt_ExStep_{i}"));
            }
        }

        private Text SelectText(string node)
        {
            var go = Utilities.Select(RootTransformCache, transform, node);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private Image SelectImage(string node)
        {
            var go = Utilities.Select(RootTransformCache, transform, node);
            return go != null ? go.GetComponent<Image>() : null;
        }

        /// <summary>
        /// GetOrAddComponent means binding the same node twice replaces its handler instead of
        /// adding a second one. A missing node is skipped without error.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var go = Utilities.Select(RootTransformCache, transform, node);
            if (go == null) return;
            var click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Compares the current club with the cached one. On a change, it drops orders and pending
        /// creates and redraws the empty state before the next list reply.
        /// </summary>
        private void ResetIfClubChanged()
        {
            var acc = SocietiesDefine.MyClubID;
            if (_boundClubID == acc) return;
            _boundClubID = acc;
            _exchangeOrders.Clear();
            _exPendingCreates = 0;
            RefreshExchangeList(false);
            RefreshExchangeSlotState();
        }

        /// <summary>
        /// The screen always opens on the active tab, with no pending creates and scroll reset. It
        /// then requests data, starts the countdown and clears the exchange red dot.
        /// </summary>
        private void EnterExchange()
        {
            _exShowHistory = false;
            _exPendingCreates = 0;
            _exKeepScrollOnNextList = false;
            RequestExchangeList();
            StartExchangeClock();
            SocietiesExchangeRedDot.Clear();
        }

        private void OnClickExchangeHistory() => SelectExchangeTab(true);
        private void OnClickExchangeActiveTab() => SelectExchangeTab(false);

        /// <summary>
        /// Clicking the selected tab does nothing. Switching rebinds the list from the top.
        /// </summary>
        private void SelectExchangeTab(bool history)
        {
            if (_exShowHistory == history) return;
            _exShowHistory = history;
            RefreshExchangeList(false);
        }

        /// <summary>
        /// Labels are always set. Tab sprites change only when both the on and off sprites were
        /// found when the tab was created.
        /// </summary>
        private void RefreshExchangeHistoryButton()
        {
            SetText(_txtExchangeHistory, TxtExchangeTabHistory);
            SetText(_txtExchangeActiveTab, TxtExchangeTabActive);
            if (_tabSpriteOn == null || _tabSpriteOff == null) return;

            if (_imgExchangeHistoryTab != null)
                _imgExchangeHistoryTab.sprite = _exShowHistory ? _tabSpriteOn : _tabSpriteOff;

            if (_imgExchangeActiveTab != null)
                _imgExchangeActiveTab.sprite = _exShowHistory ? _tabSpriteOff : _tabSpriteOn;
        }

        /// <summary>
        /// The list reply comes back as a SetExchangeList news event, and the skill-piece refresh
        /// later arrives as SkillPiecesRefreshed.
        /// </summary>
        private void RequestExchangeList()
        {
            ClientSend.Inst.ClubExchangeList();
            SocietiesRefresh.SkillPieces("SocietiesExchangeList");
        }


        /// <summary>
        /// A null list empties the cache, and a null coin keeps the previous counts. The
        /// keep-scroll flag is read and cleared before the redraw, so one notification affects only
        /// one reply.
        /// </summary>
        private void SetExchangeList(List<SocietiesExchangeInfo> list, SocietiesExchangeCoin coin)
        {
            _exchangeOrders.Clear();
            if (list != null) _exchangeOrders.AddRange(list);
            if (coin != null) _exchangeCoin = coin;
            var keepScroll = _exKeepScrollOnNextList;
            _exKeepScrollOnNextList = false;
            RefreshExchangeList(keepScroll);
            RefreshExchangeCoin();
            RefreshExchangeSlotState();
        }

        /// <summary>
        /// Releases one pending slot. With a valid order ID, it appends the order locally as mine
        /// and active, so the board shows it before the next list reply. For example, 1 pending
        /// plus 1 open becomes 0 pending plus 2 open, so the used count stays at 2.
        /// </summary>
        private void OnExchangeCreated(SocietiesExchangeCreateInfo info)
        {
            TipEvent.Trigger(TipEventType.Fade, TxtExchangeCreated);
            if (_exPendingCreates > 0) _exPendingCreates--;
            // Without a usable order ID, only the counters and board are redrawn; the next list
            // reply brings the order.
            if (info == null || info.ExchangeOrderID <= 0)
            {
                RefreshExchangeSlotState();
                RefreshSlotBoard();
                return;
            }

            // CreateTime uses the server timestamp, or 0 if that service is missing. OrderRemainMs
            // falls back to CreateTime only when ExpireTime is not positive.
            _exchangeOrders.Add(new SocietiesExchangeInfo
            {
                ExchangeOrderID = info.ExchangeOrderID,
                WantSkillID = info.WantSkillID,
                OfferSkillID = info.OfferSkillID ?? new List<long>(),
                Rarity = (int)_exRarity,
                Status = "active",
                CreateTime = GeneralServiceLocator.Inst.GetService<Public.Tools.ServerTimeStamp>()?.GetTimeStamp() ?? 0L,
                ExpireTime = info.ExpireTime,
                IsMine = true
            });
            RefreshExchangeList(false);
            RefreshExchangeSlotState();
        }

        private void OnExchangeCreateFailed()
        {
            if (_exPendingCreates > 0) _exPendingCreates--;
            RefreshExchangeSlotState();
            RefreshSlotBoard();
        }


        /// <summary>
        /// The trust check runs first because it resets ForceOfferSelectable on other players' open
        /// orders before rows may be forced. The active tab keeps actionable orders and the history
        /// tab keeps the rest.
        /// </summary>
        private void RefreshExchangeList(bool keepScroll = false)
        {
            EvaluateOfferSelectableTrust();
            var rows = new List<SocietiesExchangeInfo>();
            for (var i = 0; i < _exchangeOrders.Count; i++)
            {
                var info = _exchangeOrders[i];
                if (info == null || info.IsActionable == _exShowHistory) continue;
                rows.Add(info);
            }

            if (!_exOfferSelectableTrusted)
            {
                for (var i = 0; i < rows.Count; i++) rows[i].ForceOfferSelectable = true;
            }

            ApplyExchangeRows(rows, keepScroll);

            if (_exchangeEmptyTip != null) _exchangeEmptyTip.SetActive(rows.Count == 0);
            // History shows a single empty line. The active tab shows a message plus a smaller
            // hint line through ExchangeEmptyFormat.
            if (rows.Count == 0 && _exShowHistory)
                SetText(_txtExchangeEmpty, TxtExchangeHistoryEmpty);
            else if (rows.Count == 0)
                SetText(_txtExchangeEmpty, string.Format(ExchangeEmptyFormat, TxtExchangeActiveEmpty, TxtExchangeActiveEmptyHint));
            RefreshExchangeHistoryButton();
            RefreshSlotBoard();
        }

        /// <summary>
        /// Chooses how to update the view. A full rebind resets scroll. Same count refreshes cell
        /// data in place. A changed count refills from the first visible index. For example, with
        /// keepScroll, going from 10 to 8 rows with first index 5 sets totalCount to 8 and refills
        /// from 5 with the same offset.
        /// </summary>
        private void ApplyExchangeRows(List<SocietiesExchangeInfo> rows, bool keepScroll)
        {
            var oldCount = _exRows.Count;
            _exRows.Clear();
            _exRows.AddRange(rows);
            if (_exchangeScroll == null) return;
            if (!keepScroll || !_exRowsBound || _exchangeLoopRect == null)
            {
                _exchangeScroll.SetListBank(_exRows);
                _exRowsBound = true;
                return;
            }

            if (oldCount == _exRows.Count)
            {
                _exchangeScroll.RefrashData();
                return;
            }

            var first = _exchangeLoopRect.GetFirstItem(out var delta);
            // If the first visible index is beyond the new row count, for example index 9 with 8
            // rows, refilling there would show nothing, so the list is rebound.
            if (_exRows.Count == 0 || first >= _exRows.Count)
            {
                _exchangeScroll.SetListBank(_exRows);
                return;
            }

            _exchangeLoopRect.totalCount = _exRows.Count;
            _exchangeLoopRect.RefillCells(Mathf.Max(0, first), delta);
        }

        /// <summary>
        /// Scans other players' open orders and stops at the first selectable offer. If none have
        /// offers, anyKnown stays false and the flag stays trusted. If two orders each have two
        /// offers and all four report not selectable, the flag becomes untrusted and every
        /// displayed row is forced selectable.
        /// </summary>
        private void EvaluateOfferSelectableTrust()
        {
            var anyKnown = false;
            var anySelectable = false;
            for (var i = 0; i < _exchangeOrders.Count; i++)
            {
                var info = _exchangeOrders[i];
                if (info == null || info.IsMine || !info.IsOpen) continue;
                info.ForceOfferSelectable = false;
                for (int j = 0; info.OfferSkillID != null && j < info.OfferSkillID.Count; j++)
                {
                    anyKnown = true;
                    if (info.IsOfferSelectableRaw(j))
                    {
                        anySelectable = true;
                        break;
                    }
                }

                if (anySelectable) break;
            }

            _exOfferSelectableTrusted = anySelectable || !anyKnown;
        }

        /// <summary>
        /// Used slots include pending creates, so the start button greys out as soon as a request
        /// is sent. For example, 2 open plus 1 pending against 3 slots shows 3 / 3.
        /// </summary>
        private void RefreshExchangeSlotState()
        {
            var used = MyOpenOrderCount;
            var max = ExchangeSlotMax;
            SetText(_txtExchangeSlotCount, string.Format(TxtExchangeSlotCount, used, max));
            if (_imgStartExchange != null)
                _imgStartExchange.color = used >= max ? SendBtnDisable : SendBtnEnable;
        }


        /// <summary>
        /// The upgrade button shows only for vice leaders and above. When it is hidden, the history
        /// tab moves into its place, and the active tab always follows at _tabSpacing to the right.
        /// </summary>
        private void RefreshSlotUpgradeButton()
        {
            var isLeader = SocietiesCache.MyInfo != null && SocietiesCache.MyInfo.MyRole >= SocietiesRole.ViceLeader;
            if (_btnSlotUpgrade == null) return;
            if (_btnSlotUpgrade.activeSelf != isLeader) _btnSlotUpgrade.SetActive(isLeader);

            if (_rectExchangeHistory != null)
                _rectExchangeHistory.anchoredPosition = isLeader ? _historyPosDefault : _historyPosNoUpgrade;
            if (_rectExchangeHistory != null && _rectExchangeActiveTab != null)
                _rectExchangeActiveTab.anchoredPosition =
                    _rectExchangeHistory.anchoredPosition + new Vector2(_tabSpacing, 0f);

            if (_imgSlotUpgradeRedPoint != null)
                _imgSlotUpgradeRedPoint.SetActive(SocietiesSlotUpgradeRedDot.HasDot);
        }

        /// <summary>
        /// Measures the tab layout from the scene. If the history tab is at x 300 and the upgrade
        /// button at x 180, the spacing is 120. The active tab then sits at x 420 for leaders and
        /// at x 300 for others, where history moves to 180.
        /// </summary>
        private void CacheHistoryButtonSlots()
        {
            var node = Utilities.Select(RootTransformCache, transform, NodeBtnExchangeHistory);
            _rectExchangeHistory = node != null ? node.transform as RectTransform : null;
            var rectUpgrade = _btnSlotUpgrade != null ? _btnSlotUpgrade.transform as RectTransform : null;
            if (_rectExchangeHistory == null || rectUpgrade == null) return;
            _historyPosDefault = _rectExchangeHistory.anchoredPosition;
            _historyPosNoUpgrade = rectUpgrade.anchoredPosition;
            _tabSpacing = _historyPosDefault.x - _historyPosNoUpgrade.x;
            CreateExchangeActiveTab(node);
        }

        /// <summary>
        /// Clones the history button once to make the active tab and places it right after history
        /// in sibling order. The history button's own sprite becomes the off sprite, and the start
        /// button's sprite becomes the on sprite.
        /// </summary>
        private void CreateExchangeActiveTab(GameObject history)
        {
            if (_rectExchangeActiveTab != null) return;
            _imgExchangeHistoryTab = history.GetComponent<Image>();
            _tabSpriteOff = _imgExchangeHistoryTab != null ? _imgExchangeHistoryTab.sprite : null;
            var start = SelectImage("btn_StartExchange");
            _tabSpriteOn = start != null ? start.sprite : null;
            var activeTab = UnityEngine.Object.Instantiate(history, history.transform.parent, false);
            activeTab.name = NodeBtnExchangeActiveTab;
            activeTab.transform.SetSiblingIndex(history.transform.GetSiblingIndex() + 1);
            _rectExchangeActiveTab = activeTab.transform as RectTransform;
            _imgExchangeActiveTab = activeTab.GetComponent<Image>();
            _txtExchangeActiveTab = activeTab.GetComponentInChildren<Text>(true);
            var click = activeTab.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = SoundType.ButtonClick;
            click.OnClickCall = OnClickExchangeActiveTab;
            _rectExchangeActiveTab.anchoredPosition =
                _rectExchangeHistory.anchoredPosition + new Vector2(_tabSpacing, 0f);
            RefreshExchangeHistoryButton();
        }

        /// <summary>
        /// The first click marks the upgrade red dot as seen and refreshes both this button and the
        /// lobby dot. The window then opens with current slots, fund and level.
        /// </summary>
        private void OnClickSlotUpgrade()
        {
            var info = SocietiesCache.MyInfo;
            if (info == null) return;

            if (!SocietiesSlotUpgradeRedDot.Seen)
            {
                SocietiesSlotUpgradeRedDot.MarkSeen();
                RefreshSlotUpgradeButton();
                SocietiesRoom.RefreshLobbyRedDot();
            }

            _slotUpgradeLayout?.SetContext(info.ExchangeSlots, info.ClubFund, info.Level);
            _slotUpgradeWindow.Open(
                SocietiesUpgradeDefine.BuildSlot(info.ExchangeSlots, info.ExchangeSlotLevel, info.Level, info.ClubFund),
                new[]
                {
                    info.ExchangeSlots.ToString(),
                    info.ClubFund.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture),
                    info.Level.ToString()
                });
        }

        /// <summary>
        /// Checks role, maximum level and fund cost on the client. Every failed check calls
        /// OnSubmitFailed, so the window is never left waiting for a reply that was never
        /// requested.
        /// </summary>
        private void SendSlotUpLv()
        {
            if (!IsShow) return;
            var info = SocietiesCache.MyInfo;
            if (info == null || info.MyRole < SocietiesRole.ViceLeader)
            {
                _slotUpgradeWindow.OnSubmitFailed();
                return;
            }

            var level = (int)info.ExchangeSlotLevel;
            var settings = ClubSettingTable.Inst;
            if (settings == null || level >= settings.ExchangeSlotMaxLevel)
            {
                _slotUpgradeWindow.OnSubmitFailed();
                return;
            }

            // The cost is that of the current level. For example, at level 1 the fund must be at
            // least GetExchangeSlotUpCost(1).
            if (info.ClubFund < (long)settings.GetExchangeSlotUpCost(level))
            {
                _slotUpgradeWindow.OnSubmitFailed();
                return;
            }

            ClientSend.Inst.ClubExchangeSlotUpLv();
        }

        /// <summary>
        /// Total cells on the slot board: default slots plus every upgrade level, or 5 when the
        /// settings table is missing.
        /// </summary>
        private static int SlotBoardCellCount
        {
            get
            {
                var settings = ClubSettingTable.Inst;
                return settings == null
                    ? 5
                    : settings.ExchangeSlotsDefault + settings.ExchangeSlotMaxLevel;
            }
        }

        /// <summary>
        /// Fills cells in order: open orders, pending creates, empty unlocked slots, locked slots.
        /// With 2 orders, 1 pending, 4 unlocked and 6 cells, cells 0 and 1 are filled, 2 is
        /// pending, 3 is empty, and 4 and 5 are locked. The cell count is never below the unlocked
        /// count.
        /// </summary>
        private SocietiesSlotBoardSnapshot BuildSlotBoardSnapshot()
        {
            var snapshot = new SocietiesSlotBoardSnapshot();
            var orders = MyOpenOrders;
            var unlocked = ExchangeSlotMax;
            var cells = Mathf.Max(SlotBoardCellCount, unlocked);
            var defaultSlots = ClubSettingTable.Inst?.ExchangeSlotsDefault ?? unlocked;
            snapshot.SlotMax = unlocked;
            snapshot.Used = MyOpenOrderCount;
            snapshot.LockedCount = Mathf.Max(0, cells - unlocked);
            for (var i = 0; i < cells; i++)
            {
                var cell = new SocietiesSlotCell();
                if (i < orders.Count)
                {
                    var order = orders[i];
                    var remainMs = OrderRemainMs(order);
                    cell.State = SocietiesSlotCellState.Filled;
                    cell.OrderID = order.OrderID;
                    cell.SkillID = FirstWantOf(order);
                    cell.Rarity = order.RarityEnum;
                    cell.Main = TxtSlotBoardView;
                    cell.Sub = OrderCountdown(remainMs);
                }
                else if (i < orders.Count + _exPendingCreates)
                {
                    cell.State = SocietiesSlotCellState.Pending;
                    cell.Main = TxtSlotPendingTip;
                }
                else if (i < unlocked)
                {
                    cell.State = SocietiesSlotCellState.Empty;
                    cell.Main = TxtSlotBoardEmpty;
                }
                else
                {
                    cell.State = SocietiesSlotCellState.Locked;
                    // The locked cell's upgrade index counts from the default slot count. With 3
                    // default slots, cell 4 asks for upgrade index 1.
                    cell.NeedClubLevel = ClubSettingTable.Inst?.GetExchangeSlotUpNeedClubLevel(i - defaultSlots) ?? 0;
                    cell.Main = string.Format(TxtSlotBoardLockLevel, cell.NeedClubLevel);
                }

                snapshot.Cells.Add(cell);
            }

            // Detail rows are built only for real orders; pending and empty cells have none.
            for (var i = 0; i < orders.Count; i++)
            {
                var info = orders[i];
                var want = FirstWantOf(info);
                var row = new SocietiesSlotRow
                {
                    OrderID = info.OrderID,
                    WantSkillID = want,
                    Want = SocietiesExchangeDefine.SkillName(want),
                    Rarity = info.RarityEnum,
                    Countdown = RowCountdown(OrderRemainMs(info)),
                };
                var offers = info.OfferSkillID;
                for (int j = 0; offers != null && j < offers.Count; j++) row.OfferSkillIDs.Add(offers[j]);
                snapshot.Rows.Add(row);
            }

            return snapshot;
        }

        /// <summary>
        /// Returns false for members below vice leader, so the slot board can tell the window did
        /// not open.
        /// </summary>
        private bool TryOpenSlotUpgradeWindow()
        {
            var info = SocietiesCache.MyInfo;
            if (info == null || info.MyRole < SocietiesRole.ViceLeader) return false;
            OnClickSlotUpgrade();
            return true;
        }


        /// <summary>
        /// Ignores repeat presses while a take is in flight and stamps the send time that starts
        /// the lock.
        /// </summary>
        private void SendExchangeTake(long orderID, long takeSkillID)
        {
            if (IsTakeInFlight) return;
            _takeSentAt = Time.realtimeSinceStartup;
            ClientSend.Inst.ClubExchangeTake(orderID, takeSkillID);
        }

        /// <summary>
        /// Sent at 100.0 s, it is still in flight at 103.0 s and free again after 105.0 s. With
        /// float.MinValue, the difference is huge, so it is never in flight.
        /// </summary>
        private bool IsTakeInFlight => Time.realtimeSinceStartup - _takeSentAt < TakeInFlightTimeout;

        private static void SendExchangeCancel(long orderID) => ClientSend.Inst.ClubExchangeCancel(orderID);


        private void RefreshSlotBoard() => _slotBoard.Refresh(BuildSlotBoardSnapshot());

        /// <summary>
        /// Counts pending creates as used, so rapid repeat creates cannot go past the slot limit
        /// before replies arrive.
        /// </summary>
        private int MyOpenOrderCount => MyOpenOrders.Count + _exPendingCreates;

        /// <summary>
        /// Uses the club's own slot count when it is positive, otherwise the table default, or 3
        /// without a table.
        /// </summary>
        private static int ExchangeSlotMax
        {
            get
            {
                var slots = SocietiesCache.MyInfo?.ExchangeSlots ?? 0L;
                if (slots > 0) return (int)slots;
                return ClubSettingTable.Inst?.ExchangeSlotsDefault ?? 3;
            }
        }


        private void RefreshExchangeCoin()
        {
            ApplyCoinChip(_txtCoinR, "R", _exchangeCoin.R);
            ApplyCoinChip(_txtCoinSr, "SR", _exchangeCoin.SR);
            ApplyCoinChip(_txtCoinSsr, "SSR", _exchangeCoin.SSR);
        }

        /// <summary>
        /// The rarity's integer value, as a string, is the item ID shown in the voucher info popup.
        /// </summary>
        private void BindCoinChipInfo(string nodeName, SocietiesSkillRarity rarity)
        {
            var go = Utilities.Select(RootTransformCache, transform, nodeName);
            if (go == null) return;
            var itemID = ((int)rarity).ToString();
            SocietiesAwardInfo.BindItemInfo(go,
                () => SocietiesAwardInfo.ShowItemInfo("ClubSkillExchangeVoucher", itemID, false));
        }

        /// <summary>
        /// Draws a smaller "x" before the number. The color switches to the over color whenever
        /// SocietiesExchangeCoin.IsOver reports the value as over.
        /// </summary>
        private static void ApplyCoinChip(Text target, string label, long value)
        {
            if (target == null) return;
            target.text = "<size=24>x</size>" + SocietiesExchangeCoin.ChipNumber(value);
            target.color = SocietiesExchangeCoin.IsOver(value) ? CoinChipOver : CoinChipNormal;
        }

        /// <summary>
        /// A closed order shows the order-closed error. The player's own order opens the slot
        /// board. Another player's order opens the take window, unless a take is still in flight.
        /// </summary>
        private void OnClickExchangeAction(SocietiesExchangeInfo info)
        {
            if (info == null) return;
            if (!info.IsActionable)
            {
                SocietiesErrorText.ShowIfError(ErrExchangeOrderClosed, "", false, "");
                return;
            }

            if (info.IsMine)
            {
                _slotBoard.Open(BuildSlotBoardSnapshot());
                return;
            }

            if (IsTakeInFlight) return;
            _takeWindow.Open(BuildTakeSnapshot(info));
        }

        /// <summary>
        /// The taker gives the order's wanted skill and picks one offered skill. An offer is
        /// selectable only when the taker has enough pieces and vouchers and the offer itself
        /// allows it. The blocked text follows that order: pieces first, then vouchers, then the
        /// offer.
        /// </summary>
        private SocietiesTakeSnapshot BuildTakeSnapshot(SocietiesExchangeInfo info)
        {
            var rarity = SocietiesExchangeDefine.WantRarity(info);
            var pieces = SocietiesExchangeDefine.PiecesPerTrade(rarity);
            var haveWant = SocietiesExchangeDefine.HasPiecesForTake(info);
            var haveBadge = SocietiesExchangeDefine.HasBadgeForTake(info, _exchangeCoin);
            var canTake = haveWant && haveBadge;
            var snapshot = new SocietiesTakeSnapshot
            {
                OrderID = info.OrderID,
                OwnerNick = info.OwnerNick ?? string.Empty,
                OwnerAvatar = info.OwnerAvatar ?? string.Empty,
                Rarity = rarity,
                GiveSkillID = info.WantSkillID,
                GiveName = SocietiesExchangeDefine.SkillName(info.WantSkillID),
                GivePieces = pieces,
                GiveOwned = SocietiesExchangeDefine.OwnedPieces(info.WantSkillID),
            };
            var offers = info.OfferSkillID;
            for (int i = 0; offers != null && i < offers.Count; i++)
            {
                var selectable = info.IsOfferSelectable(i);
                var offer = new SocietiesTakeOffer
                {
                    SkillID = offers[i],
                    Name = SocietiesExchangeDefine.SkillName(offers[i]),
                    Pieces = pieces,
                    Owned = SocietiesExchangeDefine.OwnedPieces(offers[i]),
                    Selectable = canTake && selectable,
                };
                if (!haveWant)
                {
                    // For example, a skill named A with 3 owned and 5 required pieces gets the
                    // piece-short text formatted with A, 3 and 5.
                    offer.BlockedText = string.Format(TxtTakePieceShort, snapshot.GiveName, snapshot.GiveOwned, pieces);
                }
                else if (!haveBadge)
                {
                    offer.BlockedText = TxtTakeBadgeShort;
                }
                else if (!selectable)
                {
                    offer.BlockedText = LocalizationMGR.Inst.GetLocalizedString(LocIdOfferNotSelectable);
                }

                snapshot.Offers.Add(offer);
            }

            return snapshot;
        }


        private void OnClickStartExchange() => _slotBoard.Open(BuildSlotBoardSnapshot());


        /// <summary>
        /// Refuses when used plus pending slots reach the maximum. Otherwise it resets every pick,
        /// loads the saved hide setting and opens at step 1.
        /// </summary>
        private void OpenExchangeCreate()
        {
            if (MyOpenOrderCount >= ExchangeSlotMax)
            {
                TipEvent.Trigger(TipEventType.Fade, string.Format(TxtExchangeSlotFull, ExchangeSlotMax));
                return;
            }

            _exStep = 1;
            _exRarity = SocietiesSkillRarity.SR;
            _exWantSkillID = 0;
            _exPickCharacterID = 0;
            _exOfferSkillIDs.Clear();
            _exHideUnavailable = LoadHideUnavailable();
            if (_exCreateModal != null) _exCreateModal.SetActive(true);
            if (_exCreateModal != null) SocietiesCloseHintStack.Push(SelectText(NodeExCreateCloseHint));
            RefreshExchangeStep();
        }

        /// <summary>
        /// Step 3 shows the confirm view and hides Next. Steps 1 and 2 show the picker. Back reads
        /// as return-to-slot on step 1 and previous-step after it.
        /// </summary>
        private void RefreshExchangeStep()
        {
            var confirming = _exStep == 3;

            SetText(_txtExCreateTitle, confirming ? TxtConfirmExchangeTitle : TxtCreateExchangeTitle);
            RefreshStepChips();
            if (_exBackBtn != null) _exBackBtn.SetActive(true);
            SetText(_txtExBack, _exStep <= 1 ? TxtExchangeBackToSlot : TxtExchangePrevStep);

            _pickerView.Show(!confirming);
            _confirmView.Show(confirming);
            if (_exNextBtn != null) _exNextBtn.SetActive(!confirming);

            if (confirming)
            {
                _confirmView.Render(BuildExchangeConfirmSnapshot());
                return;
            }

            RenderExchangePicker();
        }

        /// <summary>
        /// This only greys the button. OnClickExchangeNext repeats the same checks and shows a tip
        /// when they fail.
        /// </summary>
        private void RefreshNextButton()
        {
            if (_exNextBtn == null) return;
            var enable = _exStep == 1 ? _exWantSkillID != 0 : _exOfferSkillIDs.Count > 0;
            SocietiesDisabledMask.Apply(_exNextBtn.GetComponent<Image>(), !enable);
        }

        /// <summary>
        /// Only the current step's chip uses the on sprites. Its number is white and its label
        /// takes the picked color.
        /// </summary>
        private void RefreshStepChips()
        {
            var names = TxtExchangeStepNames;
            for (var i = 0; i < _exStepChips.Count; i++)
            {
                if (_exStepChips[i] == null) continue;
                var on = i == _exStep - 1;
                var chip = _exStepChips[i];
                chip.gameObject.SetActive(true);
                if (_exchangeSkin != null)
                {
                    var sprite = on ? _exchangeSkin.StepOn : _exchangeSkin.StepOff;
                    if (sprite != null) chip.sprite = sprite;
                    var numberBox = _exStepNoBoxes[i];
                    var numberSprite = on ? _exchangeSkin.StepNoOn : _exchangeSkin.StepNoOff;
                    if (numberBox != null && numberSprite != null) numberBox.sprite = numberSprite;
                }

                var number = _exStepNos[i];
                if (number != null)
                {
                    number.text = (i + 1).ToString();
                    number.color = on ? Color.white : StepPickedTxt;
                }

                var text = _exStepTexts[i];
                if (text == null) continue;
                text.text = i < names.Length ? names[i] : string.Empty;
                text.color = on ? StepPickedTxt : StepIdleTxt;
            }
        }

        /// <summary>
        /// Characters are built twice. The first list lets DefaultCharacterID settle a valid
        /// selection, and the second is rebuilt with that selection. The offer step excludes skills
        /// locked by the player's open orders and caps picks at MaxOfferCandidates.
        /// </summary>
        private void RenderExchangePicker()
        {
            var isOffer = _exStep == 2;
            var characters = SocietiesExchangePickDefine.BuildCharacters(_exPickCharacterID, isOffer);
            _exPickCharacterID = SocietiesExchangePickDefine.DefaultCharacterID(characters, _exPickCharacterID);
            characters = SocietiesExchangePickDefine.BuildCharacters(_exPickCharacterID, isOffer);

            var snapshot = isOffer
                ? SocietiesExchangePickDefine.BuildOffer(_exPickCharacterID, _exRarity, _exWantSkillID, _exOfferSkillIDs,
                    SocietiesExchangePickDefine.LockedByOrders(MyOpenOrders), SocietiesExchangeDefine.MaxOfferCandidates,
                    _exHideUnavailable)
                : SocietiesExchangePickDefine.BuildWant(_exPickCharacterID, _exWantSkillID, _exHideUnavailable);
            snapshot.Characters.AddRange(characters);

            var summary = new SocietiesExchangePickSummary
            {
                WantSkillID = _exWantSkillID,
                Rarity = _exRarity,
                Pieces = SocietiesExchangeDefine.PiecesPerTrade(_exRarity),
                MaxOffers = SocietiesExchangeDefine.MaxOfferCandidates,
            };
            summary.Offers.AddRange(_exOfferSkillIDs);
            _pickerView.Render(snapshot, isOffer, summary, _exHideUnavailable);
            SetText(_txtExNext, TxtExchangeNextStep);
            RefreshNextButton();
        }

        /// <summary>
        /// Saves immediately and redraws only when the value really changes.
        /// </summary>
        private void OnToggleHideUnavailable(bool value)
        {
            if (_exHideUnavailable == value) return;
            _exHideUnavailable = value;
            SaveHideUnavailable(value);
            RenderExchangePicker();
        }

        /// <summary>
        /// Uses 0 as the ID when there is no self info, so those cases share one key.
        /// </summary>
        private static string HideUnavailablePrefsKey()
        {
            var id = CacheData.Inst != null && CacheData.Inst.SelfInfo != null ? CacheData.Inst.SelfInfo.ID : 0;
            return string.Format(PrefsHideUnavailable, id);
        }

        /// <summary>
        /// A missing key reads as 1, so unavailable skills are hidden by default.
        /// </summary>
        private static bool LoadHideUnavailable()
        {
            return PlayerPrefs.GetInt(HideUnavailablePrefsKey(), 1) != 0;
        }

        private static void SaveHideUnavailable(bool value)
        {
            PlayerPrefs.SetInt(HideUnavailablePrefsKey(), value ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Picking the current character again skips the redraw.
        /// </summary>
        private void OnPickExchangeCharacter(long characterID)
        {
            if (_exPickCharacterID == characterID) return;
            _exPickCharacterID = characterID;
            RenderExchangePicker();
        }

        /// <summary>
        /// A blocked card shows its own toast ID, or the offer-full text when it has none. On step
        /// 1, tapping the chosen want clears it. A new want of another rarity clears all offers,
        /// and one of the same rarity is only removed from the offers.
        /// </summary>
        private void OnPickExchangeCard(SocietiesExchangeCard card)
        {
            if (card == null) return;
            if (card.State == SocietiesExchangeCardState.Blocked)
            {
                var toast = string.IsNullOrEmpty(card.BlockedToastID)
                    ? SocietiesExchangePickDefine.OfferFullText(SocietiesExchangeDefine.MaxOfferCandidates)
                    : LocalizationMGR.Inst.GetLocalizedString(card.BlockedToastID);
                if (!string.IsNullOrEmpty(toast)) TipEvent.Trigger(TipEventType.Fade, toast);
                return;
            }

            if (_exStep == 1)
            {
                _exWantSkillID = _exWantSkillID == card.SkillID ? 0 : card.SkillID;
                if (_exWantSkillID != 0)
                {
                    if (_exRarity != card.Rarity) _exOfferSkillIDs.Clear();
                    else _exOfferSkillIDs.Remove(_exWantSkillID);
                    _exRarity = card.Rarity;
                }

                RenderExchangePicker();
                return;
            }

            // On step 2 a tap toggles the skill: it is removed if already offered, otherwise
            // added.
            if (!_exOfferSkillIDs.Remove(card.SkillID)) _exOfferSkillIDs.Add(card.SkillID);
            RenderExchangePicker();
        }

        /// <summary>
        /// Called from both the picker and the confirm view. On step 3, removing the last offer
        /// sends the flow back to step 2, because a create needs at least one offer.
        /// </summary>
        private void OnRemoveExchangeOffer(long skillID)
        {
            if (!_exOfferSkillIDs.Remove(skillID)) return;
            if (_exStep == 2)
            {
                RenderExchangePicker();
                return;
            }

            if (_exOfferSkillIDs.Count == 0)
            {
                _exStep = 2;
                RefreshExchangeStep();
                return;
            }

            _confirmView.Render(BuildExchangeConfirmSnapshot());
        }

        /// <summary>
        /// Adding from the confirm view returns to the offer picker with the current picks kept.
        /// </summary>
        private void OnAddExchangeOffer()
        {
            _exStep = 2;
            RefreshExchangeStep();
        }

        /// <summary>
        /// Every offer uses the same piece count as the want, because all picks share _exRarity.
        /// </summary>
        private SocietiesExchangeConfirmSnapshot BuildExchangeConfirmSnapshot()
        {
            var pieces = SocietiesExchangeDefine.PiecesPerTrade(_exRarity);
            var snapshot = new SocietiesExchangeConfirmSnapshot
            {
                WantSkillID = _exWantSkillID,
                WantPieces = pieces,
                WantOwned = SocietiesExchangeDefine.OwnedPieces(_exWantSkillID),
                Rarity = _exRarity,
                BadgeCost = SocietiesExchangeDefine.BadgePerTrade(_exRarity),
                BadgeOwned = _exchangeCoin.Get(_exRarity),
                MaxOffers = SocietiesExchangeDefine.MaxOfferCandidates
            };
            for (var i = 0; i < _exOfferSkillIDs.Count; i++)
            {
                var skillID = _exOfferSkillIDs[i];
                snapshot.Offers.Add(new SocietiesExchangeConfirmOffer
                {
                    SkillID = skillID,
                    Owned = SocietiesExchangeDefine.OwnedPieces(skillID),
                    Pieces = pieces
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Resets only the step; OpenExchangeCreate clears the other picks on the next open.
        /// </summary>
        private void CloseExchangeCreate()
        {
            if (_exCreateModal != null) _exCreateModal.SetActive(false);
            SocietiesCloseHintStack.Pop(SelectText(NodeExCreateCloseHint));
            _pickerView.Show(false);
            _confirmView.Show(false);
            _exStep = 1;
        }


        private void SetExchangeSkillPool(int rarity, List<SocietiesExchangeSkillInfo> pool)
        {
        }


        /// <summary>
        /// Back from step 1 leaves the flow for the slot board. Stepping back to step 1 clears the
        /// character so the want picker chooses its default.
        /// </summary>
        private void OnClickExchangeBack()
        {
            if (_exStep <= 1)
            {
                CloseExchangeCreate();
                _slotBoard.Open(BuildSlotBoardSnapshot());
                return;
            }

            _exStep--;
            if (_exStep == 1) _exPickCharacterID = 0;
            RefreshExchangeStep();
        }

        /// <summary>
        /// Each step moves forward only when it has a pick; otherwise a tip names what is missing.
        /// Moving to step 2 clears the character so the offer picker chooses its default.
        /// </summary>
        private void OnClickExchangeNext()
        {
            if (_exStep == 1)
            {
                if (_exWantSkillID == 0)
                {
                    TipEvent.Trigger(TipEventType.Fade, TxtExchangePickWant);
                    return;
                }

                _exPickCharacterID = 0;
                _exStep = 2;
                RefreshExchangeStep();
                return;
            }

            if (_exStep == 2)
            {
                if (_exOfferSkillIDs.Count == 0)
                {
                    TipEvent.Trigger(TipEventType.Fade, TxtExchangePickOffer);
                    return;
                }

                _exStep = 3;
                RefreshExchangeStep();
            }
        }

        /// <summary>
        /// Repeats the slot and voucher checks before sending, because counts can change while the
        /// modal is open. The offer list is copied, so later edits to the picks do not touch the
        /// sent request.
        /// </summary>
        private void SendExchangeCreate()
        {
            if (_exWantSkillID == 0 || _exOfferSkillIDs.Count == 0) return;
            if (MyOpenOrderCount >= ExchangeSlotMax)
            {
                TipEvent.Trigger(TipEventType.Fade, string.Format(TxtExchangeSlotFull, ExchangeSlotMax));
                return;
            }

            if (_exchangeCoin.Get(_exRarity) < SocietiesExchangeDefine.BadgePerTrade(_exRarity))
            {
                SocietiesErrorText.ShowIfError(ErrExchangeCoinNotEnough, "", false, "");
                return;
            }

            var wantSkillID = _exWantSkillID;
            var offer = new List<long>(_exOfferSkillIDs);
            ClientSend.Inst.ClubExchangeCreate(wantSkillID, offer);
            // Incremented before the redraw, so the counter and the reopened board already show
            // the pending slot.
            _exPendingCreates++;
            CloseExchangeCreate();
            RefreshExchangeSlotState();
            _slotBoard.Open(BuildSlotBoardSnapshot());
        }

        /// <summary>
        /// A missing or zero setting gives 48. Otherwise it rounds to whole hours with a minimum of
        /// 1: 36.4 hours gives 36, and 0.3 hours gives 1.
        /// </summary>
        internal static int OrderExpireHours()
        {
            var hours = ClubSettingTable.Inst?.ExchangeOrderExpire.TotalHours ?? 0d;
            if (hours <= 0) return 48;
            return Mathf.Max(1, Mathf.RoundToInt((float)hours));
        }

        /// <summary>
        /// Builds a new list on every access, so callers can keep it without it changing under
        /// them.
        /// </summary>
        private List<SocietiesExchangeInfo> MyOpenOrders
        {
            get
            {
                var mine = new List<SocietiesExchangeInfo>();
                for (var i = 0; i < _exchangeOrders.Count; i++)
                {
                    var info = _exchangeOrders[i];
                    if (info != null && info.IsMine && info.IsOpen) mine.Add(info);
                }

                return mine;
            }
        }

        /// <summary>
        /// Returns 0 when the order or its want list is null or empty.
        /// </summary>
        private static long FirstWantOf(SocietiesExchangeInfo order)
        {
            var wants = order?.WantIDs;
            return wants != null && wants.Count > 0 ? wants[0] : 0L;
        }

        /// <summary>
        /// When ExpireTime is missing, expiry is computed from CreateTime plus the configured
        /// duration. With creation at 1,000,000 ms and 48 hours (172,800,000 ms), expiry is
        /// 173,800,000. At 173,000,000 the result is 800,000. Past expiry, or with no expiry at
        /// all, the result is 0.
        /// </summary>
        private static long OrderRemainMs(SocietiesExchangeInfo order)
        {
            if (order == null) return 0L;
            var expire = order.ExpireTime;
            if (expire <= 0 && order.CreateTime > 0)
            {
                var ms = ClubSettingTable.Inst?.ExchangeOrderExpire.TotalMilliseconds ?? 0d;
                if (ms > 0) expire = order.CreateTime + (long)ms;
            }

            if (expire <= 0) return 0L;
            var now = GeneralServiceLocator.Inst.GetService<Public.Tools.ServerTimeStamp>()?.GetTimeStamp() ?? 0L;
            var remain = expire - now;
            return remain > 0 ? remain : 0L;
        }


        /// <summary>
        /// Stops any previous loop first, so only one loop ticks at a time.
        /// </summary>
        private void StartExchangeClock()
        {
            StopExchangeClock();
            _exSlotClockCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ExchangeClockAsync(_exSlotClockCts.Token).Forget();
        }

        private void StopExchangeClock()
        {
            if (_exSlotClockCts == null) return;
            _exSlotClockCts.Cancel();
            _exSlotClockCts.Dispose();
            _exSlotClockCts = null;
        }

        /// <summary>
        /// Ticks once per second. It returns quietly on cancellation or when the screen has closed.
        /// The list cells and an open slot board get fresh countdowns.
        /// </summary>
        private async UniTaskVoid ExchangeClockAsync(System.Threading.CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: token).SuppressCancellationThrow())
                    return;

                if (!IsOpened) return;

                if (_exchangeScroll != null) _exchangeScroll.RefrashData();

                if (_slotBoard.IsOpen) _slotBoard.RefreshCountdown(BuildSlotBoardSnapshot());
            }
        }

        /// <summary>
        /// After hiding, the player stays put if the club info canvas is open. Otherwise the lobby
        /// music is restored and the player goes back to the lobby.
        /// </summary>
        private void CloseView()
        {
            HideForSwitch();

            if (CanvasSocietiesInfo.IsOpened) return;
            SocietiesBgm.RestoreLobby();
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Lobby, StoreTarget.None);
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
        }

        private void HideForSwitch()
        {
            CloseAllModals();
            HideCanvas();
        }

        /// <summary>
        /// Closes the create flow first, so its close hint is popped before the canvas pops its
        /// own.
        /// </summary>
        private void CloseAllModals()
        {
            CloseExchangeCreate();
            _slotBoard.Close();
            _takeWindow.Close();
            _slotUpgradeWindow.Close();
        }


        /// <summary>
        /// Runs on every show, so looked-up nodes and localized texts are read again each time.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText(NodePageTitle), TxtExchangeTitle);
            SetText(SelectText(NodeCloseHint), TxtCloseHint);
            SetText(SelectText("txt_UpgradeCloseHint"), TxtCloseHint);
            SetText(SelectText("txt_TakeCloseHint"), TxtCloseHint);
            SetText(SelectText(NodeExCreateCloseHint), TxtCloseHint);
            SetText(SelectText("txt_ExSlotUpgrade"), TxtSlotUpgrade);
            SetText(SelectText("txt_StartExchange"), TxtStartExchangeTitle);
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static string TxtStartExchangeTitle => SocietiesReviewDefine.Localized("31756", "發起");
        private static string TxtExchangeTitle => SocietiesReviewDefine.Localized("31706", "技能交換");
        private static string TxtCloseHint => SocietiesReviewDefine.Localized("825", "點擊空白處關閉");
        private static string TxtSlotUpgrade => SocietiesReviewDefine.Localized("67", "升級");
        private static string TxtExchangePickWant => SocietiesReviewDefine.Localized("31225", "請先選擇想取得的技能");
        private static string TxtExchangePickOffer => SocietiesReviewDefine.Localized("31226", "請選擇想換出的技能");
        private static string TxtSlotPendingTip => SocietiesReviewDefine.Localized("31227", "掛單建立中，等列表更新後才能再掛");
        private static string TxtSlotWaitSettle => SocietiesReviewDefine.Localized("31228", "這個掛單槽結算中，請稍後再試");

        private static string TxtExchangeSlotCount => SocietiesReviewDefine.Localized("31224", "我的掛單 {0} / {1}");
        private static string TxtExchangeTabHistory => SocietiesReviewDefine.Localized("31217", "紀錄");
        private static string TxtExchangeTabActive => SocietiesReviewDefine.Localized("685", "交換");
        private static string TxtExchangeActiveEmpty => SocietiesReviewDefine.Localized("757", "目前沒有交換掛單");
        private static string TxtExchangeActiveEmptyHint => SocietiesReviewDefine.Localized("31959", "點擊右上角「發起」建立第一筆交換");
        private static string TxtExchangeHistoryEmpty => SocietiesReviewDefine.Localized("31229", "目前沒有交換紀錄");
        private static string TxtExchangeNextStep => SocietiesReviewDefine.Localized("31745", "下一步");
        private static string[] TxtExchangeStepNames => new[]
        {
            SocietiesReviewDefine.Localized("31723", "我想要"),
            SocietiesReviewDefine.Localized("31724", "我能提供"),
            SocietiesReviewDefine.Localized("31744", "確認"),
        };
        private static string TxtCreateExchangeTitle => SocietiesReviewDefine.Localized("31751", "發起技能交換");
        private static string TxtConfirmExchangeTitle => SocietiesReviewDefine.Localized("31752", "確認技能交換");
        private static string TxtExchangeBackToSlot => SocietiesReviewDefine.Localized("31753", "返回掛單槽");
        private static string TxtExchangePrevStep => SocietiesReviewDefine.Localized("31754", "上一步");
        private static string TxtSlotBoardView => SocietiesReviewDefine.Localized("31755", "查看");
        private static string TxtSlotBoardEmpty => SocietiesReviewDefine.Localized("31756", "發起");
        private const string TxtSlotBoardLockLevel = "Lv.{0}";

        /// <summary>
        /// A zero or negative remaining time shows the settling text instead of a countdown.
        /// </summary>
        private static string OrderCountdown(long remainMs)
        {
            if (remainMs <= 0) return TxtSlotWaitSettle;
            return SocietiesTimeText.FormatCountdown(remainMs);
        }

        /// <summary>
        /// Same as OrderCountdown, but the countdown is wrapped in the remaining-time format for
        /// detail rows.
        /// </summary>
        private static string RowCountdown(long remainMs)
        {
            if (remainMs <= 0) return TxtSlotWaitSettle;
            return string.Format(TxtOrderRemain, SocietiesTimeText.FormatCountdown(remainMs));
        }

        private static string TxtOrderRemain => SocietiesReviewDefine.Localized("31248", "剩餘 {0}");
        private static string TxtExchangeSlotFull => SocietiesReviewDefine.Localized("31230", "掛單已達上限（{0} 張），請先等現有掛單成交或取消");
        private static string TxtExchangeCreated => SocietiesReviewDefine.Localized("31231", "已發起交換");
        private static string TxtTakeBadgeShort => LocalizationMGR.Inst.GetLocalizedString("695");
        private static string TxtTakePieceShort => SocietiesReviewDefine.Localized("31232", "『{0}』碎片不足（{1} / {2}）");
        private static string TxtConfirmCancelExchange => LocalizationMGR.Inst.GetLocalizedString("693");
        private static string TxtExchangeTakenSuccess => LocalizationMGR.Inst.GetLocalizedString("691");
        private static string TxtExchangeCancelled => LocalizationMGR.Inst.GetLocalizedString("759");
        /// <summary>
        /// Error codes passed to SocietiesErrorText.ShowIfError for a closed order and for too few
        /// vouchers.
        /// </summary>
        private const int ErrExchangeOrderClosed = 420402;
        private const int ErrExchangeCoinNotEnough = 420401;
        private const string CoinOverRichFormat = "<color=#D83A3A>{0}</color>";
        private const string ExchangeEmptyFormat = "{0}\n<size=30>{1}</size>";
        private const string NodeBtnSlotUpgrade = "btn_ExSlotUpgrade";
        private const string NodeImgSlotUpgradeRedPoint = "img_ExSlotUpgradeRedPoint";
        private const string NodeBtnExchangeHistory = "btn_ExchangeHistory";
        private const string NodeBtnExchangeActiveTab = "btn_ExchangeActiveTab";
        private const string NodeExchangePage = "ExchangePage";
        private const string NodeExchangeScroll = "ExchangeLoopScroll";
        private const string NodeExchangeEmpty = "txt_ExchangeEmpty";
        private const string NodeExCreateModal = "ExchangeCreateModal";
        private const string NodeCloseHint = "txt_CloseHint";
        private const string NodeExCreateCloseHint = "txt_ExCreateCloseHint";
        private const string NodePageTitle = "txt_ExchangePageTitle";
        private const string LocIdSkillNotEnough = "696";
        private const string LocIdOfferNotSelectable = "698";
        private const bool UseLocalSkillPool = false;
    }
}
