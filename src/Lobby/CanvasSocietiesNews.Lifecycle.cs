/*
 * Builds and drives the club news panel, which has a chat tab and a battle report tab.
 * InitializeUI caches nodes by name, InitializeUIClickEvent binds buttons, and InitializeData
 * resets state and leaves the canvas hidden. After that the panel is driven by SocietiesNewsEvent
 * messages and by BackEvent. SocietiesNewsEvent messages open and close the panel, switch tabs,
 * and feed chat and report data into the handlers in the other part of this class. BackEvent
 * closes the top-most layer. Static flags tell other code whether the panel is open and which tab
 * is visible, and wide-border tab sprites are cached per source sprite until the object is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;

namespace Lobby
{
    public partial class CanvasSocietiesNews : BaseUIController, Utility.Event.IEventListener<SocietiesNewsEvent>, Utility.Event.IEventListener<BackEvent>
    {
        /// <summary>
        /// Page roots toggled by SwitchTab. The lock page is hidden on every tab switch.
        /// </summary>
        private GameObject _chatPage, _reportLockPage;

        // 分頁列的小紅點（聊天：新訊息、戰報：新戰報）
        private GameObject _tabChatDot, _tabReportDot;
        /// <summary>
        /// CacheTabNodes fills this list in Chat, Report order, and SwitchTab treats list index i
        /// as the tab whose enum value is i. The text and underline lists are added in step with
        /// this one.
        /// </summary>
        private readonly List<Image> _tabButtons = new List<Image>();
        private readonly List<Text> _tabTexts = new List<Text>();
        private readonly List<GameObject> _tabUnderlines = new List<GameObject>();

        /// <summary>
        /// Backing list for the report scroll. It is kept sorted by ShareTime, newest first, and a
        /// new copy is handed to the scroll on each apply.
        /// </summary>
        private readonly List<SocietiesReportInfo> _reports = new List<SocietiesReportInfo>();
        /// <summary>
        /// Chat rows read by the loop list, including the date divider entries, so a list index
        /// maps straight to a row.
        /// </summary>
        private readonly List<SocietiesChatMessage> _messages = new List<SocietiesChatMessage>();

        // 社團快訊開啟中（分頁在顯示）；快訊隱藏時清掉
        public static bool IsOpened { get; private set; }

        // 聊天快訊顯示中（快訊開啟且在聊天分頁）
        public static bool IsChatVisible => IsOpened && CurrentTab == SocietiesNewsTab.Chat;

        // 戰報快訊顯示中（快訊開啟且在戰報分頁）
        public static bool IsReportVisible => IsOpened && CurrentTab == SocietiesNewsTab.Report;
        /// <summary>
        /// Virtualized list whose rows are built on demand by OnGetItemByIndex from _messages.
        /// </summary>
        private SuperScrollView.LoopListView2 _chatList;
        private GameObject _chatEmptyTip;
        private Text _txtChatEmptyTip;
        private Text _txtChatKeepHint;
        private InputField _inputChat;

        // 送出鈕：無內容時套用停用遮罩
        private Image _imgSendBtn;
        private Text _txtSendBtn;
        private GameObject _stickerPanel;

        /// <summary>
        /// Set only when the scroll has both its cell prefab and LoopScrollRect and was
        /// initialized. Otherwise it stays null and PopulateStickerList does nothing.
        /// </summary>
        private Lobby.StickerLoopScrollInitialize _stickerScroll;
        private GameObject _stickerEmptyTip;

        private const string NodeStickerPanel = "StickerPanel";
        private const string NodeStickerScroll = "StickerLoopScroll";
        private const string NodeStickerEmpty = "txt_StickerEmpty";
        private const string NodeReportPage = "ReportPage";
        private const string NodeReportScroll = "ReportLoopScroll";
        private const string NodeReportEmpty = "txt_ReportEmpty";
        private const string NodeStickerIcon = "txt_StickerIcon";
        private GameObject _reportPage;
        /// <summary>
        /// Set only after the guarded setup in CacheReportNodes succeeds; calls on it use ?. so a
        /// null scroll is skipped.
        /// </summary>
        private SocietiesReportLoopScrollInitialize _reportScroll;
        private GameObject _reportEmptyTip;
        /// <summary>
        /// Shared popup used for the replay confirmation through ShowConfirm; _txtBlockTarget holds
        /// its message text.
        /// </summary>
        private GameObject _blockPopup;
        private Text _txtBlockTarget;
        private GameObject _closeHint;
        /// <summary>
        /// Club that the cached chat and report data belong to. It starts at 0 and is compared with
        /// the current club on every open.
        /// </summary>
        private long _boundClubID;
        /// <summary>
        /// Sender IDs blocked during this session. The set is static, so every instance shares it,
        /// and InitializeData clears it. IsBlocked checks it before the cached blacklist.
        /// </summary>
        private static readonly HashSet<long> BlockedSenderIDs = new HashSet<long>();
        /// <summary>
        /// Pending action for the popup's confirm button; HideBlockPopup resets it to null.
        /// </summary>
        private Action _confirmAction;
        /// <summary>
        /// Static so that IsChatVisible and IsReportVisible can read it without an instance; it
        /// defaults to the chat tab.
        /// </summary>
        private static SocietiesNewsTab CurrentTab { get; set; } = SocietiesNewsTab.Chat;
        /// <summary>
        /// Applied to the chat input field as its characterLimit.
        /// </summary>
        private const int ChatMaxLength = 100;
        /// <summary>
        /// KeepDays and KeepCount are used only to fill the two placeholders of the keep hint text.
        /// </summary>
        private const int KeepDays = 2;
        private const int KeepCount = 300;
        private const string ItemTemplateOther = "otherSocietiesChatItem";
        private const string ItemTemplateSelf = "selfSocietiesChatItem";

        private const string ItemTemplateDivider = "SocietiesDateTip";

        private const string LocIdReplayConfirm = "683";
        /// <summary>
        /// Left and right slice border, in sprite pixels, given to the rebuilt tab sprites.
        /// </summary>
        private const float TabDotBorder = 80f;
        private const string LocKeyCancel = "14";
        private const string LocKeyConfirm = "71";
        private static readonly Color TabTxt = new Color32(53, 53, 53, 255);
        private static readonly Color TabNormalTxt = new Color32(140, 140, 152, 255);
        private static readonly Color SendEnableBg = new Color32(255, 212, 0, 255);
        private static readonly Color SendDisableBg = new Color32(226, 226, 232, 255);

        /// <summary>
        /// OpenNews resets data if the club changed before the canvas is shown. It shows the canvas
        /// before switching tab, because SwitchTab clears the tab red dots only while IsOpened is
        /// true. Chat history is requested again on every open.
        /// </summary>
        public void OnEventTrigger(SocietiesNewsEvent events)
        {
            switch (events.Type)
            {
                case SocietiesNewsEventType.OpenNews:
                    Utility.Singleton.Singleton<Utility.CacheData>.Inst.SetNowPosition(Utility.NowPosition.Lobby);
                    ResetIfClubChanged();
                    ShowCanvas();
                    SwitchTab(events.Tab);
                    RequestChatHistory();
                    break;
                case SocietiesNewsEventType.CloseNews:
                    HideForSwitch();
                    break;
                case SocietiesNewsEventType.SwitchTab:
                    SwitchTab(events.Tab);
                    break;
                case SocietiesNewsEventType.SetChatHistory:
                    SetChatHistory(events.Messages);
                    break;
                case SocietiesNewsEventType.ReceiveChat:
                    AppendMessage(events.Message);
                    break;
                case SocietiesNewsEventType.SetReportList:
                    SetReportList(events.ReportList);
                    break;
                case SocietiesNewsEventType.MergeReportList:
                    MergeReportList(events.ReportList);
                    break;
                case SocietiesNewsEventType.ReportShared:
                    break;
            }
        }

        /// <summary>
        /// Acts only on CloseLeague while the canvas is showing, and closes one layer per press:
        /// first the confirm popup, then the sticker panel, and only then the whole view.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != Utility.BackEventType.CloseLeague) return;
            if (!IsShow) return;

            if (_blockPopup != null && _blockPopup.activeSelf)
            {
                HideBlockPopup();
                return;
            }

            if (_stickerPanel != null && _stickerPanel.activeSelf)
            {
                ToggleStickerPanel(false);
                return;
            }

            CloseView();
        }

        /// <summary>
        /// Nodes are cached before InitializeChatList runs, because that call needs the _chatList
        /// found by CacheChatNodes.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            CacheTabNodes();
            CacheChatNodes();
            CacheReportNodes();
            _blockPopup = Utility.Other.Utilities.Select(RootTransformCache, transform, "BlockPopup");
            _txtBlockTarget = SelectText("txt_BlockTarget");
            _closeHint = SelectText("txt_CloseHint")?.gameObject;
            if (_blockPopup != null) CloseHintFlash.AttachIn(_blockPopup.transform);
            InitializeChatList();
        }

        /// <summary>
        /// Both the close button and the top banner close the view with the cancel sound. The two
        /// tab buttons route through OnClickTab.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", CloseView, Utility.UI.SoundType.Cancel);
            BindClick("img_NewsTopBanner", CloseView, Utility.UI.SoundType.Cancel);
            BindClick("btn_TabChat", () => OnClickTab(SocietiesNewsTab.Chat));
            BindClick("btn_TabReport", () => OnClickTab(SocietiesNewsTab.Report));
            BindClick("btn_Send", OnClickSend);
            BindClick("btn_Sticker", OnClickStickerToggle);
            BindClick("img_StickerMask", () => ToggleStickerPanel(false), Utility.UI.SoundType.Cancel);
            BindClick("img_BlockMask", HideBlockPopup, Utility.UI.SoundType.Cancel);
            BindClick("btn_BlockConfirm", OnClickBlockConfirm);
            BindClick("btn_BlockCancel", HideBlockPopup, Utility.UI.SoundType.Cancel);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            Utility.Event.EventMGR.Subscribe<SocietiesNewsEvent>(this);
            Utility.Event.EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesNewsEvent>(this);
            Utility.Event.EventMGR.UnSubscribe<BackEvent>(this);
        }

        /// <summary>
        /// Resets the session: empties the blocked-sender set, hides the popup and sticker panel,
        /// selects the chat tab, refreshes the empty tip and finishes with the canvas hidden.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            BlockedSenderIDs.Clear();
            ApplyStaticTexts();
            HideBlockPopup();
            ToggleStickerPanel(false);
            SwitchTab(SocietiesNewsTab.Chat);
            RefreshChatEmptyState();
            HideCanvas();
        }

        /// <summary>
        /// Texts are reapplied on every show. Then IsOpened is raised and the report tab dot is
        /// redrawn from the shared red-dot state.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyStaticTexts();
            IsOpened = true;
            RefreshReportDot();
        }

        /// <summary>
        /// The sound is stopped only when the canvas was showing, and before the base hide.
        /// Lowering IsOpened afterwards also makes IsChatVisible and IsReportVisible false.
        /// </summary>
        public override void HideCanvas()
        {
            if (IsShow)
            {
                Utility.Singleton.MonoSingleton<Utility.SoundMGR>.Inst.StopSoundsByID(193500);
            }

            base.HideCanvas();
            IsOpened = false;
        }

        /// <summary>
        /// Finds each tab's button, text and underline by name pattern, for example btn_TabChat,
        /// txt_TabChat and img_TabChatLine. A missing button skips its whole entry, which would
        /// move the later tab to a lower index. The lists are cleared first so that repeated calls
        /// do not add duplicates.
        /// </summary>
        private void CacheTabNodes()
        {
            _tabButtons.Clear();
            _tabTexts.Clear();
            _tabUnderlines.Clear();

            string[] tabNames = { "Chat", "Report" };
            for (var i = 0; i < tabNames.Length; i++)
            {
                var tab = SelectImage("btn_Tab" + tabNames[i]);
                if (tab == null) continue;
                _tabButtons.Add(tab);
                _tabTexts.Add(SelectText("txt_Tab" + tabNames[i]));
                var underline = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_Tab" + tabNames[i] + "Line");
                _tabUnderlines.Add(underline);
                ApplyTabWideSprite(tab);
                ApplyTabWideSprite(underline != null ? underline.GetComponent<Image>() : null);
            }

            _tabChatDot = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_TabChatDot");
            _tabReportDot = Utility.Other.Utilities.Select(RootTransformCache, transform, "img_TabReportDot");
            _chatPage = Utility.Other.Utilities.Select(RootTransformCache, transform, "ChatPage");
            _reportLockPage = Utility.Other.Utilities.Select(RootTransformCache, transform, "ReportLockPage");
        }

        private void CacheChatNodes()
        {
            _chatList = Utility.Other.Utilities.Select(RootTransformCache, transform, "ChatScrollView")?.GetComponent<SuperScrollView.LoopListView2>();
            _chatEmptyTip = Utility.Other.Utilities.Select(RootTransformCache, transform, "ChatEmptyTip");
            _txtChatEmptyTip = SelectText("txt_ChatEmptyTip");
            _txtChatKeepHint = SelectText("txt_ChatKeepHint");
            _inputChat = Utility.Other.Utilities.Select(RootTransformCache, transform, "input_Chat")?.GetComponent<InputField>();
            _imgSendBtn = SelectImage("btn_Send");
            _txtSendBtn = SelectText("txt_Send");
            _stickerPanel = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeStickerPanel);
            _stickerEmptyTip = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeStickerEmpty);

            var stickerScroll = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeStickerScroll)
                ?.GetComponent<Lobby.StickerLoopScrollInitialize>();
            if (stickerScroll != null)
            {
                // 缺 cell prefab 或 LoopScrollRect 時不初始化，面板只會顯示空提示
                if (stickerScroll.InboxItem != null && stickerScroll.GetComponent<UnityEngine.UI.LoopScrollRect>() != null)
                {
                    stickerScroll.Initialize();
                    stickerScroll.OnStickerClicked = OnClickStickerPick;
                    _stickerScroll = stickerScroll;
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[CanvasSocietiesNews] StickerLoopScroll 缺 LoopScrollRect 或 cell prefab，貼圖面板不會有內容。");
                }
            }

            // Listeners are removed before one is added, so caching again does not stack handlers.
            // Each edit re-evaluates the send button mask.
            if (_inputChat != null)
            {
                _inputChat.characterLimit = ChatMaxLength;
                _inputChat.onValueChanged.RemoveAllListeners();
                _inputChat.onValueChanged.AddListener(_ => RefreshSendButton());
            }
        }

        /// <summary>
        /// Same guarded setup as the sticker scroll: the scroll is kept and wired to the replay
        /// click only when its prefab and LoopScrollRect both exist.
        /// </summary>
        private void CacheReportNodes()
        {
            _reportPage = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeReportPage);
            _reportEmptyTip = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeReportEmpty);
            var reportScroll = Utility.Other.Utilities.Select(RootTransformCache, transform, NodeReportScroll)?.GetComponent<SocietiesReportLoopScrollInitialize>();
            if (reportScroll == null) return;
            // 缺 cell prefab 或 LoopScrollRect 時不初始化
            if (reportScroll.ReportItem == null || reportScroll.GetComponent<LoopScrollRect>() == null)
            {
                UnityEngine.Debug.LogWarning("[CanvasSocietiesNews] ReportLoopScroll 缺 LoopScrollRect 或 cell prefab，戰報列表不會有內容。");
                return;
            }
            reportScroll.Initialize();
            reportScroll.OnReplayClicked = OnClickReportReplay;
            _reportScroll = reportScroll;
        }

        // 分頁底圖改用左右邊框固定為 TabDotBorder 的複製 sprite，並依顯示高度校正 pixelsPerUnitMultiplier。
        private void ApplyTabWideSprite(Image img)
        {
            // Only unpacked sliced sprites wider than 160 pixels are rebuilt. That is twice
            // TabDotBorder, so the two 80-pixel side borders cannot overlap.
            if (img == null || img.sprite == null || img.type != Image.Type.Sliced) return;
            var src = img.sprite;
            if (src.packed) return;
            var rect = src.rect;
            if (rect.width <= 160f) return;

            // One copy is cached per source sprite, so tabs that share a sprite reuse it. The
            // pivot goes from pixels to a 0–1 fraction: pivot (100, 30) in a 200×60 rect gives
            // (0.5, 0.5). Top and bottom borders keep the source values.
            if (!_tabWideSprites.TryGetValue(src, out var wide))
            {
                var v = src.border;
                wide = Sprite.Create(
                    src.texture,
                    rect,
                    new Vector2(src.pivot.x / rect.width, src.pivot.y / rect.height),
                    src.pixelsPerUnit,
                    0,
                    SpriteMeshType.FullRect,
                    new Vector4(TabDotBorder, v.y, TabDotBorder, v.w));
                wide.name = src.name + "_TabWide";
                _tabWideSprites[src] = wide;
            }

            img.sprite = wide;
            // For example, a rect height of 60 shown at a height of 30 gives a multiplier of 2. A
            // zero or negative height leaves the multiplier unchanged, which avoids dividing by
            // zero.
            var h = ((RectTransform)img.transform).rect.height;
            if (h > 0f) img.pixelsPerUnitMultiplier = rect.height / h;
        }

        /// <summary>
        /// Destroys only the sprites created by ApplyTabWideSprite, not their source sprites.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var sprite in _tabWideSprites.Values)
            {
                if (sprite != null) UnityEngine.Object.Destroy(sprite);
            }
            _tabWideSprites.Clear();
        }

        /// <summary>
        /// Maps each source sprite to its wide-border copy. This instance owns the copies and
        /// empties the map in OnDestroy.
        /// </summary>
        private readonly Dictionary<Sprite, Sprite> _tabWideSprites = new Dictionary<Sprite, Sprite>();
    }
}
