/*
 * Shows story characters as cards in a scrolling gallery and opens a tapped card into an animated
 * chapter sheet, with a reader panel on top. Only cards near the viewport are built. Tapping an
 * owned character asks the server for that character's chapter states, scrolls the card into view,
 * clones it onto the motion layer and drives everything from one 0→1 progress value through Draw.
 * Chapters are read from the table row's numbered fields by reflection and given sequential and
 * level locks from the server's scene data. Each chapter then opens the reader, where it can be
 * claimed, or sends a PVE room request that records a key in CacheData so the next ShowCanvas
 * reopens the sheet directly. A Phase field gates every click and decides how Back unwinds, and
 * three tweens (progress, reader, timeout) are killed together on hide.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 學生故事：角色圖庫卡片點選後展開為章節列表，章節可閱讀、領取獎勵或進入章節戰鬥。
    /// 戰鬥返回（LastCharacterPlotKey）：依 key 重展開該卡章節。
    /// </summary>
    public class CanvasStudentStory : BaseUIController,
        IEventListener<PlotEvent>,
        IEventListener<LobbyEvent>,
        IEventListener<BackEvent>
    {
        /// <summary>
        /// Gallery row metrics in content units. A card is 309 tall and rows start 333 apart, which
        /// leaves a 24 gap; BuildRowPositions widens that gap when a card's art has a headSpill
        /// larger than HEAD_SPILL_FREE.
        /// </summary>
        private const float CARD_HEIGHT = 309f;
        private const float CARD_PITCH = 333f;
        private const float HEAD_SPILL_FREE = 55f;
        /// <summary>
        /// ActiveTop(i) = ACTIVE_TOP_BASE + HeadInset(i). It is both where the expanded card
        /// settles and the top margin SafeOffset keeps when aligning a card in the gallery.
        /// </summary>
        private const float ACTIVE_TOP_BASE = 18f;
        private const float HEAD_CLEARANCE = 8f;
        /// <summary>
        /// BANNER_FRAME_TOP serves twice. HeadInset only counts head spill beyond this value, and
        /// BuildChapters adds it to the bottom of the chapter content height.
        /// </summary>
        private const float BANNER_FRAME_TOP = 41f;
        private const float CARD_BOTTOM_PAD = 36f;
        private const float ALIGN_BOTTOM_MARGIN = 24f;
        private const float CHAPTER_X = 158f;             // 章節卡中心 x
        private const float CHAPTER_TOP = 23f;            // 章節區內：第 1 卡頂
        private const float CHAPTER_PITCH = 288f;         // 章卡頂到頂間距
        private const float CHAPTER_HEIGHT = 264f;
        private const float CHAPTER_BOTTOM_PAD = 41f;
        private const float SPINE_TOP = 90f;
        /// <summary>
        /// Slide distances for fade-ins: each chapter card rises ROW_RISE while it appears, and the
        /// reader panel rises READER_RISE while it opens.
        /// </summary>
        private const float ROW_RISE = 62f;
        private const float READER_RISE = 90f;
        /// <summary>
        /// Durations in seconds. Collapse scales EXPAND_DURATION by the current progress, so a
        /// sheet at half progress closes in about 0.31 s.
        /// </summary>
        private const float ALIGN_DURATION = 0.21f;
        private const float EXPAND_DURATION = 0.62f;
        private const float READER_OPEN_DURATION = 0.36f;
        private const float READER_CLOSE_DURATION = 0.28f;
        /// <summary>
        /// LOADING_TIMEOUT is how long a Loading request or a battle-return restore waits before
        /// the waiting overlay is dropped anyway.
        /// </summary>
        private const float LOADING_TIMEOUT = 8f;
        /// <summary>
        /// Used only by UpdateFade. The softness is the RectMask2D vertical feather; the two MAX
        /// values cap how far the top and bottom soft edges move in from the viewport edges.
        /// </summary>
        private const int FADE_SOFTNESS = 76;
        private const float FADE_TOP_MAX = 58f;
        private const float FADE_BOTTOM_MAX = 76f;
        private const int SPRITE_NAME_SUFFIX_LENGTH = 3;  // CharacterID 末碼 = 立繪後綴
        private const int MAX_CHAPTER_COUNT = 20;         // 資料表固定欄位上限
        /// <summary>
        /// Localization keys resolved through Loc when text is shown. KEY_READ falls back to
        /// FALLBACK_READ when the key resolves to an empty string.
        /// </summary>
        private const string KEY_TITLE = "8242";
        private const string KEY_CHAPTER_HEADING = "8243";
        private const string KEY_READER_TITLE = "8334";
        private const string KEY_LOCKED = "7207";
        private const string KEY_NOT_UNLOCKED = "31442";
        private const string KEY_CHALLENGE = "710";
        private const string KEY_UNLOCK = "8180";
        private const string KEY_CLAIM = "8244";
        private const string KEY_CLAIMED = "79";
        private const string KEY_NOT_OBTAINED = "7206";
        private const string KEY_OBTAIN_FIRST = "125";
        private const string KEY_READ = "8395";
        private const string KEY_CLAIM_FAILED = "979";
        private const string FALLBACK_READ = "閱讀";
        /// <summary>
        /// A chapter whose trimmed content equals NO_CONTENT counts as having no text. A battle
        /// chapter without text skips the reader and goes straight to battle.
        /// </summary>
        private const string NO_CONTENT = "0";
        /// <summary>
        /// Two-digit page counter for the reader, for example chapter 3 of 12 shows "03 / 12".
        /// </summary>
        private const string PAGE_FORMAT = "{0:00} / {1:00}";
        /// <summary>
        /// Compared with LocalizationMGR.CurrentImageSuffix; an exact match selects the English
        /// rail art, and any other suffix shows the Chinese one.
        /// </summary>
        private const string LOCALE_SUFFIX_EN = "_en";
        private const string BUTTON_ARROW = " ›";

        /// <summary>
        /// Forward path: Gallery → Loading → Aligning → Expanding → Open ⇄ ReaderOpening → Reading
        /// → ReaderClosing. Backward path: Open → Collapsing → Returning → Gallery. Click handlers
        /// and Draw's raycast switches all test this value.
        /// </summary>
        private enum Phase
        {
            Gallery,          // 圖庫：卡列捲動，點卡
            Loading,          // 向後端要該角色的 ChapterCharacterList
            Aligning,         // 捲動對齊選中卡
            Expanding,        // progress 0→1
            Open,             // 完全章節視圖
            Collapsing,       // progress 1→0：收回章節
            Returning,        // 捲回原列
            ReaderOpening,
            Reading,
            ReaderClosing
        }

        [Header("Art")]
        [SerializeField] private List<StudentStoryArt> _arts = new List<StudentStoryArt>(); // CharacterID 末碼 → 立繪
        [SerializeField] private StudentStoryCanvasSprites _sprites = new StudentStoryCanvasSprites();
        /// <summary>
        /// Filled by BuildRowPositions with one top y per _plotDataList entry. RowY computes a
        /// fallback for any index outside this list.
        /// </summary>
        private readonly List<float> _rowY = new List<float>();          // 各列 Y

        private Phase _phase = Phase.Gallery;
        /// <summary>
        /// A single progress tween is shared by alignment scrolls and expand/collapse, so starting
        /// one kills the other through PlayProgress.
        /// </summary>
        private Tween _tween;         // progress driver（Aligning / Expanding / Collapsing / Returning）
        private Tween _readerTween;   // Reader 轉場
        private Tween _timeoutTween;
        /// <summary>
        /// _progress is whatever was last passed to Draw. _readerProgress is whatever was last
        /// passed to DrawReader, and SyncFooter shows the claim button whenever it is above zero.
        /// </summary>
        private float _progress;
        private float _readerProgress;

        // Header chrome
        private Image _imgHeaderOutline;
        private Image _imgHeaderOutlineReader;
        private GameObject _objRailZh;
        private GameObject _objRailEn;
        private CanvasGroup _headerTitle;
        private CanvasGroup _headerTitleReader;
        private Text _txtHeaderTitle;
        private Text _txtHeaderTitleReader;
        /// <summary>
        /// Captured once in InitializeUI. DrawReader positions the reader relative to this value,
        /// so the slide never accumulates drift.
        /// </summary>
        private float _readerBaseY;

        // GALLERY LAYER
        private ScrollRect _galleryScroll;
        private RectTransform _galleryViewport;
        private RectTransform _galleryContent;
        private RectMask2D _galleryMask;
        private CanvasGroup _galleryGroup;
        private RectTransform _cardTemplate;
        private readonly List<StudentStoryCardView> _cards = new List<StudentStoryCardView>();
        /// <summary>
        /// Enabled rows, owned first. _cards is index-aligned with this list but may hold nulls for
        /// rows not yet built, and may hold more entries than rows after a reload; those extra
        /// cards are hidden.
        /// </summary>
        private List<ChapterCharactersClass> _plotDataList = new List<ChapterCharactersClass>();
        /// <summary>
        /// -1 means no card is selected. CreateActive, Draw and OpenReader index _cards with it
        /// only while a sheet is opening or open.
        /// </summary>
        private int _selectedIndex = -1;

        // EXPANDED LAYER
        private CanvasGroup _expandedGroup;
        private RectTransform _motionLayer;     // 浮動複本層（卡複本跨層動畫）
        private CanvasGroup _motionGroup;
        private StudentStoryCardView _activeCard;
        /// <summary>
        /// _returnScroll is the gallery scroll restored on collapse. _originY is the selected
        /// card's top relative to the viewport at the moment expansion starts, and it is the start
        /// point of the active card's move.
        /// </summary>
        private float _returnScroll;
        private float _originY;

        // FULL CHAPTER SHEET LAYER
        private CanvasGroup _chapterHeading;
        private Text _txtChapterHeading;
        private ScrollRect _chapterScroll;
        private RectTransform _chapterViewport;
        private RectTransform _chapterHeadingRect;
        /// <summary>
        /// Baselines captured at init. ApplyChapterLayout always offsets from them, so opening
        /// different characters one after another does not stack the insets.
        /// </summary>
        private float _chapterHeadingBaseY;
        private float _chapterViewportBaseY;
        private float _chapterViewportBaseSizeY;
        private RectTransform _chapterContent;
        private RectMask2D _chapterMask;
        private CanvasGroup _chapterGroup;
        private RectTransform _spine;
        private RectTransform _chapterTemplate;
        private readonly List<StudentStoryChapterView> _chapterViews = new List<StudentStoryChapterView>();
        /// <summary>
        /// _chapterDataList holds one entry per non-empty TITLE column. _chapterViews only grows;
        /// views beyond the current count are hidden rather than destroyed.
        /// </summary>
        private readonly List<PlotChapterData> _chapterDataList = new List<PlotChapterData>();

        /// <summary>
        /// Key of the opened character. It is sent with every chapter-list, done and RoomPVE
        /// request and is used to filter server responses.
        /// </summary>
        private string _currentKey;
        private int _currentCharacterId;

        // READER LAYER
        private CanvasGroup _readerGroup;
        private RectTransform _readerRect;
        private Text _txtReaderTitle;
        private Text _txtReaderSub;
        private readonly List<Text> _proseParagraphs = new List<Text>();
        private Text _txtPageRight;
        private ScrollRect _readerScroll;
        private RectTransform _readerViewport;
        private RectTransform _readerContent;
        private RectMask2D _readerMask;
        /// <summary>
        /// The chapter view shown in the reader; it is null whenever the reader is fully closed.
        /// </summary>
        private StudentStoryChapterView _readerChapter;
        /// <summary>
        /// Blocks repeat claim or challenge presses until a server reply (success or failure)
        /// clears it.
        /// </summary>
        private bool _isSendingDone;
        private bool _isEnteringBattle;            // 連點防重（章節內與 Reader 共用）
        private string _pendingBattleKey;          // 已送 RoomPVE 待確認的章角色 key（成功才計「已點」）
        private int _pendingBattleChapterId;
        /// <summary>
        /// Set only while a RoomPVE request is outstanding. It tells OnEnterBattleFailed to restore
        /// the saved card game type and clear the battle-return key.
        /// </summary>
        private bool _isAwaitingRoomPVE;
        private int _cardGameTypeBeforeBattle;

        /// <summary>
        /// True from RestoreFromBattle until the refreshed chapter list arrives or the timeout ends
        /// the wait. While it is set, chapter clicks are ignored.
        /// </summary>
        private bool _isRestoring;
        private GameObject _btnCloseView;
        private GameObject _btnClaim;
        private Image _imgClaim;
        private Text _txtClaim;

        #region Event

        /// <summary>
        /// PlotEvent router. Show and hide come from outside; the remaining cases are server
        /// replies to requests made by this screen.
        /// </summary>
        public void OnEventTrigger(PlotEvent events)
        {
            switch (events.Type)
            {
                case PlotEventType.ShowPlot:
                    ShowCanvas();
                    break;
                case PlotEventType.HidePlot:
                    HideCanvas();
                    break;

                case PlotEventType.UpdateAllChapterProgress:
                    UpdateAllChapterProgress(events.ChapterCharacterList);
                    break;
                case PlotEventType.UpdateChapterCharacterList:
                    OnChapterListArrived(events.ChapterCharacterList);
                    break;
                case PlotEventType.UpdatePlotAwardStatus:
                    OnAwardClaimed();
                    break;
                case PlotEventType.EnterBattleSucceeded:
                    OnEnterBattleSucceeded();
                    break;
                case PlotEventType.EnterBattleFailed:
                    OnEnterBattleFailed();
                    break;
                case PlotEventType.AwardClaimFailed:
                    OnAwardClaimFailed();
                    break;
            }
        }

        /// <summary>
        /// Entering the Plot target first asks for the "All" progress list, so the reply can be
        /// cached against cards as they are built. Any other target hides this screen if it is
        /// visible.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.Init:
                    HideCanvas();
                    break;
                case LobbyEventType.GoTo:
                    if (events.LobbyTarget == LobbyTarget.Plot)
                    {
                        Singleton<ClientSend>.Inst.ChapterCharacterList(null, "All");
                        ShowCanvas();
                        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Plot);
                    }
                    else if (IsShow)
                    {
                        HideCanvas();
                    }
                    break;
            }
        }

        /// <summary>
        /// Back events are ignored while the screen is hidden. Both close types go through
        /// OnClickBack, which either leaves the screen or unwinds one step of the current phase.
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            if (!IsShow) return;
            if (events.Type == BackEventType.ClosePlot || events.Type == BackEventType.ClosePlotDetail)
                OnClickBack();
        }

        #endregion

        #region Base Override

        /// <summary>
        /// Texts are re-localized on every show so a language change takes effect. LoadPlotData
        /// must run before RestoreFromBattle, because the restore looks up the saved key in the
        /// rebuilt _plotDataList.
        /// </summary>
        public override void ShowCanvas()
        {
            _txtHeaderTitle.text = Loc(KEY_TITLE);
            _txtHeaderTitleReader.text = Loc(KEY_READER_TITLE);
            _txtChapterHeading.text = Loc(KEY_CHAPTER_HEADING);
            ApplyLocaleArt();
            base.ShowCanvas();
            LoadPlotData();
            SoundEvent.Trigger(SoundEventType.PlayBGM, SceneType.Map_kk);
            if (!string.IsNullOrEmpty(Singleton<CacheData>.Inst.LastCharacterPlotKey))
                RestoreFromBattle();
        }

        /// <summary>
        /// Tweens are killed first so no completion callback runs after the reset. The waiting
        /// overlay is ended only in the two states in which this screen itself started it. The
        /// gallery then scrolls back to the top.
        /// </summary>
        public override void HideCanvas()
        {
            KillTweens();
            if (_phase == Phase.Loading || _isRestoring)
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            ResetToGallery();
            if (_galleryContent != null) SetScroll(_galleryContent, 0f);
            base.HideCanvas();
        }

        /// <summary>
        /// Components are looked up by object name, and several come from the same object:
        /// "Gallery" supplies the ScrollRect, mask and group, and "Chapters" and "ReaderScroll" do
        /// likewise. The base positions and sizes read here are the baselines the layout code
        /// offsets from later.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _imgHeaderOutline = GetCachedComponent<Image>("img_HeaderOutline");
            _imgHeaderOutlineReader = GetCachedComponent<Image>("img_HeaderOutlineReader");
            _objRailZh = GetCachedGameObject("img_ChapterRailZh");
            _objRailEn = GetCachedGameObject("img_ChapterRailEn");
            _headerTitle = GetCachedComponent<CanvasGroup>("txt_HeaderTitle");
            _headerTitleReader = GetCachedComponent<CanvasGroup>("txt_HeaderTitleReader");
            _txtHeaderTitle = GetCachedComponent<Text>("txt_HeaderTitle");
            _txtHeaderTitleReader = GetCachedComponent<Text>("txt_HeaderTitleReader");

            _galleryScroll = GetCachedComponent<ScrollRect>("Gallery");
            _galleryViewport = _galleryScroll.transform as RectTransform;
            _galleryContent = _galleryScroll.content;
            _galleryMask = GetCachedComponent<RectMask2D>("Gallery");
            _galleryGroup = GetCachedComponent<CanvasGroup>("Gallery");
            _cardTemplate = GetCachedComponent<RectTransform>("CardTemplate");

            _expandedGroup = GetCachedComponent<CanvasGroup>("Expanded");
            _motionLayer = GetCachedComponent<RectTransform>("MotionLayer");
            _motionGroup = GetCachedComponent<CanvasGroup>("MotionLayer");

            _chapterHeading = GetCachedComponent<CanvasGroup>("txt_ChapterHeading");
            _txtChapterHeading = GetCachedComponent<Text>("txt_ChapterHeading");
            _chapterScroll = GetCachedComponent<ScrollRect>("Chapters");
            _chapterViewport = _chapterScroll.transform as RectTransform;
            _chapterHeadingRect = _chapterHeading.transform as RectTransform;
            _chapterHeadingBaseY = _chapterHeadingRect.anchoredPosition.y;
            _chapterViewportBaseY = _chapterViewport.anchoredPosition.y;
            _chapterViewportBaseSizeY = _chapterViewport.sizeDelta.y;
            _chapterContent = _chapterScroll.content;
            _chapterMask = GetCachedComponent<RectMask2D>("Chapters");
            _chapterGroup = GetCachedComponent<CanvasGroup>("Chapters");
            _spine = GetCachedComponent<RectTransform>("img_Spine");
            _chapterTemplate = GetCachedComponent<RectTransform>("ChapterTemplate");

            _readerGroup = GetCachedComponent<CanvasGroup>("Reader");
            _readerRect = _readerGroup.transform as RectTransform;
            _readerBaseY = _readerRect.anchoredPosition.y;
            _txtReaderTitle = GetCachedComponent<Text>("txt_ReaderTitle");
            _txtReaderSub = GetCachedComponent<Text>("txt_ReaderSub");
            // The scene's single prose Text becomes entry 0. SetProse clones it for extra
            // paragraphs, so it must stay in the list.
            _proseParagraphs.Add(GetCachedComponent<Text>("txt_Prose"));
            _txtPageRight = GetCachedComponent<Text>("txt_PageRight");
            _readerScroll = GetCachedComponent<ScrollRect>("ReaderScroll");
            _readerViewport = _readerScroll.transform as RectTransform;
            _readerContent = _readerScroll.content;
            _readerMask = GetCachedComponent<RectMask2D>("ReaderScroll");

            _btnCloseView = GetCachedGameObject("btn_CloseView");
            _btnClaim = GetCachedGameObject("btn_Claim");
            _imgClaim = GetCachedComponent<Image>("img_ClaimPlate");
            _txtClaim = GetCachedComponent<Text>("txt_Claim");

            // Templates stay hidden; every clone made from them is activated explicitly.
            _cardTemplate.gameObject.SetActive(false);
            _chapterTemplate.gameObject.SetActive(false);
        }

        /// <summary>
        /// The gallery scroll listener also builds cards as they come into range. All three scroll
        /// areas refresh their edge fades on every scroll change.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            ClickEventWithSound closeEv = _btnCloseView.GetOrAddComponent<ClickEventWithSound>();
            closeEv.OnClickCall = OnClickBack;
            closeEv.SoundType = Utility.UI.SoundType.Cancel;
            _btnClaim.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickClaim;

            _galleryScroll.onValueChanged.AddListener(_ => { EnsureVisibleCards(); UpdateFade(_galleryMask, _galleryContent, _galleryViewport); });
            _chapterScroll.onValueChanged.AddListener(_ => UpdateFade(_chapterMask, _chapterContent, _chapterViewport));
            _readerScroll.onValueChanged.AddListener(_ => UpdateFade(_readerMask, _readerContent, _readerViewport));
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<PlotEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<PlotEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        /// <summary>
        /// Hiding during data initialization puts the screen into its reset Gallery state before it
        /// is first shown.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            KillTweens();
            base.OnDestroy();
        }

        #endregion

        #region Gallery

        private void ApplyLocaleArt()
        {
            bool en = MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == LOCALE_SUFFIX_EN;
            _objRailZh.SetActive(!en);
            _objRailEn.SetActive(en);
        }

        /// <summary>
        /// Rebuilds the gallery from the tables. Cards already built are rebound to the new order,
        /// and the progress cache is cleared first, so cards show no progress until the next "All"
        /// reply. Example with three rows and no art: ActiveTop(0) = 18 + 0 + 8 = 26, so the rows
        /// are at 26, 359 and 692, and the content height is 692 + 309 + 36 = 1037.
        /// </summary>
        private void LoadPlotData()
        {
            _plotDataList = GetEnabledChapterCharacters();
            SortByObtained(_plotDataList);      // 擁有者在前
            BuildRowPositions();
            _cardProgress.Clear();

            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] == null) continue;
                bool active = i < _plotDataList.Count;
                _cards[i].Rect.gameObject.SetActive(active);
                if (active) BindCard(i);
            }

            SetHeight(_galleryContent, _plotDataList.Count == 0
                ? 0f
                : RowY(_plotDataList.Count - 1) + CARD_HEIGHT + CARD_BOTTOM_PAD);

            // While a battle return is pending, building is left to RestoreFromBattle, which
            // scrolls to the saved card first.
            if (string.IsNullOrEmpty(Singleton<CacheData>.Inst.LastCharacterPlotKey))
                EnsureVisibleCards();
            UpdateFade(_galleryMask, _galleryContent, _galleryViewport);
            SyncFooter();
        }

        /// <summary>
        /// 圖庫懶建立：卡片 View 僅在進入視窗附近時才生成，捲動 OnValueChanged 呼叫。
        /// </summary>
        private void EnsureVisibleCards()
        {
            // Builds every row that overlaps [scroll − 333, scroll + viewH + 333]. For example,
            // with scroll 0 and viewport 1000, a row at 1400 is skipped and a row at 1300 is
            // built. When the viewport height reads 0, both tests are skipped and every row is
            // built.
            float viewH = _galleryViewport != null ? _galleryViewport.rect.height : 0f;
            float y = GetScroll(_galleryContent);
            float margin = CARD_PITCH;   // 約 ±1 張緩衝
            float lo = y - margin;
            float hi = y + viewH + margin;

            for (int i = 0; i < _plotDataList.Count; i++)
            {
                float rowY = RowY(i);
                if (viewH > 0f && rowY + CARD_HEIGHT < lo) continue;   // 視窗上方 → 略過建立
                if (viewH > 0f && rowY >= hi) continue;                 // 視窗下方 → 略過建立
                EnsureCardBuilt(i);
            }
        }

        /// <summary>
        /// Builds one card on demand. It pads _cards with nulls up to the index, then inserts the
        /// new object just before the next built card so the hierarchy order follows row order. If
        /// a sheet is open for this row, the source card is hidden as CreateActive would have done.
        /// </summary>
        private void EnsureCardBuilt(int index)
        {
            if (index < 0 || index >= _plotDataList.Count) return;
            if (index >= _cards.Count)
            {
                while (_cards.Count <= index) _cards.Add(null);
            }
            if (_cards[index] != null) return;

            RectTransform rect = Instantiate(_cardTemplate, _galleryContent);
            rect.name = $"Card_{index + 1}";
            rect.gameObject.SetActive(true);
            for (int i = index + 1; i < _cards.Count; i++)
            {
                if (_cards[i] == null) continue;
                rect.SetSiblingIndex(_cards[i].Rect.GetSiblingIndex());
                break;
            }
            _cards[index] = new StudentStoryCardView(rect, OnClickCard);
            BindCard(index);
            if (_activeCard != null && index == _selectedIndex) rect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places the card at its row and fills it from table data. Cached progress is applied
        /// because the "All" reply may have arrived before this card existed.
        /// </summary>
        private void BindCard(int i)
        {
            ChapterCharactersClass data = _plotDataList[i];
            StudentStoryCardView card = _cards[i];
            card.Rect.anchoredPosition = new Vector2(0f, -RowY(i));
            card.SetData(data.CHAPTER_CHARACTER_KEY,
                data.BATTLE_CHARACTER,
                GetCharacterName(data.BATTLE_CHARACTER),
                Loc(data.NAME),
                IsObtained(data.BATTLE_CHARACTER),
                Loc(KEY_NOT_OBTAINED),
                FindArt(data.BATTLE_CHARACTER));
            // 進度可能早於 BindCard 到達：補套已快取的完成/紅點
            if (_cardProgress.TryGetValue(data.CHAPTER_CHARACTER_KEY, out CardProgress p))
            {
                card.SetCleared(p.Cleared);
                card.SetRedPoint(p.Red);
            }
        }

        /// <summary>
        /// Keeps a row only when BATTLE_CHARACTER parses as an integer, the character exists in
        /// CharacterTable, and its ENABLED field equals the literal "啟用". A null table yields an
        /// empty list.
        /// </summary>
        private static List<ChapterCharactersClass> GetEnabledChapterCharacters()
        {
            List<ChapterCharactersClass> all = Singleton<ChapterCharactersTable>.Inst.GetAllChapterCharacters();
            List<ChapterCharactersClass> results = new List<ChapterCharactersClass>(all?.Count ?? 0);
            if (all == null) return results;

            foreach (ChapterCharactersClass data in all)
            {
                if (!int.TryParse(data.BATTLE_CHARACTER, out int characterId)) continue;
                CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(characterId);
                if (character != null && character.ENABLED == "啟用") results.Add(data);
            }
            return results;
        }

        /// <summary>擁有者在前（穩定分割）。</summary>
        private static void SortByObtained(List<ChapterCharactersClass> list)
        {
            List<ChapterCharactersClass> owned = new List<ChapterCharactersClass>(list.Count);
            List<ChapterCharactersClass> unowned = new List<ChapterCharactersClass>(list.Count);
            foreach (ChapterCharactersClass d in list)
                (IsObtained(d.BATTLE_CHARACTER) ? owned : unowned).Add(d);
            list.Clear();
            list.AddRange(owned);
            list.AddRange(unowned);
        }

        /// <summary>
        /// Owned means the id appears in CacheData's character list. A non-numeric id or a missing
        /// list counts as not owned.
        /// </summary>
        private static bool IsObtained(string battleCharacter)
        {
            if (!int.TryParse(battleCharacter, out int id)) return false;
            List<CharacterDataInfo> owned = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            return owned != null && owned.Find(x => x.CharacterID == id) != null;
        }

        /// <summary>
        /// Returns the localized name through the row's name id, or an empty string when the id
        /// does not parse or has no row.
        /// </summary>
        private static string GetCharacterName(string battleCharacter)
        {
            if (!int.TryParse(battleCharacter, out int id)) return string.Empty;
            CharacterClass row = Singleton<CharacterTable>.Inst.FindDataByID(id);
            if (row == null) return string.Empty;
            return Loc(row.CHARACTERS_NAME_ID.ToString());
        }

        /// <summary>由 CharacterID 末碼找立繪。</summary>
        private StudentStoryArt FindArt(string battleCharacter)
        {
            string suffix = battleCharacter != null && battleCharacter.Length >= SPRITE_NAME_SUFFIX_LENGTH
                ? battleCharacter.Substring(battleCharacter.Length - SPRITE_NAME_SUFFIX_LENGTH)
                : battleCharacter;
            return _arts.Find(a => a != null && a.characterSuffix == suffix);
        }

        /// <summary>
        /// 全量章節進度：逐筆快取到每張卡。
        /// 完成 = ChapterScenes 中該角色「全部」章 IsDone。
        /// </summary>
        private void UpdateAllChapterProgress(List<ChapterCharacterListData> list)
        {
            if (list == null) return;
            foreach (ChapterCharacterListData data in list)
            {
                if (data == null || string.IsNullOrEmpty(data.ChapterCharacterKey)) continue;
                bool cleared = data.ChapterScenes != null && data.ChapterScenes.Count > 0
                    && data.ChapterScenes.TrueForAll(s => s != null && s.IsDone);
                bool red = ChapterCharacterRedChecker.HasAnyRed(data);
                _cardProgress[data.ChapterCharacterKey] = new CardProgress { Cleared = cleared, Red = red };
                foreach (StudentStoryCardView card in _cards)
                {
                    if (card == null) continue;
                    if (card.PlotKey != data.ChapterCharacterKey) continue;
                    card.SetCleared(cleared);
                    card.SetRedPoint(red);
                }
                if (_activeCard != null && _activeCard.PlotKey == data.ChapterCharacterKey)
                {
                    _activeCard.SetCleared(cleared);
                    _activeCard.SetRedPoint(red);
                }
            }
        }

        #region Card Expand & Chapter Sheet

        /// <summary>
        /// Only reacts in Gallery. For an owned character it records the selection, switches to
        /// Loading, locks the gallery, shows the waiting overlay and requests this one key. If no
        /// matching reply arrives within 8 s, the timeout resets to the gallery.
        /// </summary>
        private void OnClickCard(StudentStoryCardView card)
        {
            if (_phase != Phase.Gallery) return;
            int index = _cards.IndexOf(card);
            if (index < 0 || index >= _plotDataList.Count) return;
            if (!IsObtained(card.CharacterId))
            {
                ShowNotice(Loc(KEY_OBTAIN_FIRST));
                return;
            }

            _selectedIndex = index;
            _currentKey = card.PlotKey;
            _currentCharacterId = int.TryParse(card.CharacterId, out int charId) ? charId : 0;
            _phase = Phase.Loading;
            SetGalleryLocked(true);
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            Singleton<ClientSend>.Inst.ChapterCharacterList(new List<string> { _currentKey });
            _timeoutTween?.Kill();
            // The phase check makes the timeout a no-op once the reply has moved the phase on or
            // Back has already reset it.
            _timeoutTween = DOVirtual.DelayedCall(LOADING_TIMEOUT, () =>
            {
                // 逾時未收到回包：復原，不留遮蔽
                if (_phase != Phase.Loading) return;
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                ResetToGallery();
            });
        }

        /// <summary>
        /// Replies for other keys are dropped. In Loading the reply builds the sheet and starts the
        /// open animation, then returns. During a restore it ends the wait and falls through. With
        /// a selection present, it refreshes lock and red-point states, and the claim button too if
        /// the reader is open.
        /// </summary>
        private void OnChapterListArrived(List<ChapterCharacterListData> list)
        {
            if (!IsShow || list == null || list.Count == 0) return;
            ChapterCharacterListData data = list.Find(d => d != null && d.ChapterCharacterKey == _currentKey);
            if (data == null)
                return;

            if (_phase == Phase.Loading)
            {
                _timeoutTween?.Kill();
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                BuildChapters();
                ApplyChapterStates(data);
                StartOpen();
                return;
            }
            if (_isRestoring)
            {
                _isRestoring = false;
                _timeoutTween?.Kill();
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            }

            // 章節視圖已開啟時刷新進度
            if (_selectedIndex >= 0)
            {
                ApplyChapterStates(data);
                if (_readerChapter != null) RefreshClaimButton();
            }
        }

        /// <summary>
        /// Creates any extra views needed, then binds each chapter. A battle chapter with no label
        /// part takes the previous label. All titles are set to the smallest fitted size so they
        /// match. With 5 chapters the content height is 23 + 288×4 + 264 + 41 = 1480 and the spine
        /// is 1152; with one chapter or none the spine height is 0.
        /// </summary>
        private void BuildChapters()
        {
            LoadChapterData(GetPlotDataByKey(_currentKey));
            for (int i = _chapterViews.Count; i < _chapterDataList.Count; i++)
            {
                RectTransform rect = Instantiate(_chapterTemplate, _chapterContent);
                rect.name = $"Chapter_{i + 1}";
                _chapterViews.Add(new StudentStoryChapterView(rect, _sprites, OnClickChapter));
            }
            bool hasRedPoint = ChapterCharacterRedChecker.GetCharacterLevel(_currentCharacterId.ToString()) > 0;
            string groupLabel = string.Empty;       // 無章標的戰鬥章沿用前一章標
            int groupFit = int.MaxValue;            // 全章共用最小 FitTitleSize
            for (int i = 0; i < _chapterViews.Count; i++)
            {
                bool active = i < _chapterDataList.Count;
                _chapterViews[i].Rect.gameObject.SetActive(active);
                if (!active) continue;
                PlotChapterData data = _chapterDataList[i];
                SplitTitle(data.chapterTitle, out string label, out string title);
                if (string.IsNullOrEmpty(label) && data.IsBattle)
                    label = groupLabel;
                else if (!string.IsNullOrEmpty(label))
                    groupLabel = label;
                _chapterViews[i].SetData(data, i + 1, label, title, hasRedPoint);
                groupFit = Mathf.Min(groupFit, _chapterViews[i].FitTitleSize());
            }
            if (groupFit != int.MaxValue)
                for (int i = 0; i < _chapterDataList.Count && i < _chapterViews.Count; i++)
                    _chapterViews[i].ApplyTitleSize(groupFit);

            int activeCount = _chapterDataList.Count;
            SetHeight(_chapterContent, activeCount == 0
                ? 0f
                : CHAPTER_TOP + CHAPTER_PITCH * (activeCount - 1) + CHAPTER_HEIGHT + BANNER_FRAME_TOP);
            SetHeight(_spine, activeCount <= 1 ? 0f : CHAPTER_PITCH * (activeCount - 1));
            // Resets the chapter list to the top so every open starts at chapter 1.
            SetScroll(_chapterContent, 0f);
            UpdateFade(_chapterMask, _chapterContent, _chapterViewport);
        }

        /// <summary>
        /// Copies server done flags onto chapters by id, then applies sequential locking: done
        /// chapters are open, the first unfinished one is the open frontier, and every later one is
        /// locked. For done, done, not, not the result is open, open, frontier, locked. A level
        /// lock overrides the footer and removes the frontier highlight. With null data, as during
        /// restore, the flags keep their previous values.
        /// </summary>
        private void ApplyChapterStates(ChapterCharacterListData data)
        {
            if (data?.ChapterScenes != null)
            {
                foreach (SceneData scene in data.ChapterScenes)
                {
                    if (scene == null) continue;
                    PlotChapterData chapter = _chapterDataList.Find(d => d != null && d.chapterId == scene.ID);
                    if (chapter != null) chapter.isDone = scene.IsDone;
                }
            }

            int characterLevel = ChapterCharacterRedChecker.GetCharacterLevel(_currentCharacterId.ToString());
            bool seenUnfinished = false;
            for (int i = 0; i < _chapterDataList.Count && i < _chapterViews.Count; i++)
            {
                PlotChapterData chapter = _chapterDataList[i];
                bool isLock;
                bool isFrontier = false;
                if (chapter.isDone) isLock = false;
                else if (!seenUnfinished)
                {
                    isLock = false;
                    isFrontier = true;
                    seenUnfinished = true;
                }
                else isLock = true;
                chapter.isLock = isLock;

                bool isBattle = chapter.IsBattle;
                bool levelLocked = !chapter.isDone && IsLevelLocked(chapter, characterLevel);
                string footer;
                if (levelLocked) footer = "LV." + chapter.lockRequirementLevel + " " + Loc(KEY_UNLOCK);
                else if (isLock) footer = Loc(KEY_LOCKED);
                else footer = (isBattle ? Loc(KEY_CHALLENGE) : Loc(KEY_READ, FALLBACK_READ)) + BUTTON_ARROW;
                _chapterViews[i].SetState(isLock || levelLocked, isFrontier && !levelLocked, footer, _sprites);
                bool red = !isLock && ChapterCharacterRedChecker.IsSceneRed(_currentKey, chapter.chapterId,
                    chapter.isDone, isBattle, chapter.storyPrerequisite, characterLevel);
                _chapterViews[i].SetRedPoint(red);
            }
        }

        /// <summary>
        /// A level of 0 or less never locks. A requirement that does not parse counts as 0. For
        /// example, level 5 with requirement "10" is locked and level 10 is not.
        /// </summary>
        private static bool IsLevelLocked(PlotChapterData chapter, int characterLevel)
        {
            if (characterLevel <= 0) return false;
            int required = int.TryParse(chapter.lockRequirementLevel, out int lv) ? lv : 0;
            return characterLevel < required;
        }

        /// <summary>
        /// Looks in the filtered list first, then falls back to the full table, so a key that was
        /// filtered out can still load its chapters.
        /// </summary>
        private ChapterCharactersClass GetPlotDataByKey(string key)
        {
            return _plotDataList.Find(d => d.CHAPTER_CHARACTER_KEY == key)
                ?? Singleton<ChapterCharactersTable>.Inst.FindDataByKey(key);
        }

        /// <summary>
        /// Reads columns TITLE_01 to TITLE_20. A column is skipped when its TITLE or CONTENT field
        /// is missing or its title is empty, so chapterId is the column number, not the list
        /// position: titles in 01, 02 and 04 give ids 1, 2 and 4. The other columns are optional
        /// and default to empty. The level requirement is the second prerequisite entry, or "0"
        /// when there are fewer than two.
        /// </summary>
        private void LoadChapterData(ChapterCharactersClass plotData)
        {
            _chapterDataList.Clear();
            if (plotData == null)
            {
                Debug.LogWarning("[CanvasStudentStory] Plot data not found for key: " + _currentKey);
                return;
            }

            Type plotType = typeof(ChapterCharactersClass);
            for (int i = 1; i <= MAX_CHAPTER_COUNT; i++)
            {
                FieldInfo titleField = plotType.GetField($"TITLE_{i:D2}", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo contentField = plotType.GetField($"CONTENT_{i:D2}", BindingFlags.Public | BindingFlags.Instance);
                if (titleField == null || contentField == null) continue;

                string rawTitle = titleField.GetValue(plotData) as string;
                if (string.IsNullOrEmpty(rawTitle)) continue;

                string rawContent = contentField.GetValue(plotData) as string;
                List<string> sceneIds = plotType.GetField($"SCENE_ID_{i:D2}", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(plotData) as List<string> ?? new List<string>();
                List<int> storyPrereqs = plotType.GetField($"STORY_PREREQUISITE_{i:D2}", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(plotData) as List<int> ?? new List<int>();
                string storyCondition = plotType.GetField($"STORY_CONDITION_{i:D2}", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(plotData) as string ?? string.Empty;
                List<List<string>> awards = plotType.GetField($"ITEM_ID_{i:D2}", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(plotData) as List<List<string>> ?? new List<List<string>>();
                _chapterDataList.Add(new PlotChapterData
                {
                    chapterId = i,
                    sceneId = sceneIds,
                    storyPrerequisite = storyPrereqs,
                    storyCondition = storyCondition,
                    isLock = _chapterDataList.Count != 0,
                    isDone = false,
                    chapterTitle = Loc(rawTitle),
                    chapterContent = Loc(rawContent ?? string.Empty),
                    hasContent = !string.IsNullOrWhiteSpace(rawContent) && rawContent.Trim() != NO_CONTENT,
                    lockRequirementLevel = storyPrereqs.Count > 1 ? storyPrereqs[1].ToString() : "0",
                    awards = awards
                });
            }
        }

        /// <summary>「一|醒來的症狀」→ label=「一」、title=「醒來的症狀」；無分隔符則 label 空。</summary>
        private static void SplitTitle(string fullTitle, out string label, out string title)
        {
            if (fullTitle == null) fullTitle = string.Empty;
            // Splits on the first ASCII or full-width bar; anything after a second bar stays in
            // the title.
            int i = fullTitle.IndexOfAny(new[] { '|', '｜' });
            if (i >= 0)
            {
                label = fullTitle.Substring(0, i).Trim();
                title = fullTitle.Substring(i + 1).Trim();
            }
            else
            {
                label = string.Empty;
                title = fullTitle.Trim();
            }
        }

        #endregion

        #region Chapter Reader

        /// <summary>
        /// Checks run in this order: level lock (with a level notice), then sequential lock, then a
        /// battle chapter without text goes straight to battle. Everything else, including battle
        /// chapters that have text, opens the reader, whose button then reads as a challenge.
        /// </summary>
        private void OnClickChapter(StudentStoryChapterView view)
        {
            if (_phase != Phase.Open || _isRestoring || view.Data == null) return;
            PlotChapterData chapter = view.Data;
            int characterLevel = ChapterCharacterRedChecker.GetCharacterLevel(_currentCharacterId.ToString());
            if (!chapter.isDone && IsLevelLocked(chapter, characterLevel))
            {
                ShowNotice("LV." + chapter.lockRequirementLevel + " " + Loc(KEY_UNLOCK));
                return;
            }
            if (chapter.isLock)
            {
                ShowNotice(Loc(KEY_NOT_UNLOCKED));
                return;
            }
            if (chapter.IsBattle && !chapter.hasContent)
            {
                StartBattle(chapter);
                return;
            }
            OpenReader(view);
        }

        /// <summary>章節戰鬥入口：送 RoomPVE 開單人 PVE 房。</summary>
        private void StartBattle(PlotChapterData chapter)
        {
            if (_isEnteringBattle) return;
            _isEnteringBattle = true;
            _pendingBattleKey = _currentKey;
            _pendingBattleChapterId = chapter.chapterId;
            EnterBattle(chapter.chapterId);
        }

        /// <summary>章節戰鬥送 RoomPVE（章節內 StartBattle 與 Reader 共用），技能取自角色備註中使用中的組合。</summary>
        private void EnterBattle(int sceneId)
        {
            List<int> userSkills = new List<int>();
            if (Singleton<UserEditorHandler>.Inst.GetUserRemark() != null && Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData().Count > 0)
            {
                RemarkCharacterGetClass remarkCharacter = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(_currentCharacterId);
                if (remarkCharacter != null)
                {
                    foreach (RemarkShortCutData skill in remarkCharacter.SkillDatas)
                    {
                        if (skill.isUsing) { userSkills = skill.SkillList; break; }
                    }
                }
            }
            _cardGameTypeBeforeBattle = Singleton<CacheData>.Inst.GetCardGameType();
            _isAwaitingRoomPVE = true;
            Singleton<CacheData>.Inst.SetCardGameType(41);
            Singleton<CacheData>.Inst.LastCharacterPlotKey = _currentKey;
            Singleton<CacheData>.Inst.LastCharacterPlotCharacterId = _currentCharacterId;
            Singleton<ClientSend>.Inst.RoomPVE("", "", _currentKey, sceneId, _currentCharacterId, userSkills);
        }

        /// <summary>戰鬥返回：依 LastCharacterPlotKey 找卡直接展開章節，並重拉該角色章節狀態。</summary>
        private void RestoreFromBattle()
        {
            string key = Singleton<CacheData>.Inst.LastCharacterPlotKey;
            int index = _plotDataList.FindIndex(d => d.CHAPTER_CHARACTER_KEY == key);
            Singleton<CacheData>.Inst.LastCharacterPlotKey = "";
            Singleton<CacheData>.Inst.LastCharacterPlotCharacterId = 0;
            if (index < 0)
            {
                EnsureVisibleCards();
                return;
            }

            EnsureCardBuilt(index);
            KillTweens();
            ResetToGallery();
            _selectedIndex = index;
            _currentKey = key;
            _currentCharacterId = int.TryParse(_cards[index].CharacterId, out int charId) ? charId : 0;
            float scroll = SafeOffset(index, 0f);
            SetScroll(_galleryContent, scroll);
            EnsureVisibleCards();
            _returnScroll = scroll;
            _originY = RowY(index) - GetScroll(_galleryContent);
            BuildChapters();
            ApplyChapterStates(null);
            CreateActive();
            _phase = Phase.Open;
            SetGalleryLocked(true);
            Draw(1f);
            _isRestoring = true;
            WaitingEvent.Trigger(WaitingEventType.StartWaiting);
            _timeoutTween?.Kill();
            _timeoutTween = DOVirtual.DelayedCall(LOADING_TIMEOUT, () =>
            {
                if (!_isRestoring) return;
                _isRestoring = false;            // 等待逾時：放行已開章節視圖
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);
            });
            Singleton<ClientSend>.Inst.ChapterCharacterList(new List<string> { _currentKey });
        }

        /// <summary>
        /// The current scroll is clamped first and kept as the return point. After the alignment
        /// scroll, _originY is measured from the actual scroll reached. The phase becomes Open
        /// before the final Draw(1), because Draw only enables sheet raycasts in Open.
        /// </summary>
        private void StartOpen()
        {
            _returnScroll = Bound(_galleryContent, _galleryViewport, GetScroll(_galleryContent));
            float target = SafeOffset(_selectedIndex, _returnScroll);
            _phase = Phase.Aligning;
            _progress = 0f;
            ScrollGalleryTo(target, () =>
            {
                _originY = RowY(_selectedIndex) - GetScroll(_galleryContent);
                CreateActive();
                _phase = Phase.Expanding;
                Draw(0f);
                PlayProgress(0f, 1f, EXPAND_DURATION, Draw, () =>
                {
                    _phase = Phase.Open;
                    Draw(1f);
                });
            });
        }

        /// <summary>
        /// Unwinds one level depending on the phase. An interrupted Expanding reverses from the
        /// current progress: from 0.5 it takes 0.31 s, then scrolls back to the saved position.
        /// Gallery, Collapsing and Returning are ignored, so repeated Back presses do not restart
        /// the collapse.
        /// </summary>
        private void Collapse()
        {
            switch (_phase)
            {
                case Phase.ReaderOpening:
                case Phase.Reading:
                case Phase.ReaderClosing:
                    CloseReader();
                    break;
                case Phase.Loading:
                    _timeoutTween?.Kill();
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);   // 主動取消自己開的等待
                    ResetToGallery();
                    break;
                case Phase.Aligning:
                    KillTweens();
                    ResetToGallery();
                    break;
                case Phase.Expanding:
                case Phase.Open:
                    _phase = Phase.Collapsing;
                    SyncFooter();
                    PlayProgress(_progress, 0f, EXPAND_DURATION * _progress, Draw, () =>
                    {
                        ClearActive();
                        _phase = Phase.Returning;
                        Draw(0f);
                        ScrollGalleryTo(_returnScroll, ResetToGallery);
                    });
                    break;
            }
        }

        // 讓選中卡完整落在視窗內（上緣留 ActiveTop、下緣留 ALIGN_BOTTOM_MARGIN）
        private float SafeOffset(int index, float current)
        {
            float viewportH = _galleryViewport.rect.height;
            float y = RowY(index) - current;
            float bottom = y + CARD_HEIGHT;
            float top = ActiveTop(index);
            if (y < top)
                return Bound(_galleryContent, _galleryViewport, RowY(index) - top);
            if (bottom > viewportH - ALIGN_BOTTOM_MARGIN)
                return Bound(_galleryContent, _galleryViewport, RowY(index) + CARD_HEIGHT - (viewportH - ALIGN_BOTTOM_MARGIN));
            return current;
        }

        /// <summary>
        /// The clone lives on the motion layer so it can move above the fading gallery. Its
        /// materials are cleared so the gallery's scroll-fade material no longer affects it, and
        /// tapping it collapses the sheet. The source card is hidden so it does not show twice.
        /// </summary>
        private void CreateActive()
        {
            ClearActive();
            ApplyChapterLayout(_selectedIndex);
            StudentStoryCardView source = _cards[_selectedIndex];
            RectTransform clone = Instantiate(source.Rect, _motionLayer);
            clone.name = "ActiveCard";
            ClearScrollFadeMaterial(clone);
            clone.anchoredPosition = new Vector2(0f, -_originY);
            _activeCard = new StudentStoryCardView(clone, _ => Collapse());
            source.Rect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Moves the heading and viewport down by the art's extra head spill and shrinks the
        /// viewport by the same amount, so a tall head does not overlap chapter one. Example: spill
        /// 70 gives HeadInset 37, so inset = 29.
        /// </summary>
        private void ApplyChapterLayout(int index)
        {
            float inset = HeadInset(index) - HEAD_CLEARANCE;
            _chapterHeadingRect.anchoredPosition = new Vector2(_chapterHeadingRect.anchoredPosition.x,
                _chapterHeadingBaseY - inset);
            _chapterViewport.anchoredPosition = new Vector2(_chapterViewport.anchoredPosition.x,
                _chapterViewportBaseY - inset);
            _chapterViewport.sizeDelta = new Vector2(_chapterViewport.sizeDelta.x, _chapterViewportBaseSizeY - inset);
            UpdateFade(_chapterMask, _chapterContent, _chapterViewport);
        }

        /// <summary>
        /// Destroys the clone and re-shows every built card that still has a row. This also
        /// restores the source card that CreateActive hid.
        /// </summary>
        private void ClearActive()
        {
            if (_activeCard != null)
            {
                Destroy(_activeCard.Rect.gameObject);
                _activeCard = null;
            }
            for (int i = 0; i < _cards.Count; i++)
            {
                if (_cards[i] != null) _cards[i].Rect.gameObject.SetActive(i < _plotDataList.Count);
            }
        }

        /// <summary>
        /// Clears all selection, reader and battle-guard state and unlocks the gallery. It does not
        /// kill tweens itself; callers that need that call KillTweens first. The drawing step is
        /// skipped until InitializeUI has cached the groups.
        /// </summary>
        private void ResetToGallery()
        {
            ClearActive();
            _phase = Phase.Gallery;
            _selectedIndex = -1;
            _progress = 0f;
            _readerProgress = 0f;
            _readerChapter = null;
            _isSendingDone = false;
            _isEnteringBattle = false;
            _isRestoring = false;
            _pendingBattleKey = null;
            SetGalleryLocked(false);
            if (_galleryGroup != null)
            {
                Draw(0f);
                DrawReader(0f);
            }
        }

        /// <summary>
        /// Renders one frame from progress. The gallery fades out over the first quarter (gone by
        /// 0.25). The heading fades in over 0.24–0.54 and the spine grows over 0.26–0.91. Chapter i
        /// starts at 0.28 + 0.06·min(i,4): at progress 0.64, chapter 0 has eased to 0.9375 and sits
        /// about 3.9 below its slot. Input to the sheet is enabled only in Open.
        /// </summary>
        private void Draw(float progress)
        {
            _progress = progress;
            float eased = EaseOutQuart(progress);

            bool hasActive = _activeCard != null;
            if (hasActive)
            {
                _activeCard.Rect.anchoredPosition = new Vector2(0f,
                    -Mathf.Lerp(_originY, ActiveTop(_selectedIndex), eased));
                _activeCard.SetToggleOpen(Mathf.Clamp01(progress * 4f));
            }
            _galleryGroup.alpha = 1f - Mathf.Clamp01(progress * 4f);
            _galleryGroup.blocksRaycasts = progress <= 0.3f && _phase == Phase.Gallery;

            bool isOpen = _phase == Phase.Open;
            _chapterGroup.gameObject.SetActive(hasActive);
            _chapterHeading.gameObject.SetActive(hasActive);
            _chapterGroup.blocksRaycasts = isOpen;
            _chapterScroll.vertical = isOpen;
            _motionGroup.blocksRaycasts = isOpen;
            _chapterHeading.alpha = Mathf.Clamp01((progress - 0.24f) / 0.3f);
            _spine.localScale = new Vector3(1f, EaseOutQuart((progress - 0.26f) / 0.65f), 1f);
            for (int i = 0; i < _chapterViews.Count; i++)
            {
                if (!_chapterViews[i].Rect.gameObject.activeSelf) continue;
                float cardStart = READER_CLOSE_DURATION + Mathf.Min(i, 4) * 0.06f;
                float cardEased = EaseOutQuart((progress - cardStart) / (1f - cardStart));
                _chapterViews[i].Group.alpha = cardEased;
                _chapterViews[i].Rect.anchoredPosition = new Vector2(CHAPTER_X, -(CHAPTER_TOP + CHAPTER_PITCH * i)
                    - (1f - cardEased) * ROW_RISE);
            }
            SyncFooter();
        }

        /// <summary>
        /// Also halts any inertia so a locked gallery stops immediately.
        /// </summary>
        private void SetGalleryLocked(bool locked)
        {
            if (_galleryScroll == null) return;
            _galleryScroll.StopMovement();
            _galleryScroll.vertical = !locked;
            _galleryGroup.blocksRaycasts = !locked;
        }

        /// <summary>
        /// Fills the reader while it is still invisible. The layout is rebuilt before the scroll
        /// reset so UpdateFade sees the new content height. Draw(1) in ReaderOpening turns off the
        /// sheet's input before the reader starts fading in.
        /// </summary>
        private void OpenReader(StudentStoryChapterView view)
        {
            if (_phase != Phase.Open) return;
            _readerChapter = view;
            _isSendingDone = false;
            PlotChapterData data = view.Data;

            SplitTitle(data.chapterTitle, out string label, out string title);
            _txtReaderTitle.text = string.IsNullOrEmpty(label) ? title : label + "｜" + title;
            StudentStoryCardView heroCard = _cards[_selectedIndex];
            _txtReaderSub.text = string.IsNullOrEmpty(heroCard.StoryName)
                ? heroCard.CharacterName : heroCard.CharacterName + " · " + heroCard.StoryName;
            SetProse(data.chapterContent);
            _txtPageRight.text = string.Format(PAGE_FORMAT, _chapterViews.IndexOf(view) + 1, _chapterDataList.Count);
            RefreshClaimButton();

            _readerGroup.alpha = 0f;
            _readerGroup.gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(_readerContent);
            SetScroll(_readerContent, 0f);
            UpdateFade(_readerMask, _readerContent, _readerViewport);
            _phase = Phase.ReaderOpening;
            Draw(1f);
            PlayReader(0f, 1f, READER_OPEN_DURATION, () =>
            {
                _phase = Phase.Reading;
                DrawReader(1f);
            });
        }

        /// <summary>
        /// Reverses from the current reader progress, so closing mid-open takes a shorter path. A
        /// second close while already closing is ignored.
        /// </summary>
        private void CloseReader()
        {
            if (_phase == Phase.ReaderClosing) return;
            _phase = Phase.ReaderClosing;
            PlayReader(_readerProgress, 0f, READER_CLOSE_DURATION, () =>
            {
                _phase = Phase.Open;
                _readerChapter = null;
                DrawReader(0f);
                Draw(1f);
            });
        }

        /// <summary>
        /// Crossfades the header title and outline between the sheet style and the reader style and
        /// fades the expanded layer out. The reader object turns off only at exactly 0, and it
        /// accepts input only in Reading.
        /// </summary>
        private void DrawReader(float progress)
        {
            _readerProgress = progress;
            float eased = EaseOutQuart(progress);
            bool open = progress > 0f;
            bool reading = _phase == Phase.Reading;
            _readerGroup.gameObject.SetActive(open);
            _readerGroup.alpha = eased;
            _readerGroup.blocksRaycasts = reading;
            _readerScroll.vertical = reading;
            _readerRect.anchoredPosition = new Vector2(_readerRect.anchoredPosition.x, _readerBaseY - (1f - eased) * READER_RISE);
            _headerTitle.alpha = 1f - eased;
            _headerTitleReader.alpha = eased;
            SetAlpha(_imgHeaderOutline, 1f - eased);
            SetAlpha(_imgHeaderOutlineReader, eased);
            _expandedGroup.alpha = 1f - eased;
            SyncFooter();
        }

        /// <summary>
        /// A battle chapter always shows the active plate with the challenge label. A story chapter
        /// shows the claimed plate once it is done; a null chapter counts as not done.
        /// </summary>
        private void RefreshClaimButton()
        {
            PlotChapterData data = _readerChapter?.Data;
            if (data != null && data.IsBattle)
            {
                _imgClaim.sprite = _sprites.ClaimOn;
                _txtClaim.text = Loc(KEY_CHALLENGE);
                return;
            }
            // 已完成的章以 ClaimOff + Claimed 呈現
            bool done = data != null && data.isDone;
            _imgClaim.sprite = done ? _sprites.ClaimOff : _sprites.ClaimOn;
            _txtClaim.text = Loc(done ? KEY_CLAIMED : KEY_CLAIM);
        }

        /// <summary>
        /// Only works in Reading and while no request is outstanding. A battle chapter starts the
        /// battle. A done story chapter does nothing. Otherwise it sends one done request for this
        /// chapter id.
        /// </summary>
        private void OnClickClaim()
        {
            if (_phase != Phase.Reading || _readerChapter?.Data == null) return;
            PlotChapterData chapter = _readerChapter.Data;
            if (_isSendingDone) return;
            if (chapter.IsBattle)
            {
                _isSendingDone = true;
                StartBattle(chapter);
                return;
            }
            if (chapter.isDone) return;
            _isSendingDone = true;
            Singleton<ClientSend>.Inst.ChapterCharacterDone(_currentKey, new List<int> { chapter.chapterId });
        }

        /// <summary>
        /// 獎勵領取完成：不關閉 Reader、不切章，並重拉章節與圖庫進度。
        /// </summary>
        private void OnAwardClaimed()
        {
            if (!IsShow) return;
            _isSendingDone = false;
            if (_readerChapter?.Data != null) _readerChapter.Data.isDone = true;
            RefreshClaimButton();
            if (!string.IsNullOrEmpty(_currentKey))
                Singleton<ClientSend>.Inst.ChapterCharacterList(new List<string> { _currentKey });
            Singleton<ClientSend>.Inst.ChapterCharacterList(null, "All");         // 同步圖庫卡完成態（全量）
        }

        /// <summary>
        /// The room request is no longer pending. The chapter's battle click is recorded only if
        /// this screen sent the request, then the pending key is cleared.
        /// </summary>
        private void OnEnterBattleSucceeded()
        {
            _isAwaitingRoomPVE = false;
            if (string.IsNullOrEmpty(_pendingBattleKey)) return;
            Singleton<ChapterBattleClickRecord>.Inst.MarkClicked(_pendingBattleKey, _pendingBattleChapterId);  // 送 RoomPVE 成功才計「已點」
            _pendingBattleKey = null;
        }

        /// <summary>章節戰鬥（RoomPVE）失敗：復原戰前狀態並清 pending，使下次點擊可重試。</summary>
        private void OnEnterBattleFailed()
        {
            if (_isAwaitingRoomPVE)
            {
                _isAwaitingRoomPVE = false;
                Singleton<CacheData>.Inst.SetCardGameType(_cardGameTypeBeforeBattle);
                Singleton<CacheData>.Inst.LastCharacterPlotKey = "";
                Singleton<CacheData>.Inst.LastCharacterPlotCharacterId = 0;
            }
            if (string.IsNullOrEmpty(_pendingBattleKey)) return;
            _pendingBattleKey = null;
            _isEnteringBattle = false;
            _isSendingDone = false;
        }

        /// <summary>
        /// Shows the failure tip, re-enables the claim button and asks for the server's current
        /// chapter states.
        /// </summary>
        private void OnAwardClaimFailed()
        {
            if (!IsShow) return;
            Singleton<BaseCreate>.Inst.CloneFastTip(() =>
                FastTipEvent.Trigger(FastTipEventType.Tip, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(KEY_CLAIM_FAILED), 0, 0f));
            _isSendingDone = false;
            // 重拉該角色章節狀態
            if (!string.IsNullOrEmpty(_currentKey))
                Singleton<ClientSend>.Inst.ChapterCharacterList(new List<string> { _currentKey });
        }

        /// <summary>
        /// Splits on line breaks, dropping blank lines and trimming each one, so "A\r\n\r\n B"
        /// gives ["A", "B"]. More Text objects are cloned only when needed. Unused ones are hidden,
        /// except entry 0, which stays active even when empty.
        /// </summary>
        private void SetProse(string content)
        {
            List<string> paragraphs = new List<string>();
            if (!string.IsNullOrEmpty(content))
            {
                foreach (string raw in content.Replace("\r\n", "\n").Split('\n'))
                {
                    if (!string.IsNullOrWhiteSpace(raw)) paragraphs.Add(raw.Trim());
                }
            }
            Text template = _proseParagraphs[0];
            for (int i = _proseParagraphs.Count; i < paragraphs.Count; i++)
            {
                Text p = Instantiate(template, template.transform.parent);
                p.name = $"txt_Prose_{i}";
                _proseParagraphs.Add(p);
            }
            for (int i = 0; i < _proseParagraphs.Count; i++)
            {
                bool active = i < paragraphs.Count;
                _proseParagraphs[i].gameObject.SetActive(active || i == 0);
                _proseParagraphs[i].text = active ? paragraphs[i] : string.Empty;
            }
        }

        /// <summary>
        /// In Gallery, Back leaves the screen; in every other phase it unwinds through Collapse.
        /// </summary>
        private void OnClickBack()
        {
            if (_phase == Phase.Gallery) Close();
            else Collapse();
        }

        /// <summary>
        /// The claim button is visible whenever any part of the reader shows, including during the
        /// open and close animations.
        /// </summary>
        private void SyncFooter()
        {
            _btnClaim.SetActive(_readerProgress > 0f);
        }

        /// <summary>
        /// Leaves for the main story map: it hides, posts the navigation, updates the cached
        /// position and asks the map to restore its chapter music if the map service is registered.
        /// </summary>
        private void Close()
        {
            HideCanvas();
            LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.MainStory);
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.MainStory);
            BeforeLobbyTarget = LobbyTarget.None;
            if (MonoSingleton<LobbyServiceLocator>.Inst.TryGetService<CanvasMainStoryMap>(out CanvasMainStoryMap mainStory))
                mainStory.RestoreChapterBGM();
        }

        private void ShowNotice(string text)
        {
            TipEvent.Trigger(TipEventType.Fade, text);
        }

        #endregion

        #region Layout & Motion Helpers

        /// <summary>
        /// Indexes outside the built rows, such as -1 or before BuildRowPositions has run, get
        /// ActiveTop(index) + index·333.
        /// </summary>
        private float RowY(int index)
        {
            if (index < 0 || index >= _rowY.Count) return ActiveTop(index) + index * CARD_PITCH;
            return _rowY[index];
        }

        /// <summary>
        /// Counts only spill beyond the banner frame, plus clearance. Spill 70 gives 29 + 8 = 37;
        /// no art or no matching art gives 8.
        /// </summary>
        private float HeadInset(int index)
        {
            StudentStoryArt art = index >= 0 && index < _plotDataList.Count ? FindArt(_plotDataList[index].BATTLE_CHARACTER) : null;
            return Mathf.Max(0f, (art != null ? art.headSpill : 0f) - BANNER_FRAME_TOP) + HEAD_CLEARANCE;
        }

        private float ActiveTop(int index)
        {
            return ACTIVE_TOP_BASE + HeadInset(index);
        }

        // 頭像溢出超過 HEAD_SPILL_FREE 的卡，列距加寬
        private void BuildRowPositions()
        {
            _rowY.Clear();
            float y = ActiveTop(0);
            for (int i = 0; i < _plotDataList.Count; i++)
            {
                if (i > 0)
                {
                    StudentStoryArt art = FindArt(_plotDataList[i].BATTLE_CHARACTER);
                    y += CARD_PITCH + Mathf.Max(0f, (art != null ? art.headSpill : 0f) - HEAD_SPILL_FREE);
                }
                _rowY.Add(y);
            }
        }

        /// <summary>
        /// Changes only the alpha channel and keeps the graphic's color.
        /// </summary>
        private static void SetAlpha(Graphic graphic, float alpha)
        {
            Color color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }

        /// <summary>
        /// Includes inactive children, so parts hidden when the clone is made also lose the
        /// material.
        /// </summary>
        private static void ClearScrollFadeMaterial(RectTransform root)
        {
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(true))
                graphic.material = null;
        }

        /// <summary>
        /// Input is clamped, so negative values give 0. This keeps Draw's staggered stages hidden
        /// until their start point. For example, 0.5 maps to 0.9375.
        /// </summary>
        private static float EaseOutQuart(float t)
        {
            t = Mathf.Clamp01(t);
            return 1f - Mathf.Pow(1f - t, 4f);
        }

        /// <summary>
        /// Empty keys and null lookups both become an empty string, so callers never receive null.
        /// </summary>
        private static string Loc(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key) ?? string.Empty;
        }

        private static string Loc(string key, string fallback)
        {
            string value = Loc(key);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Replaces any running progress tween. A duration of 0 or less updates and completes
        /// synchronously, which is how an already-aligned scroll or a collapse from 0 moves
        /// straight on. The tween itself is linear; easing is applied in the update callbacks.
        /// </summary>
        private void PlayProgress(float from, float to, float duration, Action<float> update, Action complete)
        {
            _tween?.Kill();
            if (duration <= 0f)
            {
                update(to);
                complete?.Invoke();
                return;
            }

            float value = from;
            _tween = DOTween.To(() => value, v =>
            {
                value = v;
                update(v);
            }, to, duration).SetEase(Ease.Linear).OnComplete(() => complete?.Invoke());
            RegisterManagedTween(_tween);
        }

        /// <summary>
        /// Runs on its own tween, so reader transitions do not cancel the sheet's progress tween.
        /// It always animates, even when from equals to.
        /// </summary>
        private void PlayReader(float from, float to, float duration, Action complete)
        {
            _readerTween?.Kill();
            float value = from;
            _readerTween = DOTween.To(() => value, v =>
            {
                value = v;
                DrawReader(v);
            }, to, duration).SetEase(Ease.Linear).OnComplete(() => complete?.Invoke());
            RegisterManagedTween(_readerTween);
        }

        /// <summary>
        /// The target is clamped before the distance test, and a move under 1 unit completes at
        /// once. The scroll shares _tween, so it cancels any expand or collapse still running.
        /// </summary>
        private void ScrollGalleryTo(float target, Action complete)
        {
            float from = GetScroll(_galleryContent);
            target = Bound(_galleryContent, _galleryViewport, target);
            _galleryScroll.StopMovement();
            // 已在位（差 < 1px）時瞬間完成
            float duration = Mathf.Abs(from - target) < 1f ? 0f : ALIGN_DURATION;
            PlayProgress(0f, 1f, duration, t =>
            {
                SetScroll(_galleryContent, Mathf.Lerp(from, target, EaseOutQuart(t)));
                EnsureVisibleCards();
                UpdateFade(_galleryMask, _galleryContent, _galleryViewport);
            }, complete);
        }

        /// <summary>
        /// Fields are nulled after killing so later `?.Kill()` calls do not touch old tweens.
        /// </summary>
        private void KillTweens()
        {
            _tween?.Kill();
            _readerTween?.Kill();
            _timeoutTween?.Kill();
            _tween = null;
            _readerTween = null;
            _timeoutTween = null;
        }

        /// <summary>
        /// Scroll offset is the content's anchored y, where 0 is the top and larger values scroll
        /// down.
        /// </summary>
        private static float GetScroll(RectTransform content) => content.anchoredPosition.y;

        private static void SetScroll(RectTransform content, float value)
        {
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, value);
        }

        /// <summary>
        /// Clamps to the range 0 to contentHeight − viewportHeight; content shorter than the
        /// viewport can only sit at 0.
        /// </summary>
        private static float Bound(RectTransform content, RectTransform viewport, float value)
        {
            float limit = Mathf.Max(0f, content.rect.height - viewport.rect.height);
            return Mathf.Clamp(value, 0f, limit);
        }

        private static void SetHeight(RectTransform rect, float height)
        {
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
        }

        // 上緣依捲動量、底緣依剩餘捲動距離調整遮罩內距與柔邊
        private static void UpdateFade(RectMask2D mask, RectTransform content, RectTransform viewport)
        {
            // Padding order is (left, bottom, right, top). At scroll 0 the top padding is −76,
            // which pushes the feather outside the view. At scroll 58 or more it is −18, which
            // brings the fade inside. The bottom padding reaches 0 once 76 or more of scrolling
            // remains below.
            if (mask == null || content == null || viewport == null) return;
            float scroll = GetScroll(content);
            float travel = content.rect.height - viewport.rect.height - scroll;
            float top = Mathf.Clamp(scroll, 0f, FADE_TOP_MAX);
            float bottom = Mathf.Clamp(travel, 0f, FADE_BOTTOM_MAX);
            Vector2Int softness = new Vector2Int(0, FADE_SOFTNESS);
            if (mask.softness != softness) mask.softness = softness;
            Vector4 padding = new Vector4(0f, -(FADE_BOTTOM_MAX - bottom), 0f, -(FADE_BOTTOM_MAX - top));
            if (mask.padding != padding) mask.padding = padding;
        }

        #endregion

        #region Card Progress

        /// <summary>
        /// Cached per-character completion and red-point flags, filled from the "All" reply and
        /// applied when cards are bound.
        /// </summary>
        private struct CardProgress
        {
            public bool Cleared;
            public bool Red;
        }

        private readonly Dictionary<string, CardProgress> _cardProgress = new Dictionary<string, CardProgress>();   // 進度可能早於 BindCard → 快取補套

        #endregion
        #endregion
    }
}
