/*
 * Drives a reward popup that lists granted items in a pooled scroll grid, sizes its panel to the
 * number of rows, and plays a timed open animation with scrim, mask reveal, edge bands, title,
 * staggered item entrances and confetti. There are two ways to open it. An ItemEvent opens it
 * directly. The award queue first caches data on SetAwardsData, then on PlayAward sends recordRead
 * and waits for every ACK or a timeout, plays any character reveals, and only then shows the list.
 * Every opening path ends in SetAward, which merges and sorts the list, binds it, waits one frame
 * for layout and calls ShowCanvas. Closing, leaving gameplay and logout all go through
 * NotifyAwardClosed, which emits AwardEventType.Closed once per award opening so the queue can
 * advance. Counters on the recordRead and character waits make late async callbacks from an
 * earlier round do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Utility.Event;
using Utility.UI;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 獎勵 / 獲得道具彈窗。
    /// 標題 / 道具清單 / 關閉按鈕皆為此 prefab 的本地子物件，
    /// 開窗時在編輯器定位的 panel / title / slot 上播放展開、光帶與淡入動畫。
    /// </summary>
    public class CanvasItem : BaseUIController,
        IEventListener<ItemEvent>,
        IEventListener<BackEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<BaseService.BaseServiceEvent>,
        IEventListener<AwardEvent>,
        IEventListener<GetCharacterEvent>
    {
        /// <summary>
        /// Template for each item cell; handed to the scroll list controller, which creates and
        /// recycles the ItemActor instances from it.
        /// </summary>
        [SerializeField] private GameObject _prefab;
        private RectTransform _scrollContent;
        private RectTransform _item;
        private GameObject _scrollView;

        // 角色演出後接著領獎 ── 快取待領清單。
        private const string AwardGetCharacterKey = "AwardGetCharacter";
        /// <summary>
        /// Non-null only while a character reveal must finish before the list opens; the
        /// GetCharacterEvent Finish handler, the fallback path and NotifyAwardClosed each consume
        /// or clear it.
        /// </summary>
        private List<GetItemInfo> _awardItemsAfterCharacter;
        private string _awardTitleKeyAfterCharacter;
        /// <summary>
        /// Incremented on each PlayGetCharacters call; a reveal callback whose captured value no
        /// longer matches belongs to an older award and is ignored.
        /// </summary>
        private int _awardCharacterWaitVersion;

        // 開窗前先回 recordRead ACK ── 快取待領清單，等 ACK 全數回來才開窗。
        // 0 = 此次沒送 recordRead；>0 = 正在等回包。
        private int _pendingRecordReadAcks;
        /// <summary>
        /// readIDs still unconfirmed for the current wait; an ACK carrying IDs counts only if it
        /// removes at least one of them.
        /// </summary>
        private readonly HashSet<int> _pendingRecordReadIDs = new HashSet<int>();
        /// <summary>
        /// Non-null marks an active recordRead wait; the ACK handler, the timeout and
        /// FinishRecordReadWait all return early when it is null.
        /// </summary>
        private List<GetItemInfo> _awardItemsAfterRecordRead;
        private string _awardTitleKeyAfterRecordRead;
        /// <summary>
        /// Bumped when a wait starts and again on every cancel, so a timeout task started for an
        /// earlier wait sees a different value and exits.
        /// </summary>
        private int _recordReadWaitSeq;
        /// <summary>
        /// Seconds to wait for ACKs before the list is shown anyway; the delay ignores time scale.
        /// </summary>
        private const float RecordReadAckTimeoutSec = 10f;
        /// <summary>
        /// Title key from the latest SetAwardsData; PlayAward reads it once and clears it.
        /// </summary>
        private string _pendingAwardTitleKey;

        /// <summary>
        /// Names of the anchor objects found under the prefab and used as keys into _infoPoss;
        /// GetPos chooses among them by item count and index.
        /// </summary>
        private const string PosKey1 = "pos01";
        private const string PosKey2L = "pos02_01";
        private const string PosKey2R = "pos02_02";
        private const string PosKey3L = "pos03_01";
        private const string PosKey3M = "pos03_02";
        private const string PosKey3R = "pos03_03";

        /// <summary>
        /// Anchor lookup filled once in InitializeUI; HideCanvas also uses the single-item anchor
        /// as the info panel's reset position.
        /// </summary>
        private Dictionary<string, RectTransform> _infoPoss;

        /// <summary>
        /// Entry count after merging, set by SetAward; GetPos, the 16-item entrance cap and the
        /// confetti layers all read it.
        /// </summary>
        private int _count;
        /// <summary>
        /// Pooled list that creates cells from _prefab under _rectContent and calls BindItem for
        /// each entry shown.
        /// </summary>
        private ScrollListController<GetItemInfo, ItemActor> _itemList;
        /// <summary>
        /// Actors that already had their one-time setup in BindItem; later binds of the same actor
        /// only reset it for reuse.
        /// </summary>
        private readonly HashSet<ItemActor> _preparedActors = new HashSet<ItemActor>();
        /// <summary>
        /// Item transforms whose entrance tweens were started; used to kill those tweens and
        /// restore alpha and scale when the list changes, scrolls or closes.
        /// </summary>
        private readonly List<RectTransform> _itemTweenTargets = new List<RectTransform>();
        /// <summary>
        /// Scratch list reused by GetComponentsInChildren and cleared after each pass.
        /// </summary>
        private readonly List<ItemActor> _visibleActorBuffer = new List<ItemActor>();
        private const int ItemPoolStartSize = 0;
        
        private ItemInfo _itemInfo;
        
        /// <summary>
        /// Replaced on every SetAwardsData and swapped for an empty list by PlayAward, so each
        /// cached batch is played at most once.
        /// </summary>
        private List<GetAwardInfo> _pendingAwards = new List<GetAwardInfo>();

        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// When true, ShowCanvas skips the reward-appear sound; set by the silent ItemEvent and
        /// cleared by the other opening paths.
        /// </summary>
        private bool _silence = false;
        // 一次性：當前開啟抑制「點背景關閉」（金幣送禮為強制互動）。
        private bool _suppressBackgroundClose = false;

        private GameObject _btnConfirm;
        private RectTransform _rectContent;
        private Text txt_infoTitle;
        private LoopScrollRect _scrollRect;
        private RectTransform _scrollViewRect;
        private GridLayoutGroup _grid;
        private RectTransform _panelRect;
        private RectMask2D _panelMask;
        private RectTransform _titleRect;
        private CanvasGroup _titleGroup;
        private RectTransform _rectConfirm;
        private Text _txtConfirm;
        private Text _txtCloseHint;
        private Image _imgScrim;
        private RectTransform[] _topEdges;
        private RectTransform[] _bottomEdges;
        private float[] _topEdgeRestY;
        private float[] _bottomEdgeRestY;
        private RewardConfettiGraphic[] _confettiLayers;
        private Sequence _openSequence;
        private Canvas _canvas;
        /// <summary>
        /// Sorting order captured from the Canvas at init; ItemEvent openings restore it, while
        /// award openings raise it to AwardSortingOrder.
        /// </summary>
        private int _defaultSortingOrder;
        
        // 目前獎勵彈窗是否開啟中（用於決定是否需要通知 Award 佇列下一項）。
        private bool _isAwardShowing;
        /// <summary>
        /// Title frame that LayoutTitleFrame widens to fit the localized title; its starting width
        /// is the minimum.
        /// </summary>
        private RectTransform _titleFrame;
        private float _titleFrameMinWidth;
        /// <summary>
        /// Horizontal center of the frame, derived from its pivot at init, so resizing keeps the
        /// frame centered; with anchored X 0, pivot 0 and width 400 the center is 200.
        /// </summary>
        private float _titleFrameCenterX;
        private int _titleFontSize;
        private string _titleKey = LocKeyTitle;
        private Tween _closeHintBreath;

        /// <summary>
        /// Final scrim color; PlayOpenAnimation starts it at alpha 0 and fades it to this value.
        /// </summary>
        private static readonly Color ScrimColor = new Color32(12, 17, 24, 206);

        private const string LocKeyTitle = "179";
        private const string LocKeyCloseHint = "825";
        private const string LocKeyConfirm = "71";
        /// <summary>
        /// Vertical space above the grid inside the panel; LayoutTitleFrame also adds this value to
        /// the title text width to get the frame width.
        /// </summary>
        private const float TopCapHeight = 260f;
        private const float BottomCapHeight = 170f;
        // 最多顯示 4 格 × 4 列。第 17 個以後由 LoopScrollRect 捲動。
        private const int GridColumns = 4;
        /// <summary>
        /// Grid metrics used by LayoutRewardPanel; for 5 items there are 2 rows, so content height
        /// is 24 + 2×192 + 40 + 24 = 472 and panel height is 260 + 472 + 170 = 902.
        /// </summary>
        private const float ItemCellHeight = 192f;
        private const float ItemRowGap = 40f;
        private const float GridPaddingTop = 24f;
        private const float GridPaddingBottom = 24f;
        /// <summary>
        /// Extra height given to the scroll view beyond the grid content so the last row's names
        /// are not clipped.
        /// </summary>
        private const float LastRowNameOverhang = 20f;
        private const int MaxVisibleRows = 4;
        // 4 個以上的項目置頂左排；不足 4 個時置中。
        private const int LeftAlignItemCount = 4;
        /// <summary>
        /// Vertical gap between the panel's bottom edge and the top of the confirm button.
        /// </summary>
        private const float ConfirmGap = 36f;
        private const float ScrimFadeDuration = 0.18f;
        /// <summary>
        /// Open timeline in seconds: the mask reveal runs from 0.12 to 0.46, bright edges start at
        /// 0.48, dots at 0.52, title at 0.59, items at 0.71 and the close hint at 1.21.
        /// </summary>
        private const float RevealStart = 0.12f;
        private const float RevealDuration = 0.34f;
        /// <summary>
        /// Fraction of the panel height applied as top and bottom mask padding when the reveal
        /// starts; 0.495 on each side leaves a 1% strip open in the middle.
        /// </summary>
        private const float RevealClosedRatio = 0.495f;
        private const float EdgeDelayAfterReveal = 0.02f;
        private const float BrightEdgeStart = RevealStart + RevealDuration + EdgeDelayAfterReveal;
        private const float BrightEdgeDuration = 0.14f;
        private const float BrightEdgeTopOffset = 64f;
        private const float BrightEdgeBottomOffset = 40f;
        /// <summary>
        /// The light edges use a fixed start time, unlike the bright and dots edges, whose starts
        /// are derived from the reveal end.
        /// </summary>
        private const float LightEdgeStart = 0.5f;
        private const float LightEdgeDuration = 0.16f;
        private const float LightEdgeTopOffset = 112f;
        private const float LightEdgeBottomOffset = 80f;
        private const float DotsEdgeStart = BrightEdgeStart + 0.04f;
        private const float DotsEdgeDuration = 0.20f;
        private const float DotsEdgeTopOffset = 148f;
        private const float DotsEdgeBottomOffset = 124f;
        private const float TitleStart = BrightEdgeStart + 0.11f;
        private const float TitleDuration = 0.18f;
        private const float TitleDrop = 12f;
        private const float ItemStart = BrightEdgeStart + 0.23f;
        private const float ItemInterval = 0.025f;
        private const float ItemDuration = 0.23f;
        private const float ItemRise = 18f;
        /// <summary>
        /// Each item scales up to 1.075 at 60% of its 0.23 s entrance, which is 0.138 s, then eases
        /// back to 1 over the remaining 0.092 s.
        /// </summary>
        private const float ItemPeakScale = 1.075f;
        private const float ItemPeakRatio = 0.60f;
        private const float CloseHintStart = 1.21f;
        private const float CloseHintDuration = 0.20f;
        private const float CloseHintBreathDuration = 1f;
        /// <summary>
        /// Sorting order for award-queue openings, so the popup draws above canvases with lower
        /// orders.
        /// </summary>
        private const int AwardSortingOrder = 4000;
        private const float TitleFramePaddingX = 130f;
        /// <summary>
        /// Horizontal margin kept on each side of the title text; text wider than the parent width
        /// minus twice this value is shrunk.
        /// </summary>
        private const float TitleMinSidePadding = 60f;
        
        /// <summary>
        /// Read by ShowCanvas to hide the close hint whenever the confirm button is showing.
        /// </summary>
        private bool IsConfirmVisible => _btnConfirm != null && _btnConfirm.activeSelf;

        /// <summary>
        /// Records the screen position that matches the back type in CacheData, then closes through
        /// the normal close path; other back types are ignored.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.CloseMissionGetItem:
                    CacheData.Inst.SetNowPosition(NowPosition.Mission);
                    OnClose();
                    break;
                case BackEventType.CloseMailGetItem:
                    CacheData.Inst.SetNowPosition(NowPosition.Mail);
                    OnClose();
                    break;
                default: break;
            }
        }
        
        /// <summary>
        /// Direct opening path that bypasses the award queue; it does not set _isAwardShowing, so
        /// closing it emits Closed only if an award opening is also in progress.
        /// </summary>
        public void OnEventTrigger(ItemEvent events)
        {
            switch (events.Type)
            {
                case ItemEventType.GetItemEvent:
                    _silence = false;
                    _suppressBackgroundClose = events.SuppressBackgroundClose;
                    // Confirm visibility must be set before SetAward reaches ShowCanvas, because
                    // ShowCanvas reads it to decide whether the close hint appears.
                    SetConfirmVisible(events.ShowConfirm);
                    SetSortingOrder(_defaultSortingOrder);
                    SetTitleKey(events.TitleKey);
                    // A null or empty list opens nothing, but the flags, sorting order and title
                    // key above have already been updated.
                    if (events.GetItemInfos != null && events.GetItemInfos.Count > 0)
                        SetAward(events.GetItemInfos).Forget();
                    break;
                case ItemEventType.SilenceGetItemEvent:
                    //無動畫音效
                    _silence = true;
                    SetConfirmVisible(false);
                    SetSortingOrder(_defaultSortingOrder);
                    SetTitleKey(events.TitleKey);

                    if (events.GetItemInfos != null && events.GetItemInfos.Count > 0)
                        SetAward(events.GetItemInfos).Forget();
                    break;
            }
        }

        /// <summary>
        /// Award queue handshake: cache on SetAwardsData, open on PlayAward, count ACKs on
        /// RecordReadAck.
        /// </summary>
        public void OnEventTrigger(AwardEvent events)
        {
            switch (events.Type)
            {
                case AwardEventType.SetAwardsData:
                    // 收到伺服器回傳：快取待領清單，等佇列通知後才播放
                    _pendingAwards          = events.GetAwards ?? new List<GetAwardInfo>();
                    _pendingAwardTitleKey   = events.TitleKey;
                    break;

                case AwardEventType.PlayAward:
                    // 佇列通知輪到此 canvas → 立即開啟領獎畫面
                    PlayAward();
                    break;

                case AwardEventType.RecordReadAck:
                    OnRecordReadAck(events.RecordReadIDs);
                    break;

                case AwardEventType.Closed:
                    // 此 canvas 自身觸發的 Closed 事件，不需再 loop 通知，不做任何事
                    break;
            }
        }
        
        /// <summary>
        /// Handles only Finish, and only while a list is waiting behind a character reveal.
        /// </summary>
        public void OnEventTrigger(GetCharacterEvent events)
        {
            if (events.Type != GetCharacterEventType.Finish) return;
            if (_awardItemsAfterCharacter == null) return;

            // 角色演出結束 → 開啟領獎窗
            var pending                 = _awardItemsAfterCharacter;
            // Cleared before showing, so a second Finish from another character in the same batch
            // finds nothing and does not reopen the list.
            _awardItemsAfterCharacter   = null;
            ShowAwardItems(pending, _awardTitleKeyAfterCharacter);
        }
        
        /// <summary>
        /// 外部控制 canvas 的顯示與隱藏（Flag 控制旗標）
        /// </summary>
        public override void ShowCanvas()
        {
            // Texts are set first because LayoutTitleFrame measures the title's preferred width.
            txt_infoTitle.text = LocalizationMGR.Inst.GetLocalizedString(_titleKey);
            LayoutTitleFrame();
            _txtCloseHint.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyCloseHint);
            var confirm = LocalizationMGR.Inst.GetLocalizedString(LocKeyConfirm);
            if (_txtConfirm != null && !string.IsNullOrEmpty(confirm))
                _txtConfirm.text = confirm;
            base.ShowCanvas();
            // 一次性抑制時，提示文案不應出現（事件本身也不開啟背景關閉）
            _txtCloseHint.gameObject.SetActive(!_suppressBackgroundClose && !IsConfirmVisible);
            PlayOpenAnimation();

            if (!_silence)
                SoundEvent.Trigger(SoundEventType.PlayV2, SceneType.Global, SoundStateType.Reward, "GetAppear");
        }

        /// <summary>
        /// Hides the canvas, completes any running open animation, and returns the item info panel
        /// to the single-item anchor in a hidden state.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            StopOpenAnimation();
            _itemInfo.ResetDisplay();
            _itemInfo.GetComponent<RectTransform>().anchoredPosition = _infoPoss[PosKey1].anchoredPosition;
            _itemInfo.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// Caches every child the popup drives, by name under the root. The title frame center is
        /// computed here, before any resize changes the frame's width.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            
            txt_infoTitle = Utilities.Select(RootTransformCache, transform, "txt_infoTitle").GetComponent<Text>();
            _titleFontSize = txt_infoTitle.fontSize;
            _canvas = GetComponent<Canvas>();
            _defaultSortingOrder = _canvas.sortingOrder;
            
            _titleFrame = Utilities.Select(RootTransformCache, transform, "img_TitleFrame").GetComponent<RectTransform>();
            _titleFrameMinWidth = _titleFrame.sizeDelta.x;
            // Center = anchored X + (0.5 − pivot) × width; LayoutTitleFrame inverts this to keep
            // the center fixed as the width changes.
            _titleFrameCenterX = _titleFrame.anchoredPosition.x + (0.5f - _titleFrame.pivot.x) * _titleFrameMinWidth;
            _scrollView = Utilities.Select(RootTransformCache, transform, "Scroll View");
            _scrollViewRect = _scrollView.GetComponent<RectTransform>();
            _scrollRect = _scrollView.GetComponent<LoopScrollRect>();
            _rectContent = Utilities.Select(RootTransformCache, transform, "Content").GetComponent<RectTransform>();
            _scrollContent = Utilities.Select(RootTransformCache, transform, "ScrollContent").GetComponent<RectTransform>();
            _grid = _scrollContent.GetComponent<GridLayoutGroup>();
            // The list controller needs the scroll rect and content found above, so it is
            // constructed only after they are cached.
            _itemList = new ScrollListController<GetItemInfo, ItemActor>(
                _scrollRect,
                _prefab,
                BindItem,
                _rectContent,
                ItemPoolStartSize);
            // Lets a user scroll finish any leftover entrance tweens immediately.
            _scrollRect.onValueChanged.AddListener(OnItemScroll);
            // Edge, title, scrim and confetti references must exist before PlayOpenAnimation or
            // StopOpenAnimation run.
            InitializeRewardPanel();

            // 道具資訊的位置初始化
            var pos01 = Utilities.Select(RootTransformCache, transform, PosKey1).GetComponent<RectTransform>();
            var pos02_01 = Utilities.Select(RootTransformCache, transform, PosKey2L).GetComponent<RectTransform>();
            var pos02_02 = Utilities.Select(RootTransformCache, transform, PosKey2R).GetComponent<RectTransform>();
            var pos03_01 = Utilities.Select(RootTransformCache, transform, PosKey3L).GetComponent<RectTransform>();
            var pos03_02 = Utilities.Select(RootTransformCache, transform, PosKey3M).GetComponent<RectTransform>();
            var pos03_03 = Utilities.Select(RootTransformCache, transform, PosKey3R).GetComponent<RectTransform>();
            
            _infoPoss = new Dictionary<string, RectTransform>()
            {
                { PosKey1, pos01 },
                { PosKey2L, pos02_01 },
                { PosKey2R, pos02_02 },
                { PosKey3L, pos03_01 },
                { PosKey3M, pos03_02 },
                { PosKey3R, pos03_03 },
            };
            
            _itemInfo = Utilities.Select(RootTransformCache, transform, "ItemInfo").GetComponent<ItemInfo>();
            _itemInfo.Initialized();
            
            _item = Utilities.Select(RootTransformCache, transform, "Item").GetComponent<RectTransform>();

            // Background taps close through OnClose, the same path as the confirm button.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;

            _btnConfirm = Utilities.Select(RootTransformCache, transform, "btn_Confirm");
            if (_btnConfirm != null)
            {
                _btnConfirm.GetOrAddComponent<ClickEvent>().OnClickCall = OnConfirmClick;
                _rectConfirm                                             = _btnConfirm.GetComponent<RectTransform>();
                _txtConfirm                                              = Utilities.Select(RootTransformCache, transform, "txt_Confirm")?.GetComponent<Text>();
                // The confirm button starts hidden; only ItemEvent GetItemEvent with ShowConfirm
                // turns it on.
                _btnConfirm.SetActive(false);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            
            // Subscriptions are kept identical to the removals in UnregisterEvent so no handler
            // outlives the canvas's registration.
            EventMGR.Subscribe<ItemEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.Subscribe<AwardEvent>(this);
            EventMGR.Subscribe<GetCharacterEvent>(this);
        }
        
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            
            EventMGR.UnSubscribe<ItemEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
            EventMGR.UnSubscribe<AwardEvent>(this);
            EventMGR.UnSubscribe<GetCharacterEvent>(this);
        }

        /// <summary>
        /// Leaving gameplay drops any recordRead wait, hides the popup and releases the award queue
        /// if an award was open.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type != LobbyEventType.LeaveGamePlayEvent) return;
            CancelRecordReadWait();
            HideCanvas();
            NotifyAwardClosed();
        }

        /// <summary>
        /// Logout follows the same teardown as leaving gameplay.
        /// </summary>
        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            if (events.Type != BaseService.BaseServiceEventType.TriggerLogOut) return;
            CancelRecordReadWait();
            HideCanvas();
            NotifyAwardClosed();
        }

        /// <summary>
        /// Starts hidden with an empty list and no confirm button.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            SetConfirmVisible(false);
            ClearItems();
            HideCanvas();
        }

        /// <summary>
        /// 新手教學演出期間關閉獎勵視窗（繞過背景關閉／確認按鈕的抑制，並解除抑制旗標）。
        /// </summary>
        public void GuideClose()
        {
            _suppressBackgroundClose = false;
            OnClose();
        }

        /// <summary>
        /// Shared close path for the background, the confirm button, BackEvent and GuideClose.
        /// Confirm visibility is read before SetConfirmVisible hides the button.
        /// GetItemConfirmClicked fires when the confirm was showing or the guide service (which may
        /// be absent) reports it is waiting for a pass claim. GetItemClosed always fires.
        /// </summary>
        private void OnClose()
        {
            // 若人工確認按鈕正顯示（一般獎勵路徑），則點背景 = 視同按確認：
            // 仍廣播 GetItemConfirmClicked，讓教學鏈既有「以確認按鈕為啟動旗標」的邏輯照舊運作。
            // 抑制狀態下確認按鈕必定隱藏，所以抑制的背景關閉只會單純關窗、不誤觸教學。
            bool wasConfirm           = _btnConfirm != null && _btnConfirm.activeSelf;
            // A missing CanvasGuide service counts as not waiting.
            bool wasWaitingPassClaim  = BaseServiceLocator.Inst.GetService<CanvasGuide>()?.IsWaitingPassClaim() ?? false;
            SetConfirmVisible(false);
            HideCanvas();
            ClearItems();
            if (wasConfirm || wasWaitingPassClaim)
            {
                ItemEvent.Trigger(ItemEventType.GetItemConfirmClicked);
            }
            ItemEvent.Trigger(ItemEventType.GetItemClosed);
            NotifyAwardClosed();
        }

        private void SetConfirmVisible(bool visible)
        {
            if (_btnConfirm != null) _btnConfirm.SetActive(visible);
        }

        private void SetSortingOrder(int sortingOrder)
        {
            _canvas.sortingOrder = sortingOrder;
        }

        private void SetTitleKey(string titleKey)
        {
            // Null or empty keys fall back to the default title key.
            _titleKey = string.IsNullOrEmpty(titleKey) ? LocKeyTitle : titleKey;
        }

        /// <summary>
        /// Fits the title frame to the localized title. The font size is reset to its base each
        /// time, so shrinking does not compound across openings. If the text is too wide it is
        /// scaled down, for example base 40, limit 480, preferred 600 gives floor(40×480/600) = 32.
        /// </summary>
        private void LayoutTitleFrame()
        {
            var parent      = (RectTransform)_titleFrame.parent;
            float limitW    = parent.rect.width;
            txt_infoTitle.fontSize  = _titleFontSize;
            float maxTextW  = limitW - TitleMinSidePadding * 2f;
            float textW     = txt_infoTitle.preferredWidth;
            if (maxTextW > 0f && textW > maxTextW)
                txt_infoTitle.fontSize = Mathf.Max(1, Mathf.FloorToInt(_titleFontSize * maxTextW / textW));

            // The frame is at least its editor width, otherwise text width plus TopCapHeight, and
            // never wider than the parent when the parent width is positive.
            float minWidth = Mathf.Max(_titleFrameMinWidth, txt_infoTitle.preferredWidth + TopCapHeight);
            if (limitW > 0f)
                minWidth = Mathf.Min(minWidth, limitW);
            _titleFrame.sizeDelta = new Vector2(minWidth, _titleFrame.sizeDelta.y);
            // Keeps the center fixed; with center 200, pivot 0 and new width 500, anchored X
            // becomes 200 − 0.5×500 = −50.
            _titleFrame.anchoredPosition = new Vector2(_titleFrameCenterX - (0.5f - _titleFrame.pivot.x) * minWidth, _titleFrame.anchoredPosition.y);
        }

        // =========================================================
        // 領獎事件流程
        //
        // 伺服器回傳後發布 AwardEventType.SetAwardsData，本畫面快取待領清單。
        // 佇列輪到時發布 AwardEventType.PlayAward，呼叫 PlayAward() 開啟本畫面。
        // 本畫面關閉時發布 AwardEventType.Closed，推動下一項佇列。
        // =========================================================

        /// <summary>
        /// 開啟領獎畫面並顯示獎勵清單。
        /// 收到 PlayAward 事件後由 OnEventTrigger 呼叫。
        /// </summary>
        private void PlayAward()
        {
            // The cached list is swapped out first, so a new SetAwardsData arriving during the ACK
            // or character wait cannot mix into this batch.
            var awards = _pendingAwards;
            _pendingAwards = new List<GetAwardInfo>();

            // An empty batch emits Closed directly without marking an award as showing.
            if (awards.Count == 0)
            {
                // 領取 0 個獎勵：直接釋放佇列。
                AwardEvent.Trigger(AwardEventType.Closed);
                return;
            }

            // 轉換資料格式（GetAwardInfo → GetItemInfo）；從中收集 readID 對應的格子才送 recordRead。
            var readIDs = new List<int>();
            var items   = new List<GetItemInfo>();
            foreach (var award in awards)
            {
                // ReadID 0 means the award has no record to mark as read.
                if (award.ReadID != 0)
                    readIDs.Add(award.ReadID);
                items.Add(new GetItemInfo
                {
                    PrizeType = award.PrizeType,
                    TargetID  = award.TargetID,
                    Amount    = award.Amount
                });
            }

            // Set before any wait starts, so a logout or leaving gameplay during the wait still
            // emits Closed once.
            _isAwardShowing = true;
            string capturedTitleKey = _pendingAwardTitleKey;
            _pendingAwardTitleKey   = null;

            // The returned count is treated as the number of ACKs to await; no readIDs or a count
            // of 0 shows the list immediately.
            int ackExpected = readIDs.Count > 0 ? ClientSend.Inst.FightingRecordRead(readIDs) : 0;
            if (ackExpected > 0)
            {
                _pendingRecordReadAcks = ackExpected;
                _pendingRecordReadIDs.Clear();
                _pendingRecordReadIDs.UnionWith(readIDs);
                _awardItemsAfterRecordRead = items;
                _awardTitleKeyAfterRecordRead = capturedTitleKey;
                // The timeout task captures this value and does nothing once a later wait or a
                // cancel has changed it.
                int seq = ++_recordReadWaitSeq;
                WaitRecordReadTimeout(seq).Forget();
            }
            else
            {
                ShowAwardAfterRecordRead(items, capturedTitleKey);
            }
        }

        /// <summary>
        /// 收到一包 recordRead ACK；全數回到（或逾時）後才開領獎窗。
        /// </summary>
        private void OnRecordReadAck(List<int> ackRecordIDs)
        {
            // Tracks ACKs for the current wait. For example, with waiting IDs {5, 7} and 2 ACKs
            // expected, an ACK with [5] leaves {7} and 1 ACK to go, an ACK with [7] empties the
            // set and finishes, and an ACK with only [9] is ignored. An ACK without IDs only
            // lowers the expected count.
            if (_awardItemsAfterRecordRead == null) return;   // 非這一輪領獎的 ACK
            // 匹配 ACK 回報的 readID 子集合。
            // 若 ACK 不帶 readID 則直接 _pendingRecordReadAcks--。
            // 若帶 readID 但不包含任何我在等的 → 視為無關，忽略。
            if (ackRecordIDs != null && ackRecordIDs.Count > 0)
            {
                bool matched = false;
                foreach (var id in ackRecordIDs)
                {
                    if (_pendingRecordReadIDs.Remove(id)) matched = true;
                }
                if (!matched) return;
            }
            _pendingRecordReadAcks--;
            // The wait ends when every awaited ID is confirmed or the expected ACK count runs out,
            // whichever comes first.
            if (_pendingRecordReadIDs.Count == 0 || _pendingRecordReadAcks <= 0)
                FinishRecordReadWait();
        }

        /// <summary>
        /// Items and title are read before CancelRecordReadWait nulls them; the null check makes a
        /// second call, such as a late timeout, a no-op.
        /// </summary>
        private void FinishRecordReadWait()
        {
            var items      = _awardItemsAfterRecordRead;
            if (items == null) return;
            string titleKey = _awardTitleKeyAfterRecordRead;
            CancelRecordReadWait();
            ShowAwardAfterRecordRead(items, titleKey);
        }

        /// <summary>取消等候（逾時/換帳號/提前關閉）；遞增流水號作廢仍在等的那份 Task。</summary>
        private void CancelRecordReadWait()
        {
            // Clearing the items is what makes later ACKs and the timeout see no active wait.
            _awardItemsAfterRecordRead     = null;
            _awardTitleKeyAfterRecordRead  = null;
            _pendingRecordReadAcks         = 0;
            _pendingRecordReadIDs.Clear();
            _recordReadWaitSeq++;
        }

        private async UniTaskVoid WaitRecordReadTimeout(int seq)
        {
            // Waits in real time, so a paused time scale does not stall the fallback.
            await UniTask.Delay(TimeSpan.FromSeconds(RecordReadAckTimeoutSec), true);
            // The Unity null check also covers the component having been destroyed during the
            // delay.
            if (this == null || seq != _recordReadWaitSeq) return;     // 已被 Cancel/換輪；本實例可能已 destroy
            if (_awardItemsAfterRecordRead == null) return;
            Debug.LogWarning($"[CanvasItem] recordRead 回包逾時，尚缺 {_pendingRecordReadAcks} 包，直接開領獎窗");
            FinishRecordReadWait();
        }

        /// <summary>確認此輪 ACK 齊備後：有角色就先演出角色（演出結束才開領獎窗），否則直接開領獎窗。</summary>
        private void ShowAwardAfterRecordRead(List<GetItemInfo> getItemInfos, string titleKey)
        {
            _awardItemsAfterCharacter     = getItemInfos;
            _awardTitleKeyAfterCharacter  = titleKey;
            if (PlayGetCharacters(getItemInfos)) return;

            _awardItemsAfterCharacter = null;
            ShowAwardItems(getItemInfos, titleKey);
        }

        /// <summary>實際開啟領獎道具清單。</summary>
        private void ShowAwardItems(List<GetItemInfo> getItemInfos, string titleKey)
        {
            SetTitleKey(titleKey);
            _silence = false;
            _suppressBackgroundClose = false;
            SetConfirmVisible(false);
            SetSortingOrder(AwardSortingOrder);
            SetAward(getItemInfos).Forget();
        }

        /// <summary>
        /// 獎勵清單若含角色 → 先播「取得角色」演出（可略過）；回傳 false 表示無角色需演出。
        /// </summary>
        private bool PlayGetCharacters(List<GetItemInfo> getItemInfos)
        {
            var characterIDs = new List<int>();
            foreach (var info in getItemInfos)
            {
                if (info.PrizeType != "CharacterID") continue;

                if (!int.TryParse(info.TargetID, out int characterID))
                {
                    Debug.LogError($"[CanvasItem] CharacterID targetID 非數字: {info.TargetID}");
                    continue;
                }

                // 開演出前先查角色明細／頭像清單。
                ClientSend.Inst.GetCharacterList(info.TargetID, AwardGetCharacterKey);
                ClientSend.Inst.IconList(info.TargetID, AwardGetCharacterKey);

                characterIDs.Add(characterID);
            }

            if (characterIDs.Count == 0) return false;

            // 多角色逐一開啟演出；若全部都沒有演出，才直接開領獎畫面。
            int version   = ++_awardCharacterWaitVersion;
            int remaining = characterIDs.Count;
            bool anyPlayed = false;

            foreach (var characterID in characterIDs)
            {
                UICreationService.Inst.OpenGetCharacterIfWanted(new List<int> { characterID }, null,
                    (played) =>
                    {
                        if (played) anyPlayed = true;

                        // Returns while other callbacks are still outstanding or once any reveal
                        // has played, because the Finish event will then open the list.
                        if (--remaining > 0 || anyPlayed) return;
                        // 版本不一致 → 已被新的獎勵流程覆蓋，交由新流程接管
                        if (version != _awardCharacterWaitVersion) return;
                        ShowAwardItemsWithoutCharacter();
                    });
            }

            return true;
        }

        /// <summary>
        /// 角色演出未建立時的補救：略過演出但仍開啟領獎畫面，
        /// 讓畫面與佇列下一項通知可以照常推進。
        /// </summary>
        private void ShowAwardItemsWithoutCharacter()
        {
            if (_awardItemsAfterCharacter == null) return;

            var getItemInfos                            = _awardItemsAfterCharacter;
            _awardItemsAfterCharacter                   = null;
            Debug.LogWarning("[CanvasItem] 取得角色演出建立失敗，略過演出直接開獎勵清單");
            ShowAwardItems(getItemInfos, _awardTitleKeyAfterCharacter);
        }

        /// <summary>
        /// 領獎畫面關閉時觸發：若是獎勵佇列的一部分，通知 Award 佇列顯示下一項。
        /// </summary>
        private void NotifyAwardClosed()
        {
            if (!_isAwardShowing) return;
            _isAwardShowing = false;
            _awardItemsAfterCharacter = null;

            AwardEvent.Trigger(AwardEventType.Closed);
        }
        
        private void OnConfirmClick()
        {
            OnClose();
        }
        
        /// <summary>
        /// Restores item alpha and scale without completing tweens, then empties the list; the
        /// null-conditional tolerates a list controller that is not yet created.
        /// </summary>
        private void ClearItems()
        {
            KillItemTweens(false);
            _count = 0;
            _itemList?.SetData(new List<GetItemInfo>());
        }

        /// <summary>
        /// Called by the list controller each time an entry is bound to a pooled actor. One-time
        /// setup happens only on an actor's first bind. An actor recycled mid-entrance has its
        /// tween state restored before reuse.
        /// </summary>
        private void BindItem(ItemActor actor, GetItemInfo item, int idx)
        {
            if (actor == null || item == null)
                return;

            if (_preparedActors.Add(actor))
            {
                Lobby.ScrollFadeController.ApplyTo(_scrollRect.viewport, actor);
                actor.Initialized();
                actor.UseRewardCountStyle();
                actor.actionItem  = OnItemInfo;
                actor.actionPrize = OnPrizeInfo;
            }
            else
            {
                actor.ResetForReuse();
            }

            ResetItemTweenState((RectTransform)actor.transform);
            actor.Index = idx;
            actor.ShowName(true);

            // Entries with a positive PrizeID are shown from prize data; the rest by item name.
            if (item.PrizeID > 0)
                actor.SetPrizeInfo(item.PrizeID, item.PrizeType, item.TargetID, item.Amount);
            else
                actor.SetItemInfo(item.ItemName, item.PrizeType, item.TargetID, item.Amount);
        }

        /// <summary>
        /// Works on the caller's list in place: paid-coin entries are merged, identical entries
        /// combined, then the list is sorted. The controller receives a copy, and the panel is
        /// sized before binding.
        /// </summary>
        private async UniTaskVoid SetAward(List<GetItemInfo> listInfos)
        {
            KillItemTweens(false);

            MergeAllGammaCoinsAsPaid(listInfos);

            // 合併相同道具，再依數量排序（技能幣排在最後）。
            MergeSameItems(listInfos);
            SortByAmountDesc(listInfos);
            _scrollView.SetActive(true);
            _count = listInfos.Count;
            LayoutRewardPanel(_count);
            _scrollRect.StopMovement();
            // Setting Data 的流程
            _itemList.SetData(new List<GetItemInfo>(listInfos));

            // Waits one Update so the list can create its cells; the wait is cancelled if the
            // GameObject is destroyed.
            await UniTask.Yield(PlayerLoopTiming.Update, gameObject.GetCancellationTokenOnDestroy());
            // 領獎 Actor 位置刷新
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);

            ShowCanvas();
        }
        
        /// <summary>
        /// GetPos serves only as a gate; with _count 0 it returns null and no info is shown.
        /// </summary>
        private void OnPrizeInfo(int index, int prizeID)
        {
            var go = GetPos(index);
            if (go != null)
                BaseCreate.Inst.ShowItemInfo(prizeID);
        }

        private void OnItemInfo(int index, string itemName)
        {
            BaseCreate.Inst.ShowItemInfo(0, itemName);
        }
        
        /// <summary>
        /// Chooses the info panel anchor. One item uses the single anchor. Two items put index 0 on
        /// the right and index 1 on the left. Three or more cycle by index % 3 (0 right, 1 middle,
        /// 2 left), so index 4 goes to the middle. A count of 0 returns null.
        /// </summary>
        private RectTransform GetPos(int index)
        {
            if (_count == 1)
            {
                return _infoPoss[PosKey1];
            }
            if(_count == 2)
            {
                return index switch
                {
                    0 => _infoPoss[PosKey2R],
                    _ => _infoPoss[PosKey2L]
                };
            }
            if(_count >= 3)
            {
                int result = index % 3;
                return result switch
                {
                    0 => _infoPoss[PosKey3R],
                    1 => _infoPoss[PosKey3M],
                    _ => _infoPoss[PosKey3L],
                };
            }
            return null;
        }

        private void InitializeRewardPanel()
        {
            _panelRect = Utilities.Select(RootTransformCache, transform, "obj_RewardPanel").GetComponent<RectTransform>();
            _panelMask = _panelRect.GetComponent<RectMask2D>();
            _titleRect = Utilities.Select(RootTransformCache, transform, "obj_Title").GetComponent<RectTransform>();
            _titleGroup = _titleRect.GetComponent<CanvasGroup>();
            _txtCloseHint = Utilities.Select(RootTransformCache, transform, "txt_CloseHint").GetComponent<Text>();
            CloseHintSuppression.Register(_txtCloseHint.transform);
            _imgScrim = Utilities.Select(RootTransformCache, transform, "btn_BackgroundClose").GetComponent<Image>();
            // Edge arrays are ordered bright, light, dots; PlayOpenAnimation indexes them in that
            // order.
            _topEdges = new[]
            {
                Utilities.Select(RootTransformCache, transform, "img_TopBright").GetComponent<RectTransform>(),
                Utilities.Select(RootTransformCache, transform, "img_TopLight").GetComponent<RectTransform>(),
                Utilities.Select(RootTransformCache, transform, "img_TopDots").GetComponent<RectTransform>()
            };
            _bottomEdges = new[]
            {
                Utilities.Select(RootTransformCache, transform, "img_BottomBright").GetComponent<RectTransform>(),
                Utilities.Select(RootTransformCache, transform, "img_BottomLight").GetComponent<RectTransform>(),
                Utilities.Select(RootTransformCache, transform, "img_BottomDots").GetComponent<RectTransform>()
            };
            // Editor Y positions are captured once so every edge tween returns the band to where
            // it was placed.
            _topEdgeRestY = _topEdges.Select(edge => edge.anchoredPosition.y).ToArray();
            _bottomEdgeRestY = _bottomEdges.Select(edge => edge.anchoredPosition.y).ToArray();
            _confettiLayers = new[]
            {
                Utilities.Select(RootTransformCache, transform, "obj_ConfettiFar").GetComponent<RewardConfettiGraphic>(),
                Utilities.Select(RootTransformCache, transform, "obj_ConfettiMid").GetComponent<RewardConfettiGraphic>(),
                Utilities.Select(RootTransformCache, transform, "obj_ConfettiNear").GetComponent<RewardConfettiGraphic>()
            };
        }

        /// <summary>
        /// Sizes the panel to the visible rows. The row count is clamped to 1–4, so 0 items still
        /// gives one row and 20 items (ceil 5) gives 4. Vertical scrolling is enabled only above 16
        /// items. Fewer than 4 items are centered.
        /// </summary>
        private void LayoutRewardPanel(int itemCount)
        {
            int rowCount = Mathf.Clamp(Mathf.CeilToInt(itemCount / (float)GridColumns), 1, MaxVisibleRows);
            float contentHeight = GridPaddingTop + rowCount * ItemCellHeight + (rowCount - 1) * ItemRowGap + GridPaddingBottom;
            float panelHeight = TopCapHeight + contentHeight + BottomCapHeight;
            _panelRect.sizeDelta = new Vector2(_panelRect.sizeDelta.x, panelHeight);
            // 末列名稱有外露區，高度需留下方餘量才能把它完整顯示。
            _scrollViewRect.sizeDelta = new Vector2(_scrollViewRect.sizeDelta.x, contentHeight + LastRowNameOverhang);
            _grid.childAlignment = itemCount >= LeftAlignItemCount ? TextAnchor.UpperLeft : TextAnchor.UpperCenter;
            // 超過 16 個（4 列 × 4 格）才開啟垂直捲動。
            _scrollRect.vertical = itemCount > MaxVisibleRows * GridColumns;
            // Treats the panel's anchored Y as its vertical center to find its bottom edge.
            float panelBottomY = _panelRect.anchoredPosition.y - panelHeight / 2f;
            if (_rectConfirm != null)
                _rectConfirm.anchoredPosition = new Vector2(_rectConfirm.anchoredPosition.x, panelBottomY - ConfirmGap - _rectConfirm.rect.height * (1f - _rectConfirm.pivot.y));
        }

        /// <summary>
        /// Any previous run is stopped first so reopening never stacks tweens. The sequence ignores
        /// time scale and is linked to the GameObject, so it dies with it.
        /// </summary>
        private void PlayOpenAnimation()
        {
            StopOpenAnimation();

            var sequence = DOTween.Sequence()
                .SetUpdate(true)
                .SetLink(gameObject);
            var scrimColor = ScrimColor;
            scrimColor.a = 0f;
            _imgScrim.color = scrimColor;
            sequence.Insert(0f, _imgScrim.DOColor(ScrimColor, ScrimFadeDuration).SetEase(Ease.Linear));

            // For a 902-high panel, each side starts at about 446.5 padding and is tweened to 0,
            // revealing the panel from the middle outward.
            float closedRatio = _panelRect.sizeDelta.y * RevealClosedRatio;
            _panelMask.padding = new Vector4(0f, closedRatio, 0f, closedRatio);
            sequence.Insert(RevealStart, DOTween.To(
                () => _panelMask.padding.y,
                value => _panelMask.padding = new Vector4(0f, value, 0f, value),
                0f,
                RevealDuration).SetEase(Ease.OutCubic));

            // 亮帶先發，光與點緊接其後。
            InsertEdgeTween(sequence, _topEdges[0], _topEdgeRestY[0], -BrightEdgeTopOffset, BrightEdgeStart, BrightEdgeDuration);
            InsertEdgeTween(sequence, _topEdges[1], _topEdgeRestY[1], -LightEdgeTopOffset, LightEdgeStart, LightEdgeDuration);
            InsertEdgeTween(sequence, _topEdges[2], _topEdgeRestY[2], -DotsEdgeTopOffset, DotsEdgeStart, DotsEdgeDuration);
            InsertEdgeTween(sequence, _bottomEdges[0], _bottomEdgeRestY[0], BrightEdgeBottomOffset, BrightEdgeStart, BrightEdgeDuration);
            InsertEdgeTween(sequence, _bottomEdges[1], _bottomEdgeRestY[1], LightEdgeBottomOffset, LightEdgeStart, LightEdgeDuration);
            InsertEdgeTween(sequence, _bottomEdges[2], _bottomEdgeRestY[2], DotsEdgeBottomOffset, DotsEdgeStart, DotsEdgeDuration);

            // 標題淡入並從上方落到編輯器擺放位置。
            _titleGroup.alpha = 0f;
            _titleRect.anchoredPosition = new Vector2(_titleRect.anchoredPosition.x, TitleDrop);
            sequence.Insert(TitleStart, _titleGroup.DOFade(1f, TitleDuration).SetEase(Ease.OutQuad));
            sequence.Insert(TitleStart, _titleRect.DOAnchorPosY(0f, TitleDuration).SetEase(Ease.OutQuad));

            // 每個格子保留自己的編輯器座標，只播小段入場。
            PlayVisibleItemTweens();

            if (_txtCloseHint.gameObject.activeSelf)
            {
                var hintGroup = _txtCloseHint.GetComponent<CanvasGroup>();
                hintGroup.alpha = 0f;
                sequence.Insert(CloseHintStart, hintGroup.DOFade(1f, CloseHintDuration).SetEase(Ease.OutQuad));
                sequence.InsertCallback(CloseHintStart + CloseHintDuration, () => PlayCloseHintBreath(hintGroup));
            }

            _openSequence = sequence;
            foreach (var layer in _confettiLayers)
                layer.Play(_count);
        }

        private static void InsertEdgeTween(Sequence sequence, RectTransform edge, float restY, float offset, float start, float duration)
        {
            edge.anchoredPosition = new Vector2(edge.anchoredPosition.x, restY + offset);
            sequence.Insert(start, edge.DOAnchorPosY(restY, duration).SetEase(Ease.OutQuad));
        }

        private void PlayVisibleItemTweens()
        {
            // At most 16 items get an entrance; cells beyond that start in their normal state.
            int itemCount = Mathf.Min(_count, MaxVisibleRows * GridColumns);
            _scrollContent.GetComponentsInChildren(false, _visibleActorBuffer);
            // GetComponentsInChildren also returns nested actors, so only direct children of the
            // scroll content are used, and index counts only those; the 16th item starts at 0.71 +
            // 15×0.025 = 1.085 s.
            for (int index = 0, visible = 0; visible < _visibleActorBuffer.Count && index < itemCount; visible++)
            {
                var actor = _visibleActorBuffer[visible];
                if (actor.transform.parent != _scrollContent)
                    continue;
                var item = (RectTransform)actor.transform;
                _itemTweenTargets.Add(item);
                PlayItemTween(item, ItemStart + index * ItemInterval);
                index++;
            }
            _visibleActorBuffer.Clear();
        }

        /// <summary>
        /// Runs three tweens outside the open sequence: fade and upward move over the peak time,
        /// and a scale up then back. All target the item transform, so DOTween.Kill(item) stops
        /// every one. The rest position is read before the item is moved 18 units down.
        /// </summary>
        private void PlayItemTween(RectTransform item, float start)
        {
            var canvasGroup = GetItemCanvasGroup(item);
            var restPosition = item.anchoredPosition;
            const float peakTime = ItemDuration * ItemPeakRatio;
            canvasGroup.alpha = 0f;
            item.localScale = Vector3.one;
            item.anchoredPosition = restPosition - new Vector2(0f, ItemRise);

            canvasGroup.DOFade(1f, peakTime)
                .SetDelay(start)
                .SetEase(Ease.OutQuad)
                .SetTarget(item)
                .SetUpdate(true)
                .SetLink(gameObject);
            item.DOAnchorPosY(restPosition.y, peakTime)
                .SetDelay(start)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(gameObject);
            // Scale rises to the peak and then eases back, over the full ItemDuration in total.
            DOTween.Sequence()
                .Append(item.DOScale(ItemPeakScale, peakTime).SetEase(Ease.OutQuad))
                .Append(item.DOScale(1f, ItemDuration - peakTime).SetEase(Ease.InOutQuad))
                .SetDelay(start)
                .SetTarget(item)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        /// <summary>
        /// Adds a CanvasGroup on demand so item alpha can be tweened.
        /// </summary>
        private static CanvasGroup GetItemCanvasGroup(RectTransform item)
        {
            var canvasGroup = item.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = item.gameObject.AddComponent<CanvasGroup>();
            return canvasGroup;
        }

        /// <summary>
        /// Acts only on items that had an entrance started. Tweens are killed where they stand, so
        /// the item may be left shifted down; marking the layout for rebuild lets the grid put it
        /// back.
        /// </summary>
        private void ResetItemTweenState(RectTransform item)
        {
            if (!_itemTweenTargets.Remove(item))
                return;

            DOTween.Kill(item);
            GetItemCanvasGroup(item).alpha = 1f;
            item.localScale = Vector3.one;
            LayoutRebuilder.MarkLayoutForRebuild(_scrollContent);
        }

        /// <summary>
        /// When complete is true the tweens jump to their end values; either way alpha and scale
        /// are forced to normal and the grid is marked to rebuild so positions are restored.
        /// </summary>
        private void KillItemTweens(bool complete)
        {
            if (_itemTweenTargets.Count == 0)
                return;

            for (int i = 0; i < _itemTweenTargets.Count; i++)
            {
                var item = _itemTweenTargets[i];
                if (item == null)
                    continue;
                DOTween.Kill(item, complete);
                GetItemCanvasGroup(item).alpha = 1f;
                item.localScale = Vector3.one;
            }
            _itemTweenTargets.Clear();
            if (_scrollContent != null)
                LayoutRebuilder.MarkLayoutForRebuild(_scrollContent);
        }

        /// <summary>
        /// Only a scroll with nonzero velocity counts as user movement, and it completes any tweens
        /// still running.
        /// </summary>
        private void OnItemScroll(Vector2 _)
        {
            if (_itemTweenTargets.Count == 0)
                return;

            // 程式引發的位置更新也會走 onValueChanged；只有仍在移動才停止遺留動畫。
            if (_scrollRect.velocity.sqrMagnitude <= 0f)
                return;
            KillItemTweens(true);
        }

        /// <summary>
        /// Fades the hint out and back in, 1 s each way, forever, replacing any earlier loop.
        /// </summary>
        private void PlayCloseHintBreath(CanvasGroup hintGroup)
        {
            _closeHintBreath?.Kill();
            _closeHintBreath = hintGroup
                .DOFade(0f, CloseHintBreathDuration)
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        /// <summary>
        /// Completes the open sequence so scrim, mask, edges and title land at their final values
        /// instead of freezing mid-tween. The confetti check allows a call before the panel
        /// references exist.
        /// </summary>
        private void StopOpenAnimation()
        {
            if (_openSequence != null && _openSequence.IsActive())
                _openSequence.Kill(true);
            _openSequence = null;
            KillItemTweens(true);
            _closeHintBreath?.Kill();
            _closeHintBreath = null;
            if (_confettiLayers == null)
                return;
            foreach (var layer in _confettiLayers)
                layer.Stop();
        }
        
        /// <summary>
        /// 金幣獎勵一律合併成單一付費項。
        /// </summary>
        private void MergeAllGammaCoinsAsPaid(List<GetItemInfo> items)
        {
            var gammaCoinItems = items
                .Where(i => i.PrizeType == ItemTable.Inst.DiamondPaid.PrizeType)
                .ToList();

            if (gammaCoinItems.Count == 0)
                return;

            long totalAmount = gammaCoinItems.Sum(i => i.Amount);
            items.RemoveAll(i => i.PrizeType == ItemTable.Inst.DiamondPaid.PrizeType);
            items.Add(new GetItemInfo
            {
                PrizeType = ItemTable.Inst.DiamondPaid.PrizeType,
                TargetID  = ItemTable.Inst.DiamondPaid.TargetID,
                Amount    = totalAmount
            });
        }
        
        /// <summary>
        /// 合併相同道具：PrizeID、道具名稱、類型、目標 ID 完全相同才會合併並累計數量。
        /// 角色不合併，依原順序保留。
        /// </summary>
        private static void MergeSameItems(List<GetItemInfo> items)
        {
            var merged = new List<GetItemInfo>(items.Count);
            var lookup = new Dictionary<string, GetItemInfo>(items.Count);

            foreach (var item in items)
            {
                if (item == null) continue;

                if (item.PrizeType == "CharacterID")
                {
                    merged.Add(item);
                    continue;
                }

                string key = $"{item.PrizeID}|{item.ItemName}|{item.PrizeType}|{item.TargetID}";
                if (lookup.TryGetValue(key, out var existing))
                {
                    existing.Amount += item.Amount;
                }
                else
                {
                    // 新建副本，避免回寫既有資料物件導致重新開啟領獎畫面時沿用舊總數。
                    var copy = new GetItemInfo
                    {
                        PrizeID  = item.PrizeID,
                        ItemName = item.ItemName,
                        PrizeType = item.PrizeType,
                        TargetID  = item.TargetID,
                        Amount    = item.Amount
                    };
                    lookup.Add(key, copy);
                    merged.Add(copy);
                }
            }

            items.Clear();
            items.AddRange(merged);
        }

        /// <summary>
        /// 依數量由大至小排序，技能幣排在最後。
        /// </summary>
        private static void SortByAmountDesc(List<GetItemInfo> items)
        {
            var sorted       = items
                .OrderBy(i => i.PrizeType == "SkillCurrency")
                .ThenByDescending(i => i.Amount)
                .ToList();
            items.Clear();
            items.AddRange(sorted);
        }
    }
}
