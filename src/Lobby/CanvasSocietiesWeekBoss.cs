/*
 * Drives the weekly boss page of the societies boss screens. An OpenWeekBoss event shows the page
 * with the player's info and asks the server for the week's state. A SetWeekInfo event stores the
 * new SocietiesWeekBossInfo and redraws from it while the page is shown. ApplyWeek fans out into
 * the art and Spine, the recommended characters, a seven-slot level track, the ticket chips and
 * the open or locked presentation; the last of these restarts a one-second countdown that
 * re-requests the week when the open state flips or the time runs out. The run button chooses
 * between a free-ticket challenge, a confirmed diamond run or a tip, while other buttons hand the
 * cached info and week to sibling canvases through LobbyCreate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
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
    /// 週王戰 · 分級王 Boss 頁。
    /// 挑戰門票：免費券或補償券；沒有券時可花鑽石追加挑戰。
    /// </summary>
    public class CanvasSocietiesWeekBoss : BaseUIController, IEventListener<SocietiesBossEvent>,
        IEventListener<SocietiesEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>Spine 上緣要避開的節點。</summary>
        private static readonly string[] SpineCeilingNodes =
        {
            "txt_WeekTitle", "img_WeekLevelTag", "img_WeekStatus",
        };

        /// <summary>
        /// Nodes that bound the bottom edge of the Spine figure; they are passed to
        /// SocietiesBossSpine.Bind together with the ceiling list.
        /// </summary>
        private static readonly string[] SpineFloorNodes = { "btn_BossRule", "btn_BossRank", "btn_BossMilestone", };

        /// <summary>
        /// Second floor set, bound through BindCompactFloors. The Spine object reads its compact
        /// amount from the hint fold's ExpandProgress, which InitializeUI wires up.
        /// </summary>
        private static readonly string[] SpineCompactFloorNodes =
        {
            "txt_WeekHpTitle", "txt_WeekHpShared", "img_WeekHpBg",
        };

        /// <summary>
        /// Tab 0 switches to the daily page through SwitchToDaily. Tab MyTabIndex is this page, so
        /// its click does nothing and its label is drawn as the picked one.
        /// </summary>
        private const int TabCount = 2;
        private const int MyTabIndex = 1;
        /// <summary>
        /// Number of recommendation rows looked up. ApplyRecommend shows a row only when its index
        /// is below the id count, so any ids past the third are not shown.
        /// </summary>
        private const int RecommendCount = 3;

        /// <summary>
        /// The three tab lists are indexed by tab number. InitializeUI adds null for a missing node
        /// so that the indices stay aligned.
        /// </summary>
        private readonly List<Image> _tabButtons = new List<Image>();
        private readonly List<GameObject> _tabDots = new List<GameObject>();
        private readonly SocietiesBossArt _bossArt = new SocietiesBossArt();
        /// <summary>
        /// The same instance serves as the hint fold's ArtLayoutChanged target through Refit, so
        /// folding the hint panel refits the Spine.
        /// </summary>
        private readonly SocietiesBossSpine _bossSpine = new SocietiesBossSpine(
            1.35f, false, true);
        /// <summary>
        /// Parallel per-slot lists for the recommendation rows; index i in each refers to the same
        /// row.
        /// </summary>
        private readonly List<GameObject> _recommendRows = new List<GameObject>();
        private readonly List<Text> _recommendNames = new List<Text>();
        private readonly List<Image> _recommendIcons = new List<Image>();
        private readonly List<RectTransform> _recommendRowRects = new List<RectTransform>();
        /// <summary>
        /// Fold state is reset on every open and whenever the week's open state changes (see
        /// _appliedOpen).
        /// </summary>
        private readonly SocietiesBossHintFold _hintFold = new SocietiesBossHintFold();
        /// <summary>
        /// Parallel per-slot track lists with seven entries each. Slot i shows level
        /// LevelTrackStart + i.
        /// </summary>
        private readonly List<Image> _trackNodes = new List<Image>();
        private readonly List<Text> _trackIcons = new List<Text>();
        private readonly List<Text> _trackLabels = new List<Text>();
        private readonly List<GameObject> _trackTargets = new List<GameObject>();
        private readonly List<Text> _tabTexts = new List<Text>();

        /// <summary>HintToggle 收合時跟著移動的節點。</summary>
        private static readonly string[] HintStickNodes =
        {
            "txt_WeekHpTitle", "txt_WeekHpShared", "img_WeekHpBg",
            "txt_WeekHp", "txt_WeekHpSub", "txt_WeekHpJoin",
            "btn_BossRule", "btn_BossRank", "btn_BossMilestone",
        };

        private static readonly Color TabPickedText = new Color32(0x35, 0x35, 0x35, 255);
        private static readonly Color TabIdleText = new Color32(0x69, 0x81, 0x8B, 255);

        /// <summary>
        /// Locked slots multiply their label colour by TrackLockedTint, which halves each RGB
        /// channel and leaves alpha at 1. The same tint also colours the node and the lock mark.
        /// </summary>
        private static readonly Color TrackLabelCleared = Color.white;
        private static readonly Color TrackLabelCurrent = new Color32(0x35, 0x35, 0x35, 255);
        private static readonly Color TrackLabelLocked = new Color32(0x69, 0x81, 0x8B, 255);
        private static readonly Color TrackLockedTint = new Color(0.5f, 0.5f, 0.5f, 1f);

        private readonly List<GameObject> _trackBossMarks = new List<GameObject>();
        private readonly List<GameObject> _trackLockMarks = new List<GameObject>();

        private Text _txtCoin;
        private Text _txtLevelTag;
        private Text _txtThemeTag;
        private GameObject _themeTag;
        private GameObject _openTag;
        private Image _imgHpValue;
        private Text _txtHp;
        private Text _txtHpSub;
        private Text _txtHpJoin;
        private Text _txtTitle;
        private Text _txtRunLabel;
        private Text _txtRunSub;
        private GameObject _txtClosed;
        private GameObject _imgHpBg;
        private GameObject _previewBanner;
        private GameObject _lockMini;
        private GameObject _weekStatus;
        private GameObject _txtHpTitle;
        private GameObject _txtHpShared;
        /// <summary>
        /// Null until the first ApplyLockState call, then the last open state that was applied.
        /// Because null differs from both values, the first call always resets the hint fold.
        /// </summary>
        private bool? _appliedOpen;
        private Text _txtLockTitle;
        private Text _txtLockTime;
        private Image _imgArt;
        private GameObject _rankRedDot;
        private GameObject _milestoneRedDot;
        /// <summary>
        /// Cleared at the start of ApplyArt and set by the art loader's callback. While no static
        /// art has been applied, SyncArtVisible may show the art hint.
        /// </summary>
        private bool _artApplied;
        /// <summary>
        /// Alpha for the run button label when no run is possible, and always on a closed week.
        /// </summary>
        private const float LockedAlpha = 0.55f;
        private const float NormalAlpha = 1f;
        /// <summary>非開放週主圖變暗（底圖 IMG 與 Spine 套色）。</summary>
        private const float PreviewGray = 0.72f;
        /// <summary>
        /// Only the base image uses PreviewAlpha; the Spine preview colour keeps full alpha and
        /// only takes the grey.
        /// </summary>
        private const float PreviewAlpha = 0.85f;
        private static readonly Color ArtPreview = new Color(PreviewGray, PreviewGray, PreviewGray, PreviewAlpha);
        private static readonly Color SpinePreview = new Color(PreviewGray, PreviewGray, PreviewGray, 1f);
        private static readonly Color ArtNormal = Color.white;
        private GameObject _artHint;
        private Text _txtRecTip;
        /// <summary>
        /// Last RecommendMsgID seen. ApplyRecTip compares against it to tell the hint fold whether
        /// the tactic text changed.
        /// </summary>
        private long _recMsgID;
        private ScrollRect _recommendScroll;

        /// <summary>
        /// Linked to the destroy token, so the countdown also ends when the object is destroyed. It
        /// is null whenever no countdown is running.
        /// </summary>
        private CancellationTokenSource _clockCts;
        /// <summary>
        /// Set by the open event or by SetMyInfo; a null in either case keeps the previous value.
        /// </summary>
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Set only by SetWeekInfo. Until it arrives, most of ApplyWeek is skipped and the run
        /// button shows a loading tip.
        /// </summary>
        private SocietiesWeekBossInfo _week;

        /// <summary>開放週的「結算」倒數字樣。</summary>
        private Text _txtSettle;

        /// <summary>軌道節點三態皮膚。skin 為空就沿用 Inspector 掛的 sprite。</summary>
        private Sprite _trackSkinDone;
        private Sprite _trackSkinCurrent;
        private Sprite _trackSkinLocked;

        /// <summary>
        /// Localization key for the tip shown while week data is missing or a room request is still
        /// pending.
        /// </summary>
        private const string LocKeyLoading = "771";
        private const string LevelTagFormat = "Lv.{0}";
        private const string TrackFormat = "Lv.{0}";
        private const string TrackClearedMark = "✓";
        private const string TxtHpTitle = "BOSS HP";
        private const string TxtTrainBonusFormat = "傷害加成 +{0}%";
        /// <summary>
        /// TrainChipGap is the spacing on each side of the divider, and TrainSubRight is the right
        /// edge the sub text stretches to (see LayoutTrainChip).
        /// </summary>
        private const float TrainChipGap = 14f;
        private const float TrainSubRight = 894f;
        private const string HpRatioFormat = "{0} / {1}";
        private const string DiamondCountFormat = "{0}/{1}";
        /// <summary>
        /// Each Msg* id is paired with a Txt*Fallback string; both go to SocietiesBossDefine.Msg in
        /// the properties at the bottom of the class.
        /// </summary>
        private const int MsgTitlePrefix = 31028;
        private const int MsgRunSubDaily = 31120;
        private const int MsgFreeTicket = 31138;
        private const int MsgCompensateTicket = 31139;
        private const string TicketCountSeparator = "×";
        private const int MsgRunUsedUp = 31122;
        private const int MsgDiamondMax = 31124;
        private const string TxtTitlePrefixFallback = "週王・分級王";
        private const string TxtRunSubDailyFallback = "平日可挑戰「鎮壓實驗體」";
        private const string TxtFreeTicketFallback = "免費券";
        private const string TxtCompensateTicketFallback = "補償券";
        private const string TxtRunUsedUpFallback = "本週挑戰次數已用完";
        private const string TxtDiamondMaxFallback = "本週鑽石追加次數已用完";

        /// <summary>
        /// Static, so other code can check whether this page is up without holding an instance.
        /// Only ShowCanvas and HideCanvas change it.
        /// </summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// Routes boss-page events. SetWeekInfo stores the week even while hidden, so the next
        /// OpenWithInfo draws it at once.
        /// </summary>
        public void OnEventTrigger(SocietiesBossEvent events)
        {
            switch (events.Type)
            {
                case SocietiesBossEventType.OpenWeekBoss:
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesBossEventType.CloseWeekBoss:
                    HideCanvas();
                    break;
                case SocietiesBossEventType.SetWeekInfo:
                    _week = events.Week;
                    // A hidden page only caches the week; the redraw waits for the next open.
                    if (IsShow)
                        ApplyWeek();
                    break;
                case SocietiesBossEventType.SetDailyInfo:
                    // 收到日常結果 → 更新分頁紅點
                    if (IsShow)
                        RefreshTabDots();
                    break;
            }
        }

        /// <summary>
        /// SetMyInfo only updates the coin here; the train bonus that reads _myInfo is refreshed on
        /// the next ApplyWeek.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    if (events.MyInfo != null)
                        _myInfo = events.MyInfo;
                    if (IsShow)
                        ApplyCoin();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.ClickReturn)
                HideCanvas();
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        /// <summary>
        /// Stopping the countdown and the fold animation here keeps nothing running while hidden.
        /// This matters because InitializeData and SwitchToDaily also hide the page.
        /// </summary>
        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            StopClock();
            _hintFold.Stop();
        }

        /// <summary>
        /// Every list is cleared before it is refilled, so running this again does not duplicate
        /// entries. Missing nodes are stored as null rather than skipped, which keeps each index
        /// tied to its slot.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtCoin = SelectText("txt_BossCoin");

            _tabButtons.Clear();
            _tabDots.Clear();
            _tabTexts.Clear();
            for (int i = 0; i < TabCount; i++)
            {
                _tabButtons.Add(Select($"btn_BossTab_{i}")?.GetComponent<Image>());
                _tabTexts.Add(SelectText($"txt_BossTab_{i}"));
                _tabDots.Add(Select($"img_BossTabDot_{i}"));
            }

            _txtLevelTag = SelectText("txt_WeekLevelTag");
            _txtThemeTag = SelectText("txt_WeekThemeTag");
            _themeTag = Select("img_WeekThemeTag");
            _openTag = Select("img_WeekOpenTag");
            _imgHpValue = Select("img_WeekHpValue")?.GetComponent<Image>();
            _txtHp = SelectText("txt_WeekHp");
            _txtHpSub = SelectText("txt_WeekHpSub");
            _txtHpJoin = SelectText("txt_WeekHpJoin");
            _txtTitle = SelectText("txt_WeekTitle");
            _txtRunLabel = SelectText("txt_WeekRun");
            _txtRunSub = SelectText("txt_WeekRunSub");
            _txtClosed = Select("txt_WeekClosed");
            _imgHpBg = Select("img_WeekHpBg");
            _previewBanner = Select("img_WeekPreviewBanner");
            _weekStatus = Select("img_WeekStatus");
            _txtHpTitle = Select("txt_WeekHpTitle");
            _txtHpShared = Select("txt_WeekHpShared");
            _lockMini = Select("LockMini");
            _txtLockTitle = SelectText("txt_WeekLockTitle");
            _txtLockTime = SelectText("txt_WeekLockTime");
            _rankRedDot = Select("img_BossRankRedDot");
            _milestoneRedDot = Select("img_BossMilestoneRedDot");
            _imgArt = Select("img_WeekArt")?.GetComponent<Image>();
            // The art image is shared: it is the static boss art, the reference rect for the
            // Spine, and the art rect the hint fold moves around.
            _bossArt.Bind(_imgArt);
            var spineCeiling = new List<RectTransform>();
            foreach (string node in SpineCeilingNodes)
                spineCeiling.Add(Select(node)?.GetComponent<RectTransform>());
            var spineFloor = new List<RectTransform>();
            foreach (string node in SpineFloorNodes)
                spineFloor.Add(Select(node)?.GetComponent<RectTransform>());
            // The Spine is placed relative to the art image's rect and kept between the ceiling
            // and floor nodes.
            _bossSpine.Bind(Select("spine_WeekBoss")?.GetComponent<SkeletonGraphic>(), _imgArt != null ? _imgArt.rectTransform : null, spineCeiling, spineFloor);
            var spineCompactFloor = new List<RectTransform>();
            foreach (string node in SpineCompactFloorNodes)
                spineCompactFloor.Add(Select(node)?.GetComponent<RectTransform>());
            _bossSpine.BindCompactFloors(spineCompactFloor);
            // The lambda reads the fold's progress fresh on every call, so the Spine follows the
            // fold while it animates.
            _bossSpine.CompactAmount = () => _hintFold.ExpandProgress;
            _artHint = Select("txt_WeekArtHint");
            _recommendScroll = Select("WeekRecommendScrollView")?.GetComponent<ScrollRect>();
            _txtRecTip = SelectText("txt_WeekRecTip");
            var stick = new List<RectTransform>();
            foreach (string node in HintStickNodes)
                stick.Add(Select(node)?.GetComponent<RectTransform>());
            // The fold gets the recommendation panel, the tip text, the toggle label, the arrow
            // and the art rect, plus the HintStickNodes that move with it when it collapses.
            _hintFold.Bind(Select("img_WeekRecPanel"), _txtRecTip, SelectText("btn_HintToggle"),
                Select("img_HintToggleArrow")?.GetComponent<RectTransform>(),
                _imgArt != null ? _imgArt.rectTransform : null, stick);
            _hintFold.ArtLayoutChanged = _bossSpine.Refit;

            _recommendRows.Clear();
            _recommendNames.Clear();
            _recommendIcons.Clear();
            _recommendRowRects.Clear();
            for (int i = 0; i < RecommendCount; i++)
            {
                var row = Select($"WeekRecommend_{i}");
                _recommendRows.Add(row);
                _recommendNames.Add(SelectText($"txt_WeekRecName_{i}"));
                _recommendIcons.Add(Select($"img_WeekRecIcon_{i}")?.GetComponent<Image>());
                // The `as` cast yields null for a missing row, and RebuildRecommend skips that
                // slot.
                _recommendRowRects.Add(row?.transform as RectTransform);
            }
            _txtSettle = SelectText("txt_WeekSettle");

            // Template images only supply sprites. A missing template leaves a null skin, and
            // ApplyLevelTrack then keeps the sprite already on the node.
            _trackSkinDone = Select("img_TrackSkinDone")?.GetComponent<Image>()?.sprite;
            _trackSkinCurrent = Select("img_TrackSkinCurrent")?.GetComponent<Image>()?.sprite;
            _trackSkinLocked = Select("img_TrackSkinLocked")?.GetComponent<Image>()?.sprite;

            _trackNodes.Clear();
            _trackIcons.Clear();
            _trackLabels.Clear();
            _trackTargets.Clear();
            _trackBossMarks.Clear();
            _trackLockMarks.Clear();
            // Seven track slots. ApplyLevelTrack walks _trackNodes.Count and indexes the other
            // track lists with the same i.
            for (int i = 0; i < 7; i++)
            {
                _trackNodes.Add(Select($"img_WeekTrack_{i}")?.GetComponent<Image>());
                _trackIcons.Add(SelectText($"txt_WeekTrackIcon_{i}"));
                _trackLabels.Add(SelectText($"txt_WeekTrackLabel_{i}"));
                _trackTargets.Add(Select($"txt_WeekTrackTarget_{i}"));
                _trackBossMarks.Add(Select($"img_WeekTrackBoss_{i}"));
                _trackLockMarks.Add(Select($"img_WeekTrackLock_{i}"));
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            BindClick("btn_CloseView", CloseView, SoundType.Cancel);
            BindClick("btn_BossTab_0", SwitchToDaily, SoundType.ButtonClick);
            // This page is already the picked tab; the binding only plays the click sound.
            BindClick($"btn_BossTab_{MyTabIndex}", () => { /* 已在本週頁 */ }, SoundType.ButtonClick);
            BindClick("btn_WeekRun", OnClickRun, SoundType.ButtonClick);
            BindClick("btn_BossRule", OpenRuleCanvas, SoundType.ButtonClick);
            BindClick("btn_HintToggle", ToggleHint, SoundType.ButtonClick);
            BindClick("img_WeekTrainChip", CanvasSocietiesTrainInfo.Open, SoundType.ButtonClick);
            BindClick("btn_BossRank", OpenWeekBossRankCanvas, SoundType.ButtonClick);
            BindClick("btn_BossMilestone", OpenMilestoneCanvas, SoundType.ButtonClick);
            // The three cost icons open item info for their ticket or currency type.
            BindItemInfo("img_WeekPeriodIcon", "ClubRaidTicket");
            BindItemInfo("img_WeekCompensateIcon", "ClubRaidCompensateTicket");
            BindItemInfo("img_WeekDiamondIcon", "GammaCoin");
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesBossEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesBossEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Static texts and tab colours are set once here, and then the page starts hidden until an
        /// OpenWeekBoss event arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();

            ApplyStaticTexts();
            RefreshTabVisual();

            HideCanvas();
        }

        /// <summary>
        /// Shows the page with cached data first and then asks the server for fresh data.
        /// ShowCanvas runs before ApplyWeek so that the IsShow checks in SyncArtVisible and
        /// ClockAsync see the page as shown. ApplyWeek draws whatever week is cached, or only the
        /// tab dots if there is none; the SetWeekInfo reply then redraws the page.
        /// </summary>
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            if (info != null)
                _myInfo = info;
            _hintFold.Reset();
            ApplyStaticTexts();
            RefreshTabVisual();
            ApplyCoin();
            _bossSpine.HideIfReleased();
            SyncArtVisible();
            ShowCanvas();
            // For a Unity ScrollRect, 1 is the top, so the recommendations start scrolled up on
            // every open.
            if (_recommendScroll != null)
                _recommendScroll.verticalNormalizedPosition = 1f;

            // 向 server 拿本週進度
            SocietiesRefresh.WeekBossInfo();
            ApplyWeek();
        }

        /// <summary>Tab 視覺：選中項字黑、未選中字板岩灰。</summary>
        private void RefreshTabVisual()
        {
            for (int i = 0; i < _tabTexts.Count; i++)
            {
                if (_tabTexts[i] != null)
                    _tabTexts[i].color = i == MyTabIndex ? TabPickedText : TabIdleText;
            }
            RefreshTabDots();
        }

        /// <summary>
        /// Dot 0 shows daily runs left and dot 1 shows week tickets left, both taken from
        /// SocietiesCache. The Count checks cover InitializeUI not having filled the list yet.
        /// </summary>
        private void RefreshTabDots()
        {
            SetActive(_tabDots.Count > 0 ? _tabDots[0] : null, SocietiesCache.HasDailyBossRunLeft);
            SetActive(_tabDots.Count > 1 ? _tabDots[1] : null, SocietiesCache.HasWeekBossTicketLeft);
        }

        private void CloseView()
        {
            HideCanvas();
        }

        /// <summary>
        /// The info is captured before hiding, and the daily page is opened by a callback that
        /// fires its open event with that info.
        /// </summary>
        private void SwitchToDaily()
        {
            var info = _myInfo;
            HideCanvas();
            LobbyCreate.Inst.CloneSocietiesDailyBoss(() =>
                SocietiesBossEvent.Trigger(SocietiesBossEventType.OpenDailyBoss, info));
        }

        /// <summary>
        /// The tab dots refresh even without week data; everything else needs _week.
        /// ApplyLockState, which restarts the countdown, runs after the content setters.
        /// </summary>
        private void ApplyWeek()
        {
            RefreshTabDots();
            if (_week == null)
                return;

            // The tag uses DisplayLevel, while the track below is built from Level.
            SetText(_txtLevelTag, $"Lv.{_week.DisplayLevel}");
            SetActive(_openTag, _week.IsOpen);

            // 主題 Tag：無字串即隱藏 Tag 底圖
            string theme = SocietiesBossDefine.WeekThemeLabel(_week);
            SetText(_txtThemeTag, theme);
            SetActive(_themeTag, !string.IsNullOrEmpty(theme));
            if (_imgHpValue != null)
                _imgHpValue.fillAmount = _week.HpPercent;
            SetText(_txtHp, HpRatioText(_week));
            SetText(_txtHpSub, SocietiesBossDefine.WeekHpSubText(_week));

            string bossName = SocietiesBossDefine.WeekBossName(_week);
            // An empty boss name leaves the title as it was.
            if (!string.IsNullOrEmpty(bossName))
                SetText(_txtTitle, bossName);

            ApplyArt();
            ApplyRecommend();
            ApplyLevelTrack();
            ApplyTicketChips();
            ApplyLockState();

            // The separate closed label is always hidden; closed-week text goes into the run label
            // instead.
            SetActive(_txtClosed, false);

            // 開放週：無挑戰券也無鑽石次數時按鈕半透明；不開放週一律半透明。
            bool canRun = _week.WeekTicket.HasFreeTicket || _week.WeekTicket.CanUseDiamond;
            if (_week.IsOpen)
            {
                SetText(_txtRunLabel, SocietiesBossDefine.RunButtonLabel(_week.WeekTicket));
                SetText(_txtRunSub, TxtRunSubCost);
                SetAlpha(_txtRunLabel, canRun ? NormalAlpha : LockedAlpha);
            }
            else
            {
                // On a closed week the label shows the closed text, or the normal run label when
                // that text is empty. Either way it is dimmed to LockedAlpha.
                string closedText = SocietiesBossDefine.WeekClosedText(_week);
                SetText(_txtRunLabel,
                    string.IsNullOrEmpty(closedText)
                        ? SocietiesBossDefine.RunButtonLabel(_week.WeekTicket)
                        : closedText);
                SetText(_txtRunSub, TxtRunSubDaily);
                SetAlpha(_txtRunLabel, LockedAlpha);
            }
        }

        /// <summary>不開放週：BOSS 主圖變暗；隱藏「BOSS HP」「全社共享」與 HP 條；顯示鎖態訊息。</summary>
        private void ApplyLockState()
        {
            // A null week counts as closed.
            bool open = _week != null && _week.IsOpen;

            // 兩顆紅點維持關閉。
            ApplyRedDots();
            SetActive(_previewBanner, !open);
            SetActive(_lockMini, !open);
            SetActive(_weekStatus, open);
            SetActive(_txtHpTitle, open);
            SetActive(_txtHpShared, open);
            SetActive(_imgHpBg, open);
            SetActive(_txtHp?.gameObject, open);
            // The art hint is only forced off when closed; while open, ApplyArt and SyncArtVisible
            // decide it.
            if (!open)
                SetActive(_artHint, false);

            // The HP sub text and the join text are hidden in both states.
            SetActive(_txtHpSub?.gameObject, false);
            SetActive(_txtHpJoin?.gameObject, false);

            if (_imgArt != null)
                _imgArt.color = open ? ArtNormal : ArtPreview;
            _bossSpine.SetColor(open ? ArtNormal : SpinePreview);

            // 開放狀態切換後重設收合。
            bool? appliedOpen = _appliedOpen;
            bool curOpen = open;
            // True when nothing has been applied yet or the state differs. For example: null then
            // open resets the fold; open then open does not; open then closed resets it.
            if (!(appliedOpen.GetValueOrDefault() == curOpen && appliedOpen.HasValue))
            {
                _appliedOpen = open;
                _hintFold.Reset();
            }

            if (!open)
                SetText(_txtLockTitle, SocietiesBossDefine.WeekLockTitle(_week));

            // Every redraw restarts the countdown with the current week's times.
            RestartClock();
        }

        private void ApplyRedDots()
        {
            SetActive(_rankRedDot, false);
            SetActive(_milestoneRedDot, false);
        }

        /// <summary>
        /// An open week counts down to EndTime for the settle text; a closed week counts down to
        /// opening for the lock time. At most one of the two labels is visible, and both are hidden
        /// when nothing remains, in which case no loop starts.
        /// </summary>
        private void RestartClock()
        {
            StopClock();
            bool openNow = _week != null && _week.IsOpen;
            long remain = openNow ? SettleRemainMs(_week) : SocietiesBossDefine.WeekOpenRemainMs(_week);
            SetActive(_txtLockTime?.gameObject, !openNow && remain > 0);
            SetActive(_txtSettle?.gameObject, openNow && remain > 0);
            if (remain <= 0)
                return;
            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(_clockCts.Token).Forget();
        }

        /// <summary>
        /// Cancels before disposing, so the running ClockAsync sees cancellation, and clears the
        /// field so the next call is a no-op.
        /// </summary>
        private void StopClock()
        {
            if (_clockCts == null)
                return;
            _clockCts.Cancel();
            _clockCts.Dispose();
            _clockCts = null;
        }

        /// <summary>
        /// Ticks once a second while the open state stays as it was at start and time remains. When
        /// the state flips or the time reaches zero on a shown page, it re-requests the week only
        /// if the state flipped or EndTime has passed. It then redraws, and that redraw starts a
        /// fresh countdown through ApplyLockState.
        /// </summary>
        private async UniTaskVoid ClockAsync(CancellationToken token)
        {
            // Captured once, so a SetWeekInfo that flips IsOpen mid-countdown ends this loop on
            // the next tick.
            bool startOpen = _week != null && _week.IsOpen;
            while (!token.IsCancellationRequested)
            {
                bool openNow = _week != null && _week.IsOpen;
                // For an open week, SettleRemainMs returns 0 when server time is unavailable,
                // which ends the loop on its first pass.
                long remain = openNow ? SettleRemainMs(_week) : SocietiesBossDefine.WeekOpenRemainMs(_week);

                // 開放狀態翻轉或倒數歸零就停表；必要時向 server 重讀本週資訊。
                if (openNow != startOpen || remain <= 0)
                {
                    if (IsShow)
                    {
                        long now = SocietiesBossDefine.ServerNowMs();
                        if (now <= 0)
                            now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        if (openNow != startOpen || (_week != null && _week.EndTime > 0 && now >= _week.EndTime))
                            SocietiesRefresh.WeekBossInfo();
                        ApplyWeek();
                    }
                    return;
                }

                if (openNow)
                    SetText(_txtSettle, SettleText(_week, remain));
                else
                    SetText(_txtLockTime, SocietiesBossDefine.CountdownText(remain));
                // SuppressCancellationThrow returns true on cancellation, so StopClock or
                // destruction ends the loop quietly.
                if (await UniTask.Delay(TimeSpan.FromSeconds(1), false, PlayerLoopTiming.Update, token)
                        .SuppressCancellationThrow())
                    return;
            }
        }


        /// <summary>
        /// The hint shows at once when there is no art key and the week is open. The callbacks from
        /// the image loader and the Spine loader then re-evaluate it through SyncArtVisible.
        /// </summary>
        private void ApplyArt()
        {
            string key = SocietiesBossDefine.WeekArtKey(_week);
            _artApplied = false;
            SetActive(_artHint, string.IsNullOrEmpty(key) && _week.IsOpen);
            _bossArt.Apply(key, applied =>
            {
                _artApplied = applied;
                SyncArtVisible();
            });
            _bossSpine.Apply(SocietiesBossDefine.WeekIdleSpineKey(_week), _ => SyncArtVisible());
        }

        /// <summary>
        /// The static image is disabled while the Spine is showing or the image has no sprite. The
        /// hint is only updated while the page is shown, and it needs a closed Spine, unapplied art
        /// and an open week.
        /// </summary>
        private void SyncArtVisible()
        {
            bool spineShown = _bossSpine.IsShowing;
            if (_imgArt != null)
                _imgArt.enabled = !spineShown && _imgArt.sprite != null;
            if (!IsShow)
                return;
            SetActive(_artHint, !spineShown && !_artApplied && _week != null && _week.IsOpen);
        }

        /// <summary>
        /// Rows past the id count are turned off, and the layout is rebuilt afterwards because
        /// turning rows on and off changes their sizes.
        /// </summary>
        private void ApplyRecommend()
        {
            List<int> ids = _week.RecommendCharacterIDs;
            ApplyRecTip();
            for (int i = 0; i < _recommendRows.Count; i++)
            {
                bool active = i < ids.Count;
                SetActive(_recommendRows[i], active);
                if (active)
                {
                    SetText(_recommendNames[i], SocietiesReportDefine.CharacterName(ids[i]));
                    ApplyCharacterIcon(i < _recommendIcons.Count ? _recommendIcons[i] : null, ids[i]);
                }
            }

            RebuildRecommend();
        }

        /// <summary>
        /// Uses the first entry of CHARACTERS_SKINS. A missing character, an empty list or an id of
        /// 0 or less hides the icon. The callback checks the target again because the Image may
        /// have been destroyed before the sprite arrives.
        /// </summary>
        private static void ApplyCharacterIcon(Image target, int characterID)
        {
            if (target == null)
                return;
            CharacterClass data = Singleton<CharacterTable>.Inst?.FindDataByID(characterID);
            int skinID = data?.CHARACTERS_SKINS != null && data.CHARACTERS_SKINS.Count > 0
                ? data.CHARACTERS_SKINS[0] : 0;
            if (skinID <= 0)
            {
                target.enabled = false;
                return;
            }

            ResourceService.Inst.GetSkinIconSprite(skinID, sprite =>
            {
                if (target == null)
                    return;
                target.sprite = sprite;
                target.enabled = sprite != null;
            });
        }

        /// <summary>
        /// The message id is a long. Only values from 1 to int.MaxValue are cast and used to look
        /// up a summary id; anything else gives a null summary. Since _recMsgID starts at 0, the
        /// first non-zero id counts as changed.
        /// </summary>
        private void ApplyRecTip()
        {
            if (_week == null)
                return;
            long msgID = _week.RecommendMsgID;
            bool tacticChanged = _recMsgID != msgID;
            _recMsgID = msgID;
            string tactic = SocietiesBossDefine.Message(msgID);

            // 摘要文字：找不到摘要訊息時不帶摘要。
            bool valid = msgID > 0 && msgID <= int.MaxValue;
            int resultMsgID = valid ? SocietiesBossHintFold.SummaryMsgID((int)msgID) : 0;
            string nut = resultMsgID > 0 ? SocietiesBossDefine.Msg(resultMsgID, tactic) : null;
            _hintFold.SetTexts(nut, tactic, tacticChanged);
        }

        /// <summary>
        /// Ignored until week data has arrived.
        /// </summary>
        private void ToggleHint()
        {
            if (_week == null)
                return;
            _hintFold.Toggle();
        }

        /// <summary>Row 開關後逐顆重算啟用中的行，再重算整條名單。</summary>
        private void RebuildRecommend()
        {
            for (int i = 0; i < _recommendRowRects.Count; i++)
            {
                if (_recommendRows[i] == null || !_recommendRows[i].activeSelf)
                    continue;
                if (_recommendRowRects[i] != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_recommendRowRects[i]);
            }
            if (_recommendScroll != null && _recommendScroll.content != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_recommendScroll.content);
        }

        /// <summary>
        /// Example: Level 5, max level 6, and LevelTrackStart returning 2. The slots then cover
        /// Lv.2 to Lv.8. Lv.7 and Lv.8 are hidden, Lv.2 to Lv.4 are cleared with a check mark, Lv.5
        /// is current with the boss mark, and Lv.6 is locked and tinted.
        /// </summary>
        private void ApplyLevelTrack()
        {
            int currentLevel = _week.Level;
            int maxLevel = SocietiesBossDefine.WeekMaxLevel(_week);

            int start = SocietiesBossDefine.LevelTrackStart(currentLevel, maxLevel);

            for (int i = 0; i < _trackNodes.Count; i++)
            {
                int lv = start + i;

                // 超過最高等級的格子隱藏；maxLevel 抓不到（0）時全顯示
                bool inTrack = maxLevel <= 0 || lv <= maxLevel;
                if (_trackNodes[i] != null)
                    _trackNodes[i].gameObject.SetActive(inTrack);
                if (_trackLabels[i] != null)
                    _trackLabels[i].gameObject.SetActive(inTrack);
                if (!inTrack)
                {
                    // A hidden slot also hides its target marker, so a leftover marker from an
                    // earlier redraw does not stay visible.
                    if (i < _trackTargets.Count) SetActive(_trackTargets[i], false);
                    continue;
                }

                bool cleared = lv < currentLevel;
                bool current = lv == currentLevel;
                bool isTarget = lv == _week.TargetLevel;
                // Locked means above the current level.
                bool locked = !cleared && !current;
                Color trackTint = locked ? TrackLockedTint : Color.white;

                // 該格皮膚：已通／現在／未到。
                if (_trackNodes[i] != null)
                {
                    // Cleared, current and locked map to the three template sprites in that order.
                    Sprite skin = cleared ? _trackSkinDone : current ? _trackSkinCurrent : _trackSkinLocked;
                    if (skin != null)
                        _trackNodes[i].sprite = skin;
                    _trackNodes[i].color = trackTint;
                }

                // 已通過顯示打勾符號。
                SetText(_trackIcons[i], cleared ? TrackClearedMark : string.Empty);

                if (i < _trackBossMarks.Count) SetActive(_trackBossMarks[i], current);
                if (i < _trackLockMarks.Count)
                {
                    SetActive(_trackLockMarks[i], locked);
                    var lockImage = _trackLockMarks[i] != null ? _trackLockMarks[i].GetComponent<Image>() : null;
                    if (lockImage != null)
                        lockImage.color = trackTint;
                }

                if (_trackLabels[i] != null)
                    _trackLabels[i].color = cleared ? TrackLabelCleared : current ? TrackLabelCurrent : TrackLabelLocked * TrackLockedTint;
                SetText(_trackLabels[i], $"Lv.{lv}");
                // The target marker depends only on TargetLevel, so it can sit on a cleared,
                // current or locked slot.
                if (i < _trackTargets.Count) SetActive(_trackTargets[i], isTarget);
            }
        }

        /// <summary>傷害加成與挑戰券／補償券／鑽石次數。</summary>
        private void ApplyTicketChips()
        {
            // TrainValue falls back to 0 when no player info has arrived. The text nodes are
            // looked up by name on every call.
            SocietiesWeekTicket ticket = _week.WeekTicket;
            long trainValue = _myInfo?.TrainValue ?? 0;

            int bonusWire = SocietiesBossDefine.TrainBonusWire(trainValue);
            SetText(SelectText("txt_WeekTrain"),
                string.Format(SocietiesBossDefine.Msg(31035, TxtTrainBonusFormat),
                    SocietiesBossDefine.BonusPercentText(bonusWire)));
            SetText(SelectText("txt_WeekTrainSub"), SocietiesBossDefine.TrainSubText(trainValue));
            // The layout runs after the bonus text is set, because it measures that text's
            // preferred width.
            LayoutTrainChip();

            SetText(SelectText("txt_WeekPeriod"), $"{TicketCountSeparator}{ticket.PeriodLeft}");
            SetText(SelectText("txt_WeekCompensate"), $"{TicketCountSeparator}{ticket.CompensateLeft}");
            SetText(SelectText("txt_WeekDiamond"), string.Format(DiamondCountFormat, ticket.DiamondLeft, ticket.DiamondMax));
        }

        /// <summary>分隔線接在加成文字之後，副字填滿分隔線到右界之間。</summary>
        private void LayoutTrainChip()
        {
            Text train = SelectText("txt_WeekTrain");
            Text trainSub = SelectText("txt_WeekTrainSub");
            RectTransform divider = Select("img_WeekTrainDiv")?.GetComponent<RectTransform>();
            if (train == null || trainSub == null || divider == null)
                return;

            float dividerX = train.rectTransform.offsetMin.x + train.preferredWidth + TrainChipGap;
            divider.anchoredPosition = new Vector2(dividerX, divider.anchoredPosition.y);
            float subLeft = dividerX + TrainChipGap;
            RectTransform subRect = trainSub.rectTransform;
            subRect.sizeDelta = new Vector2(TrainSubRight - subLeft, subRect.sizeDelta.y);
            subRect.anchoredPosition = new Vector2((subLeft + TrainSubRight) / 2f, subRect.anchoredPosition.y);
        }

        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtBossTitle);
            SetText(SelectText($"txt_BossTab_0"), TxtTabDaily);
            SetText(SelectText($"txt_BossTab_{MyTabIndex}"), TxtTabWeek);
            SetText(SelectText("txt_WeekOpenTag"), SocietiesBossDefine.Msg(31027, "週末開放中"));
            SetText(SelectText("txt_BossRule"), SocietiesBossDefine.Msg(8325, "說明"));
            SetText(SelectText("txt_BossRank"), SocietiesBossDefine.Msg(31043, "排行"));
            SetText(SelectText("txt_BossMilestone"), SocietiesBossDefine.Msg(31044, "里程碑"));
            SetText(SelectText("txt_WeekRecommendTitle"), SocietiesBossDefine.Msg(31033, "本週推薦（戰前攻略）"));
            SetText(SelectText("txt_WeekLabel"), TxtTitlePrefix);
            SetText(SelectText("txt_WeekHpTitle"), TxtHpTitle);
            SetText(SelectText("txt_WeekHpShared"), SocietiesBossDefine.Msg(31030, "全社共享"));
            string progTitle = SocietiesBossDefine.Msg(31162, "討伐進度");
            var progressHeader = Select("txt_WeekProgTitle")?.GetComponent<SocietiesSectionHeader>();
            // A SocietiesSectionHeader takes the text through its own SetText; otherwise the
            // node's plain Text is used.
            if (progressHeader != null)
                progressHeader.SetText(progTitle);
            else
                SetText(SelectText("txt_WeekProgTitle"), progTitle);   // 靜態 Text 對照節點：沒有章節欄可寫
            SetText(SelectText("txt_WeekPeriodLabel"), TxtFreeTicket);
            SetText(SelectText("txt_WeekCompensateLabel"), TxtCompensateTicket);
            SetText(SelectText("txt_WeekDiamondLabel"), SocietiesBossDefine.Msg(10001, "鑽石"));
            string targetText = SocietiesBossDefine.Msg(31034, "目標✔");
            // Every non-null target marker gets the same label; markers without a Text component
            // are skipped by SetText.
            foreach (var target in _trackTargets)
            {
                if (target != null)
                    SetText(target.GetComponent<Text>(), targetText);
            }
        }

        private static string TxtBossTitle => LocalizationMGR.Inst.GetLocalizedString("709");
        private static string TxtTabDaily => SocietiesBossDefine.Msg(31012, "鎮壓實驗體");
        private static string TxtTabWeek => SocietiesBossDefine.Msg(31013, "首領討伐戰");

        /// <summary>
        /// Example: 1234567 coins show as "1,234,567", with the same separators in every culture
        /// because of InvariantCulture.
        /// </summary>
        private void ApplyCoin()
        {
            if (_myInfo == null)
                return;
            SetText(_txtCoin, _myInfo.CosmeticCoin.ToString("N0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Without a positive HpMax only the current HP is shown; otherwise the text is "current /
        /// max". A null week gives an empty string.
        /// </summary>
        private static string HpRatioText(SocietiesWeekBossInfo week)
        {
            if (week == null)
                return string.Empty;
            string current = SocietiesBossDefine.DamageText(week.BossHp);
            if (week.HpMax <= 0)
                return current;
            return string.Format(HpRatioFormat, current, SocietiesBossDefine.DamageText(week.HpMax));
        }
        /// <summary>
        /// Returns 0, meaning nothing to count, when there is no end time or server time is
        /// unavailable, and it never returns a negative value.
        /// </summary>
        private static long SettleRemainMs(SocietiesWeekBossInfo week)
        {
            if (week == null || week.EndTime <= 0)
                return 0;
            long now = SocietiesBossDefine.ServerNowMs();
            if (now <= 0)
                return 0;
            return Math.Max(0, week.EndTime - now);
        }
        /// <summary>
        /// Format arguments: {0} is the weekday text of the end day, {1} is the end time converted
        /// to the device's local time, and {2} is the remaining-time clock.
        /// </summary>
        private static string SettleText(SocietiesWeekBossInfo week, long remainMs)
        {
            if (week == null || remainMs <= 0)
                return string.Empty;
            DateTime endLocal = DateTimeOffset.FromUnixTimeMilliseconds(week.EndTime).ToLocalTime().DateTime;
            string clock = SocietiesBossDefine.DayClockText(remainMs);
            return string.Format(TxtSettleFormat, SocietiesBossDefine.WeekDayText(endLocal.DayOfWeek), endLocal, clock);
        }

        /// <summary>
        /// Checks run in this order: week loaded, week open, no pending room request, something
        /// usable. Only then is the route chosen. A missing week also triggers a fresh request.
        /// </summary>
        private void OnClickRun()
        {
            if (_week == null)
            {
                ShowTipText(LocalizationMGR.Inst.GetLocalizedString(LocKeyLoading));
                SocietiesRefresh.WeekBossInfo();
                return;
            }

            // A week that is not open cannot be challenged; the closed-week text is shown if any.
            if (!_week.IsOpen)
            {
                string closedText = SocietiesBossDefine.WeekClosedText(_week);
                if (!string.IsNullOrEmpty(closedText))
                    ShowTipText(closedText);
                return;
            }

            if (SocietiesBossDefine.IsRoomRequestPending())
            {
                ShowTipText(LocalizationMGR.Inst.GetLocalizedString(LocKeyLoading));
                return;
            }

            if (!_week.WeekTicket.HasFreeTicket && !_week.WeekTicket.CanUseDiamond)
            {
                ShowTipText(TxtRunUsedUp);
                return;
            }

            // A free ticket is always used before diamonds.
            if (_week.WeekTicket.HasFreeTicket)
                OpenChallenge();
            else
                DiamondFlowAsync().Forget();
        }

        private void OpenRuleCanvas()
        {
            LobbyCreate.Inst.CloneSocietiesBossRule(() => SocietiesBossRuleEvent.Trigger(SocietiesBossRuleEventType.OpenRule));
        }

        /// <summary>
        /// The info and week are captured into locals, so the callback sends the values from the
        /// moment of the click.
        /// </summary>
        private void OpenChallenge()
        {
            var info = _myInfo;
            var week = _week;
            LobbyCreate.Inst.CloneSocietiesBossChallenge(() =>
                SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.OpenChallenge, info, null, 0,
                    SocietiesBossMode.Week, week));
        }

        /// <summary>
        /// Re-checks after the confirmation dialog, because a SetWeekInfo may have replaced _week
        /// while it was open. If a free ticket has appeared, the free route is taken with no cost.
        /// The cost passed on is the one the player confirmed.
        /// </summary>
        private async UniTaskVoid DiamondFlowAsync()
        {
            if (!_week.WeekTicket.CanUseDiamond)
            {
                ShowTipText(TxtDiamondMax);
                return;
            }

            long cost = _week.WeekTicket.DiamondCost;
            // Stops if the player declines or the page was hidden while the dialog was open.
            if (!await SocietiesBossDefine.ConfirmDiamondRunAsync(cost) || !IsShow)
                return;
            if (_week == null)
                return;
            if (_week.WeekTicket.HasFreeTicket)
            {
                OpenChallenge();
                return;
            }

            if (!_week.WeekTicket.CanUseDiamond)
            {
                ShowTipText(TxtDiamondMax);
                return;
            }

            var info = _myInfo;
            var week = _week;
            LobbyCreate.Inst.CloneSocietiesBossChallenge(() =>
                SocietiesBossChallengeEvent.Trigger(SocietiesBossChallengeEventType.OpenChallenge, info, null, 0,
                    SocietiesBossMode.Week, week, confirmedDiamondCost: cost));
        }

        private void OpenMilestoneCanvas()
        {
            var info = _myInfo;
            var week = _week;
            LobbyCreate.Inst.CloneSocietiesMilestone(() =>
                SocietiesMilestoneEvent.Trigger(SocietiesMilestoneEventType.OpenMilestone, info, week));
        }

        private void OpenWeekBossRankCanvas()
        {
            var info = _myInfo;
            LobbyCreate.Inst.CloneSocietiesWeekBossRank(() =>
                SocietiesWeekBossRankEvent.Trigger(SocietiesWeekBossRankEventType.OpenWeekBossRank, info));
        }

        /// <summary>
        /// Looks the node up by name under this canvas, using the base class's transform cache.
        /// </summary>
        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>綁定點擊與點擊音效。</summary>
        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var target = Select(node);
            if (target == null)
                return;
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        private void BindItemInfo(string node, string prizeType)
        {
            SocietiesAwardInfo.BindItemInfo(Select(node), () => SocietiesBossDefine.ShowRunCostItemInfo(prizeType));
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
                target.text = value;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
                target.SetActive(active);
        }

        /// <summary>
        /// Changes only alpha and keeps the graphic's RGB.
        /// </summary>
        private static void SetAlpha(Graphic target, float alpha)
        {
            if (target == null)
                return;
            Color color = target.color;
            color.a = alpha;
            target.color = color;
        }

        /// <summary>用通用 Tip 顯示淡出文字。</summary>
        private static void ShowTipText(string content)
        {
            TipEvent.Trigger(TipEventType.Fade, content);
        }

        /// <summary>
        /// These properties look the text up on every access.
        /// </summary>
        private static string TxtRunSubCost => SocietiesBossDefine.Msg(31040, "戰鬥計時開始才會消耗挑戰次數");
        private static string TxtTitlePrefix => SocietiesBossDefine.Msg(MsgTitlePrefix, TxtTitlePrefixFallback);
        private static string TxtSettleFormat => SocietiesBossDefine.Msg(31163, "{0} {1:HH:mm} 結算 ｜ 剩餘 {2}");
        private static string TxtRunSubDaily => SocietiesBossDefine.Msg(MsgRunSubDaily, TxtRunSubDailyFallback);
        private static string TxtFreeTicket => SocietiesBossDefine.Msg(MsgFreeTicket, TxtFreeTicketFallback);
        private static string TxtCompensateTicket => SocietiesBossDefine.Msg(MsgCompensateTicket, TxtCompensateTicketFallback);
        private static string TxtRunUsedUp => SocietiesBossDefine.Msg(MsgRunUsedUp, TxtRunUsedUpFallback);
        private static string TxtDiamondMax => SocietiesBossDefine.Msg(MsgDiamondMax, TxtDiamondMaxFallback);
    }
}
