/*
 * Runs the monthly sign-in screen. On Show it builds the header, progress bar, milestone nodes and
 * a calendar grid of day cells, then sends today's sign-in at once. A successful reply re-renders
 * the page and plays a stamp animation, then the award popup. A missed day opens a makeup card,
 * which either sends a makeup record or sends the player to the store when gems are short. When a
 * MonthlySignSkin sits on the same object, the "V8" methods run after the no-skin code and
 * overwrite its visuals with skin sprites, and nodes fetched through FindLegacy/SelectLegacy stay
 * null. Shared state: _source supplies Info, Record and Refresh; _makeupSending blocks closing and
 * new requests while a reply is pending; spawned objects and tweens sit in lists that Render, the
 * panel close methods and KillTweens empty; every path that ends or replaces a session takes and
 * clears _onClosed before invoking it, so each callback runs at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// Cav_MonthlySign 月簽到畫面: 進來就簽到、補簽、里程碑獎勵與蓋章動畫。
    /// </summary>
    public class CanvasMonthlySign : BaseUIController, IEventListener<LobbyEvent>, IEventListener<MonthlySignEvent>
    {
        #region Node ---------------------------------------------

        /// <summary>
        /// Node names passed to Select/Find to locate children of this canvas; renaming a node in
        /// the prefab needs the matching constant changed, or the lookup returns null and the code
        /// that uses it is skipped by its null checks.
        /// </summary>
        private const string NodeHelp = "btn_Help";
        // header
        private const string NodeTitleArt = "img_TitleArt";
        private const string NodeMonthNum = "txt_MonthNum";
        private const string NodeMonthUnit = "txt_MonthUnit";
        private const string NodeSlogan = "txt_Slogan";
        private const string NodeSloganSub = "txt_SloganSub";
        private const string NodeCountHead = "txt_CountHead";
        private const string NodeCalendarHead = "txt_CalendarHead";
        // calendar
        private const string NodeCellSixTemplate = "CellSixTemplate";
        // pass strip
        private const string NodePassOn = "PassOn";
        private const string NodePassOff = "PassOff";
        private const string NodePassTitle = "txt_PassTitle";
        private const string NodePassStateOn = "txt_PassStateOn";
        private const string NodePassStateOff = "txt_PassStateOff";
        // 補簽資訊行
        private const string NodeMakeupCost = "img_MakeupCost";
        private const string NodeMakeupOwned = "txt_MakeupOwned";
        // LimitPanel
        private const string NodeLimitPanel = "LimitPanel";
        private const string NodeLimitDim = "img_LimitDim";
        private const string NodeLimitTitle = "txt_LimitTitle";
        private const string NodeLimitAsk = "txt_LimitAsk";
        private const string NodeLimitSub = "txt_LimitSub";
        private const string NodeLimitOk = "btn_LimitOk";
        private const string NodeLimitOkText = "txt_LimitOk";
        // DetailPanel
        private const string NodeDetailPanel = "DetailPanel";
        private const string NodeDetailDim = "img_DetailDim";
        private const string NodeDetailTitle = "txt_DetailTitle";
        private const string NodeDetailAsk = "txt_DetailAsk";
        private const string NodeDetailRewards = "DetailRewards";
        private const string NodeDetailOk = "btn_DetailOk";
        private const string NodeDetailOkText = "txt_DetailOk";
        // big prize
        private const string NodeBigTitleArt = "img_BigTitleArt";
        private const string NodeNextGem = "img_NextGem";
        private const string NodeNextPrice = "txt_NextPrice";
        private const string NodeCalendarRail = "img_CalendarRail";
        /// <summary>
        /// Horizontal gap, in the parent's anchored units, that FitCalendarRail leaves between the
        /// end of the calendar header text and the start of the rail.
        /// </summary>
        private const float CalendarRailGap = 16f;
        // HelpPanel
        private const string NodeHelpPanel = "HelpPanel";
        private const string NodeHelpDim = "img_HelpDim";
        private const string NodeHelpTitle = "txt_HelpTitle";
        private const string NodeHelpScroll = "HelpScroll";
        private const string NodeHelpHeadPrefix = "txt_HelpHead";
        private const string NodeHelpBodyPrefix = "txt_HelpBody";
        private const string NodeHelpOk = "btn_HelpOk";
        private const string NodeHelpOkText = "txt_HelpOk";
        // PassRewardsPanel
        private const string NodePassRewardsPanel = "PassRewardsPanel";
        private const string NodePassRewardsDim = "img_PassRewardsDim";
        private const string NodePassRewardsTitle = "txt_PassRewardsTitle";
        private const string NodePassRewardsClose = "btn_PassRewardsClose";
        private const string NodePassNormalHead = "txt_PassNormalHead";
        private const string NodePassAdvancedHead = "txt_PassAdvancedHead";
        private const string NodePassRewardsNormal = "PassRewardsNormal";
        private const string NodePassRewardsAdvanced = "PassRewardsAdvanced";
        private const string NodePassRewardRowTemplate = "PassRewardRowTemplate";
        private const string NodePassPerkRow = "PassPerkRow";
        private const string NodePassPerkHead = "txt_PassPerkHead";
        private const string NodePassPerk = "txt_PassPerk";
        private const string NodePassRewardsSub = "txt_PassRewardsSub";
        private const string NodePassRewardsBack = "btn_PassRewardsBack";
        private const string NodePassRewardsBackText = "txt_PassRewardsBack";

        // cell children / 格子共用子節點
        private const string ChildFrame = "img_Frame";
        private const string ChildTodayTag = "img_TodayTag";
        private const string ChildTodayTagText = "txt_TodayTag";
        private const string ChildPreBg = "img_PreBg";
        private const string ChildSignedDim = "img_SignedDim";

        // grid / cell templates / rows
        private const int GridColumns = 7;
        /// <summary>
        /// Together with GridColumns this gives 7 × 5 = 35 slots. CellTemplateFor switches to the
        /// six-row template when leading blanks plus days exceed 35, e.g. a month whose first
        /// weekday index is 6 with 31 days needs 37 slots.
        /// </summary>
        private const int GridRowsNormal = 5;
        private const float MakeupInfoGap = 16f;

        /// <summary>
        /// When this component is present, InitializeUI skips every FindLegacy/SelectLegacy node
        /// and the V8 methods take over sprites, colors and most texts; when it is absent every V8
        /// method returns at once.
        /// </summary>
        private MonthlySignSkin _skin;
        private Image _titleArt;
        // header/progress panel/pass strip/info
        private Text _monthNum;
        private Text _monthUnit;
        private Text _slogan;
        private Text _sloganSub;
        private Text _countHead;
        private Text _calendarHead;
        // calendar
        private GameObject _cellSixTemplate;                   // 6 週格模板(5 週格仍用 _cellTemplate)
        private GridLayoutGroup _gridLayout;
        /// <summary>
        /// Captured once from the GridLayoutGroup in InitializeV8 so that CellTemplateFor can
        /// restore the five-row cell size and spacing after a six-row month has changed them.
        /// </summary>
        private Vector2 _gridCell;                              // 5 週格距
        private Vector2 _gridSpacing;
        /// <summary>
        /// Set by CellTemplateFor before any cell is spawned; RenderCellV8 and ApplyMadeUpStampV8
        /// read it to choose the Six or Normal sprite set, so cells rendered before it is computed
        /// would use the previous month's set.
        /// </summary>
        private bool _sixRows;                                  // 本月 6 週
        // pass strip
        private GameObject _passOn;
        private GameObject _passOff;
        private Text _passTitle;
        private Text _passStateOn;
        private Text _passStateOff;
        // 補簽資訊行
        private Image _makeupCost;
        private Text _makeupOwned;
        /// <summary>
        /// Both edges stay 0 until the first FitMakeupInfoV8 call, whose right &lt;= left check is
        /// what triggers capturing them from the untouched template rect.
        /// </summary>
        private float _makeupInfoLeft;                          // txt_MakeupInfo 模板左緣（首建記下）
        private float _makeupInfoRight;                         // txt_MakeupInfo 模板右緣（首建記下）
        // LimitPanel
        private GameObject _limitPanel;
        private Text _limitTitle;
        private Text _limitAsk;
        // DetailPanel
        private GameObject _detailPanel;
        private Text _detailTitle;
        private Text _detailAsk;
        private Transform _detailRewards;
        private Text _detailOkText;
        private Text _limitSub;
        private Text _limitOkText;
        // big prize
        private Image _bigTitleArt;
        private GameObject _nextGem;
        private Text _nextPrice;
        private RectTransform _calendarRail;
        /// <summary>
        /// Right edge of the rail taken before any resize; FitCalendarRail keeps this edge fixed
        /// and moves only the left edge.
        /// </summary>
        private float _calendarRailRight;
        // HelpPanel
        private GameObject _helpPanel;
        private Text _helpTitle;
        private ScrollRect _helpScroll;
        /// <summary>
        /// Sized to MonthlySignDefine.HelpSectionCount in InitializeV8; an entry is null when its
        /// numbered node is missing, which SetText tolerates.
        /// </summary>
        private Text[] _helpHeads;
        private Text[] _helpBodies;
        private Text _helpOkText;
        // PassRewardsPanel
        private GameObject _passRewardsPanel;
        private Text _passRewardsTitle;
        private Text _passNormalHead;
        private Text _passAdvancedHead;
        private Transform _passRewardsNormal;
        private Transform _passRewardsAdvanced;
        private GameObject _passRewardRowTemplate;
        private Transform _passPerkRow;
        private Text _passPerkHead;
        private Text _passPerk;
        private Text _passRewardsSub;
        private Text _passRewardsBackText;

        /// <summary>
        /// Nodes read through FindLegacy or SelectLegacy in InitializeUI stay null when a skin is
        /// present, so all the code writing to them is skipped.
        /// </summary>
        private const string NodeCloseView = "btn_CloseView";
        private const string NodeTitle = "txt_Title";
        private const string NodeSubTitle = "txt_SubTitle";
        private const string NodeDiamond = "txt_Diamond";
        private const string NodeScroll = "Body";
        private const string NodeCount = "txt_Count";
        private const string NodeLeft = "txt_Left";
        private const string NodeBarFill = "img_BarFill";
        private const string NodeNode20 = "Node20";
        private const string NodeNodeFull = "NodeFull";
        private const string NodeAllSumHead = "txt_AllSumHead";
        private const string NodeAllSumItems = "AllSumItems";
        private const string NodeAllSumTemplate = "AllSumItemTemplate";
        private const string NodeMakeupChip = "txt_MakeupChip";
        private const string NodeFreeChip = "FreeChip";
        private const string NodeFreeChipText = "txt_FreeChip";
        private const string NodeNextMakeup = "txt_NextMakeup";
        private const string NodePass = "btn_Pass";
        private const string NodePassBg = "img_PassBg";
        private const string NodePassIcon = "img_PassIcon";
        private const string NodePassText = "txt_Pass";
        private const string NodePassGo = "txt_PassGo";
        // week header / calendar grid / cell templates
        private const string NodeWeekPrefix = "txt_Week";             // txt_Week0..6(週日起)
        private const string NodeGrid = "Grid";
        private const string NodeBlankTemplate = "BlankTemplate";
        private const string NodeCellTemplate = "CellTemplate";
        private const string NodeDesc = "txt_Desc";
        private const string NodeToast = "Toast";
        private const string NodeToastIcon = "img_ToastIcon";
        private const string NodeToastText = "txt_Toast";
        // MakeupPanel
        private const string NodeMakeupPanel = "MakeupPanel";
        private const string NodeMakeupDim = "img_MakeupDim";
        private const string NodeMakeupTitle = "txt_MakeupTitle";
        private const string NodeMakeupClose = "btn_MakeupClose";
        private const string NodeMakeupAsk = "txt_MakeupAsk";
        private const string NodeMakeupRewards = "MakeupRewards";
        private const string NodeMakeupInfo = "txt_MakeupInfo";
        private const string NodeMakeupPassHint = "txt_MakeupPassHint";
        private const string NodeMakeupShort = "txt_MakeupShort";
        private const string NodeMakeupCancel = "btn_MakeupCancel";
        private const string NodeMakeupCancelText = "txt_MakeupCancel";
        private const string NodeMakeupOk = "btn_MakeupOk";
        private const string NodeMakeupOkText = "txt_MakeupOk";
        private const string NodeRewardTemplate = "RewardTemplate";
        // BigPrizePanel
        private const string NodeBigPanel = "BigPrizePanel";
        private const string NodeBigRay = "Ray";
        private const string NodeBigTitle = "txt_BigTitle";
        private const string NodeBigRewards = "BigRewards";
        private const string NodeBigDesc = "txt_BigDesc";
        private const string NodeBigOk = "btn_BigOk";
        private const string NodeBigOkText = "txt_BigOk";
        private const string NodeBigRewardTemplate = "BigRewardTemplate";
        // cell children
        private const string ChildTodayFrame = "img_TodayFrame";
        private const string ChildCellBg = "img_CellBg";
        private const string ChildDay = "txt_Day";
        private const string ChildIcon = "img_Icon";
        private const string ChildAmount = "txt_Amount";
        private const string ChildName = "txt_Name";
        private const string ChildStamp = "Stamp";
        private const string ChildStampRing = "img_StampRing";
        private const string ChildStampText = "txt_Stamp";
        private const string ChildPre = "txt_Pre";
        private const string ChildMakeup = "btn_Makeup";
        private const string ChildMakeupBg = "img_MakeupBg";
        private const string ChildMakeupDiamond = "img_MakeupDiamond";
        private const string ChildMakeupText = "txt_Makeup";
        private const string ChildPin = "img_Pin";            // milestone node pin
        private const string ChildBubble = "Bubble";         // milestone node prize bubble
        private const string ChildBubbleIcon = "img_BubbleIcon";
        private const string ChildBubbleAmount = "txt_BubbleAmount";
        private const string ChildCheck = "img_Check";
        private const string ChildNodeLabel = "txt_NodeLabel";
        // names used for spawned cells
        private const string CellName = "Cell";
        /// <summary>
        /// Spawned day cells are named CellName plus the day number, e.g. "Cell12"; leading empty
        /// cells all share BlankName.
        /// </summary>
        private const string BlankName = "Blank";
        private const int WeekDays = 7;
        /// <summary>
        /// Used only by RenderCell's no-skin path; RenderCellV8 dims with the skin's RewardDimAlpha
        /// instead.
        /// </summary>
        private const float IconMissAlpha = 0.35f;             // miss cell item icon alpha
        private const float IconPreAlpha = 0.2f;               // pre-created cell item icon alpha
        // 簽到烙印動畫
        private const float StampFromScale = 2.6f;
        /// <summary>
        /// Drop-in stamp used when flight is off: PlayStamp starts the stamp at StampFromScale and
        /// StampFromAngle, then eases to scale 1 and StampAngle over StampDuration. StampAngle is
        /// also the resting angle set by SetStamp and the landing angle of the flight ink.
        /// </summary>
        private const float StampFromAngle = -30f;
        private const float StampAngle = -14f;
        private const float StampDuration = 0.6f;
        // 烙印飛入路線
        private const float FlightStartLift = 40f;
        /// <summary>
        /// Lift values are local offsets in the stamp layer and Scale values multiply either the
        /// large start scale or the fit scale in BuildFlightSequence.
        /// </summary>
        private const float FlightStartScale = 1.07f;
        private const float FlightAppearAlpha = 0.96f;
        private const float FlightHoldLift = 18f;
        private const float FlightHoldScale = 1.025f;
        private const float FlightPressScale = 0.86f;
        private const float FlightReboundLift = 5f;
        private const float FlightReboundScale = 1.16f;
        private const float ImpactPressDrop = 7f;
        private const float ImpactPressScale = 0.96f;
        private const float ImpactPressRatio = 0.2f;
        private const float ImpactBounceRise = 3f;
        private const float ImpactBounceScale = 1.02f;
        private const float ImpactBounceRatio = 0.35f;
        private const float ImpactSettleRatio = 0.45f;
        private const float ImpactRingAlpha = 0.8f;
        /// <summary>
        /// Absolute times, in seconds from the start of the flight sequence. BuildFlightSequence
        /// subtracts neighbours to get phase lengths, e.g. hold = 0.44 − 0.283 = 0.157 s and drop =
        /// 0.69 − 0.44 = 0.25 s, so they must stay in ascending order up to FlightTotal or a phase
        /// gets a negative duration.
        /// </summary>
        private const float FlightTotal = 1.18f;
        private const float FlightAppear = 0.283f;
        private const float FlightEntrance = 0.44f;
        private const float FlightImpact = 0.69f;
        private const float FlightRebound = 0.814f;
        private const float FlightSettle = 0.991f;
        /// <summary>
        /// Width the ink should start at; dividing it by the stamp rect width gives the "large"
        /// scale, e.g. a 95-wide stamp starts at 760 / 95 = 8×.
        /// </summary>
        private const float FlightLargeWidth = 760f;
        /// <summary>
        /// Fraction of the stamp layer's height measured down from its top edge, giving the flight
        /// start point's y.
        /// </summary>
        private const float FlightStartY = 0.4625f;
        private const float FlightStartAngle = -26f;
        private const float FlightHoldAngle = -22f;
        private const float FlightLandAlpha = 0.93f;
        /// <summary>
        /// Ring timings for PlayStampImpact: the impact ring grows from fit × ImpactRingFrom to fit
        /// × ImpactRingTo while fading over ImpactRingDuration; the drop-in fade in PlayStamp
        /// reuses that duration.
        /// </summary>
        private const float ImpactDuration = 0.3f;
        private const float ImpactRingDuration = 0.36f;
        private const float ImpactRingFrom = 0.8f;
        private const float ImpactRingTo = 2.3f;
        /// <summary>
        /// Award popup delays in milliseconds: PlayAwardAsync waits AwardShowDelayMs before cloning
        /// the item canvas, then ShowAwardAsync waits AwardPlayDelayMs between sending the data and
        /// starting playback.
        /// </summary>
        private const int AwardShowDelayMs = 400;
        private const int AwardPlayDelayMs = 100;
        private const float ToastDuration = 2.6f;              // toast visible seconds
        private const float ToastFade = 0.2f;                  // toast fade-out seconds
        /// <summary>
        /// Limits for FitToastText: text wider than ToastTextMaxWidth wraps at that width; shorter
        /// text stays one line of ToastLineHeight.
        /// </summary>
        private const float ToastTextMaxWidth = 512f;
        private const float ToastLineHeight = 47f;
        private const float RaySpinDuration = 8f;              // big prize ray spin seconds per turn

        /// <summary>
        /// Colors for the no-skin path. With a skin, each use is either skipped (stamps, cells,
        /// makeup buttons, highlight cards, pass strip) or overwritten later by the V8 code (pins,
        /// bubbles, the makeup OK button).
        /// </summary>
        private static readonly Color ColorCellNormal = Color.white;
        private static readonly Color ColorCellMiss = new Color32(236, 231, 221, 255);
        private static readonly Color ColorCellPre = new Color32(226, 221, 211, 255);
        private static readonly Color ColorStampSigned = new Color32(224, 80, 127, 242);
        private static readonly Color ColorStampMadeUp = new Color32(10, 147, 230, 242);
        private static readonly Color ColorMakeupPaid = new Color32(10, 147, 230, 255);
        private static readonly Color ColorMakeupFree = new Color32(47, 165, 107, 255);
        private static readonly Color ColorMakeupLock = new Color32(165, 158, 147, 255);
        private static readonly Color ColorPinOff = Color.white;
        private static readonly Color ColorPinOn = new Color32(255, 212, 31, 255);
        private static readonly Color ColorBubbleOff = Color.white;
        private static readonly Color ColorBubbleOn = new Color32(255, 247, 214, 255);
        private static readonly Color ColorPassOff = new Color32(241, 237, 248, 255);
        private static readonly Color ColorPassOn = new Color32(255, 232, 166, 255);
        private static readonly Color ColorOkPaid = new Color32(255, 127, 168, 255);
        private static readonly Color ColorOkFree = new Color32(255, 212, 31, 255);
        private static readonly Color ColorTextWhite = Color.white;
        private static readonly Color ColorTextInk = new Color32(42, 37, 48, 255);

        #endregion

        #region UI ---------------------------------------------

        private Text _title;
        private Text _subTitle;
        private Text _diamond;
        private ScrollRect _scroll;
        private CanvasScaler _canvasScaler;
        private RectTransform _stampLayer;          // 蓋章上層容器
        /// <summary>
        /// True only while KillTweens is completing tweens, so that a stamp impact callback run
        /// during that completion does not play the stamp sound.
        /// </summary>
        private bool _killingTweens;
        private Text _count;
        private Text _left;
        private RectTransform _barFill;
        private RectTransform _node20;
        private RectTransform _nodeFull;
        private Text _allSumHead;
        private Transform _allSumItems;
        private GameObject _allSumTemplate;
        private Text _makeupChip;
        private GameObject _freeChip;
        private Text _freeChipText;
        private Text _nextMakeup;
        private Image _passBg;
        private Image _passIcon;
        private Text _passText;
        private Text _passGo;
        private Transform _grid;
        private GameObject _blankTemplate;
        private GameObject _cellTemplate;
        private Text _desc;
        private CanvasGroup _toast;
        private Image _toastIcon;
        private Text _toastText;
        private GameObject _makeupPanel;
        private Text _makeupTitle;
        private Text _makeupAsk;
        private Transform _makeupRewards;
        private GameObject _rewardTemplate;
        private Text _makeupInfo;
        private Text _makeupPassHint;
        private Text _makeupShort;
        private Text _makeupCancelText;
        private Image _makeupOkBg;
        private Text _makeupOkText;
        private GameObject _bigPanel;
        private RectTransform _bigRay;
        private Text _bigTitle;
        private Transform _bigRewards;
        private GameObject _bigRewardTemplate;
        private Text _bigDesc;
        private Text _bigOkText;

        #endregion

        #region Event ---------------------------------------------

        /// <summary>
        /// Only HideCurrentUI is handled; Close also reports the pending _onClosed callback.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type != LobbyEventType.HideCurrentUI)
                return;
            Close();
        }

        /// <summary>
        /// Refresh rebuilds only a visible page, since Show renders fresh data anyway when the page
        /// is next opened.
        /// </summary>
        public void OnEventTrigger(MonthlySignEvent events)
        {
            switch (events.Type)
            {
                case MonthlySignEventType.HideCanvas:
                    Close();
                    break;
                case MonthlySignEventType.Refresh:
                    if (IsShow) Render();
                    break;
            }
        }

        #endregion

        #region Service ---------------------------------------------

        /// <summary>
        /// Maps a day number to its spawned cell so PlaySignResult can stamp that cell. Render
        /// clears and refills it, so a cell reference kept from before a Render points at a
        /// destroyed object.
        /// </summary>
        private readonly Dictionary<int, GameObject> _cells = new Dictionary<int, GameObject>();
        /// <summary>
        /// Spawn buckets: _spawned holds calendar cells and all-sum items and is cleared by each
        /// Render; _panelSpawned is shared by the makeup, detail and big prize cards, so opening
        /// one of those panels destroys the cards of the others; _passSpawned holds pass reward
        /// rows.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly List<GameObject> _panelSpawned = new List<GameObject>();
        private readonly List<GameObject> _passSpawned = new List<GameObject>();
        /// <summary>
        /// Stamp, flight and impact tweens, completed and cleared together by KillTweens; the ray
        /// and toast tweens are tracked in their own fields.
        /// </summary>
        private readonly List<Tween> _tweens = new List<Tween>();

        private MonthlySignSource _source;
        private Action _onClosed;
        private Tween _rayTween;
        private Tween _toastTween;
        private int _makeupDay;                                 // 補簽卡裡是哪一天
        private bool _makeupGoStore;                           // 寶石不足 → 確認鈕直接去商店
        /// <summary>
        /// Set just before each Record call and cleared in its callback, or at once when Record
        /// returns false; while set, close, Esc, the pass button, the makeup card and its cancel
        /// are ignored.
        /// </summary>
        private bool _makeupSending;                           // 等 server 回覆期間

        /// <summary>
        /// Uses the same _skin guard as InitializeV8, so it removes the locale handler only in the
        /// case where it was added.
        /// </summary>
        private void ReleaseV8()
        {
            if (_skin == null) return;
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChangedV8;
        }

        /// <summary>
        /// The static locale event can outlive this component, so Unity's overloaded null check on
        /// this stops a destroyed canvas from rendering; otherwise the skin re-applies its locale
        /// assets and Render rewrites every text.
        /// </summary>
        private void OnLocaleChangedV8(UnityEngine.Localization.Locale locale)
        {
            if (this == null || _skin == null) return;
            _skin.ApplyLocale();
            Render();
        }

        /// <summary>
        /// Runs at the end of InitializeUI because it reads _grid, which InitializeUI must already
        /// have found. It resolves the skin-only nodes, hides the skin templates and closes the
        /// skin panels so the page starts with them hidden.
        /// </summary>
        private void InitializeV8()
        {
            if (_skin == null) return;
            _skin.ApplyLocale();
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChangedV8;

            _titleArt = Find<Image>(NodeTitleArt);
            _monthNum = Find<Text>(NodeMonthNum);
            _monthUnit = Find<Text>(NodeMonthUnit);
            _slogan = Find<Text>(NodeSlogan);
            _sloganSub = Find<Text>(NodeSloganSub);
            _countHead = Find<Text>(NodeCountHead);
            _calendarHead = Find<Text>(NodeCalendarHead);

            _cellSixTemplate = Select(NodeCellSixTemplate);
            // If _grid is missing, _gridLayout stays null and CellTemplateFor always falls back to
            // the five-row template without touching the layout.
            _gridLayout = _grid != null ? _grid.GetComponent<GridLayoutGroup>() : null;
            if (_gridLayout != null)
            {
                _gridCell = _gridLayout.cellSize;
                _gridSpacing = _gridLayout.spacing;
            }

            _passOn = Select(NodePassOn);
            _passOff = Select(NodePassOff);
            _passTitle = Find<Text>(NodePassTitle);
            _passStateOn = Find<Text>(NodePassStateOn);
            _passStateOff = Find<Text>(NodePassStateOff);
            _makeupCost = Find<Image>(NodeMakeupCost);
            _makeupOwned = Find<Text>(NodeMakeupOwned);

            _limitPanel = Select(NodeLimitPanel);
            _limitTitle = Find<Text>(NodeLimitTitle);
            _limitAsk = Find<Text>(NodeLimitAsk);
            _limitSub = Find<Text>(NodeLimitSub);
            _limitOkText = Find<Text>(NodeLimitOkText);

            _detailPanel = Select(NodeDetailPanel);
            _detailTitle = Find<Text>(NodeDetailTitle);
            _detailAsk = Find<Text>(NodeDetailAsk);
            _detailRewards = Select(NodeDetailRewards)?.transform;
            _detailOkText = Find<Text>(NodeDetailOkText);

            _bigTitleArt = Find<Image>(NodeBigTitleArt);
            _nextGem = Select(NodeNextGem);
            _nextPrice = Find<Text>(NodeNextPrice);

            _calendarRail = Find<RectTransform>(NodeCalendarRail);
            // Taken here, before any FitCalendarRail call has resized the rail, so the stored
            // right edge is the prefab's.
            if (_calendarRail != null) _calendarRailRight = RightEdge(_calendarRail);

            _helpPanel = Select(NodeHelpPanel);
            _helpTitle = Find<Text>(NodeHelpTitle);
            _helpScroll = Find<ScrollRect>(NodeHelpScroll);
            // Node names are built as prefix plus index, e.g. "txt_HelpHead0", "txt_HelpBody0",
            // for each index below HelpSectionCount.
            int helpCount = MonthlySignDefine.HelpSectionCount;
            _helpHeads = new Text[helpCount];
            _helpBodies = new Text[helpCount];
            for (int i = 0; i < helpCount; i++)
            {
                _helpHeads[i] = Find<Text>(NodeHelpHeadPrefix + i);
                _helpBodies[i] = Find<Text>(NodeHelpBodyPrefix + i);
            }
            _helpOkText = Find<Text>(NodeHelpOkText);

            _passRewardsPanel = Select(NodePassRewardsPanel);
            _passRewardsTitle = Find<Text>(NodePassRewardsTitle);
            if (_limitPanel != null) CloseHintFlash.AttachIn(_limitPanel.transform);
            if (_detailPanel != null) CloseHintFlash.AttachIn(_detailPanel.transform);
            if (_helpPanel != null) CloseHintFlash.AttachIn(_helpPanel.transform);
            if (_passRewardsPanel != null) CloseHintFlash.AttachIn(_passRewardsPanel.transform);
            _passNormalHead = Find<Text>(NodePassNormalHead);
            _passAdvancedHead = Find<Text>(NodePassAdvancedHead);
            _passRewardsNormal = Select(NodePassRewardsNormal)?.transform;
            _passRewardsAdvanced = Select(NodePassRewardsAdvanced)?.transform;
            _passRewardRowTemplate = Select(NodePassRewardRowTemplate);
            _passPerkRow = Select(NodePassPerkRow)?.transform;
            _passPerkHead = Find<Text>(NodePassPerkHead);
            _passPerk = Find<Text>(NodePassPerk);
            _passRewardsSub = Find<Text>(NodePassRewardsSub);
            _passRewardsBackText = Find<Text>(NodePassRewardsBackText);

            // Both templates are cloned by Spawn, which activates each copy, so the templates
            // themselves stay hidden.
            SetActive(_cellSixTemplate, false);
            SetActive(_passRewardRowTemplate, false);
            HidePanelsV8();
        }

        private void BindClickV8()
        {
            if (_skin == null) return;
            // Each panel's dim backdrop and buttons map to that panel's close method; the dim and
            // the pass rewards close button play the Cancel sound, the OK-style buttons play
            // ButtonClick.
            BindClick(Select(NodeHelp), OpenHelp, SoundType.ButtonClick);
            BindClick(Select(NodeHelpDim), CloseHelp, SoundType.Cancel);
            BindClick(Select(NodeHelpOk), CloseHelp, SoundType.ButtonClick);
            BindClick(Select(NodeLimitDim), CloseLimitPanel, SoundType.Cancel);
            BindClick(Select(NodeLimitOk), CloseLimitPanel, SoundType.ButtonClick);
            BindClick(Select(NodeDetailDim), CloseDetailPanel, SoundType.Cancel);
            BindClick(Select(NodeDetailOk), CloseDetailPanel, SoundType.ButtonClick);
            BindClick(Select(NodePassRewardsDim), ClosePassRewards, SoundType.Cancel);
            BindClick(Select(NodePassRewardsClose), ClosePassRewards, SoundType.Cancel);
            BindClick(Select(NodePassRewardsBack), ClosePassRewards, SoundType.ButtonClick);
        }

        /// <summary>
        /// CloseDetailPanel and ClosePassRewards also destroy their spawned cards, so calling this
        /// on Show and on hide leaves no stale rows.
        /// </summary>
        private void HidePanelsV8()
        {
            CloseLimitPanel();
            CloseDetailPanel();
            CloseHelp();
            ClosePassRewards();
        }

        /// <summary>
        /// Called last in Render, after RenderGoal and RenderCalendar, so the skin texts it and
        /// RenderGoalV8 write replace the no-skin texts on shared nodes such as _left, _makeupChip
        /// and _passText.
        /// </summary>
        private void RenderV8(MonthlySignInfo info)
        {
            if (_skin == null) return;

            if (_titleArt != null)
            {
                _titleArt.sprite = _skin.Title;
                _titleArt.SetNativeSize();
            }
            // Two-digit month, e.g. month 3 is shown as "03".
            SetText(_monthNum, info.Month.ToString("00"));
            SetText(_monthUnit, MonthlySignDefine.MonthUnit);
            SetText(_slogan, MonthlySignDefine.Slogan);
            SetText(_sloganSub, MonthlySignDefine.SloganSub);
            SetText(_countHead, MonthlySignDefine.CountLine(info.Count, info.Days));
            SetText(_calendarHead, MonthlySignDefine.CalendarHead);
            // Must follow the _calendarHead text assignment, because the rail length is measured
            // from that text's preferredWidth.
            FitCalendarRail();

            SetActive(_passOn, info.HasHighPass);
            SetActive(_passOff, !info.HasHighPass);
            SetText(_passTitle, MonthlySignDefine.PassTitle);
            SetText(_passStateOn, MonthlySignDefine.PassOwned);
            SetText(_passStateOff, MonthlySignDefine.PassUnowned);

            RenderGoalV8(info);
        }

        /// <summary>
        /// daysCharged is at least 1 and cumulativeTarget is clamped into [1, daysCharged].
        /// Example: CumulativeDay 20, Days 30, Count 12 gives 8 days left to the cumulative prize;
        /// once it is collected and Count is 25, 5 days remain to the full prize; when both are
        /// collected the all-done line is shown.
        /// </summary>
        private void RenderGoalV8(MonthlySignInfo info)
        {
            int daysCharged = Mathf.Max(1, info.Days);
            int cumulativeTarget = Mathf.Clamp(_source.Info.CumulativeDay, 1, daysCharged);
            // Amount of the first cumulative reward, or 0 when there is none, used in both
            // progress lines.
            long cumulativeAmount = FirstAmount(_source.Info.CumulativeRewards());

            SetText(_left, !info.CumulativeGot
                ? MonthlySignDefine.LeftToCumulative(Mathf.Max(0, cumulativeTarget - info.Count), cumulativeAmount)
                : (!info.FullGot
                    ? MonthlySignDefine.LeftToFull(cumulativeAmount, Mathf.Max(0, daysCharged - info.Count))
                    : MonthlySignDefine.LeftAllDone));

            // The full node's label shows the month's day count, e.g. 30 for a 30-day month.
            if (_nodeFull != null)
                SetText(_nodeFull.Find(ChildNodeLabel)?.GetComponent<Text>(),
                    MonthlySignDefine.NodeFullDays(daysCharged));
            SetText(_makeupChip, MonthlySignDefine.MakeupUsedV8(info.MakeupUsed, info.MakeupMax));
            // A negative NextMakeupPrice is treated as "no more makeups"; the gem icon and price
            // show only for a paid next makeup with a non-negative price.
            bool showNextPrice = info.NextMakeupPrice >= 0 && !info.NextMakeupFree;
            SetActive(_nextGem, showNextPrice);
            if (_nextPrice != null)
            {
                _nextPrice.gameObject.SetActive(showNextPrice);
                // The price text is written even when hidden, so a negative price becomes visible
                // only if showNextPrice turns true on a later render with new data.
                _nextPrice.text = info.NextMakeupPrice.ToString();
            }
            // For a free next makeup neither branch runs, so _nextMakeup keeps the free text
            // RenderGoal just wrote.
            if (showNextPrice) SetText(_nextMakeup, MonthlySignDefine.NextLabel);
            else if (info.NextMakeupPrice < 0) SetText(_nextMakeup, MonthlySignDefine.MakeupRowLimit);
            // Clamped so overuse never shows a negative count, e.g. MakeupFreeMax 3 with
            // MakeupFreeUsed 4 gives 0.
            int freeLeft = Mathf.Max(0, info.MakeupFreeMax - info.MakeupFreeUsed);
            SetText(_passText, info.HasHighPass
                ? MonthlySignDefine.PassOnV8(freeLeft, info.MakeupFreeMax)
                : MonthlySignDefine.PassOffV8(info.MakeupFreeMax));
        }

        /// <summary>表頭文字後的橫杆依文字實際寬度收短, 右緣固定。</summary>
        private void FitCalendarRail()
        {
            // Uses anchoredPosition and sizeDelta of both rects directly, so the header and rail
            // must share a parent and a horizontal anchor setup. Example: header right edge 300
            // and width 200 give headLeft 100; text 120 wide puts railLeft at 100 + 120 + 16 =
            // 236; with a stored right edge of 600 the rail becomes 364 wide, centred by its
            // pivot.
            if (_calendarRail == null || _calendarHead == null) return;
            RectTransform headRect = _calendarHead.rectTransform;
            float textWidth = Mathf.Min(_calendarHead.preferredWidth, headRect.sizeDelta.x);
            float headLeft = RightEdge(headRect) - headRect.sizeDelta.x;
            float railLeft = headLeft + textWidth + CalendarRailGap;
            float width = Mathf.Max(0f, _calendarRailRight - railLeft);
            _calendarRail.sizeDelta = new Vector2(width, _calendarRail.sizeDelta.y);
            _calendarRail.anchoredPosition = new Vector2(
                railLeft + _calendarRail.pivot.x * width,
                _calendarRail.anchoredPosition.y);
        }

        /// <summary>
        /// Right edge from the anchored x plus the part of the width right of the pivot, e.g. x
        /// 100, pivot 0.5, width 200 gives 200; this equals the true edge only when the two
        /// horizontal anchors coincide.
        /// </summary>
        private static float RightEdge(RectTransform rt)
        {
            return rt.anchoredPosition.x + (1f - rt.pivot.x) * rt.sizeDelta.x;
        }

        /// <summary>
        /// Returns 0 for a null list, an empty list or a null first entry.
        /// </summary>
        private static long FirstAmount(List<MonthlySignReward> rewards)
        {
            return rewards != null && rewards.Count > 0 && rewards[0] != null ? rewards[0].Amount : 0;
        }

        /// <summary>
        /// 進度條為 Filled Image 時改寫 fillAmount; 其他型式回傳 false。
        /// </summary>
        private bool SetBarFillV8(float ratio)
        {
            // Returns false when there is no bar or its Image is not of Filled type, which makes
            // RenderGoal fall back to stretching the bar's anchors.
            Image fill = _barFill != null ? _barFill.GetComponent<Image>() : null;
            if (fill == null || fill.type != Image.Type.Filled) return false;
            fill.fillAmount = ratio;
            return true;
        }

        /// <summary>
        /// Runs at the end of SetNode, replacing the no-skin pin and bubble colors with white and
        /// skin sprites. The pin sprite shows the got state, the bubble frame follows the rarity of
        /// the first reward, and the bubble amount uses the short amount format.
        /// </summary>
        private void SetNodeV8(RectTransform node, bool got, List<MonthlySignReward> rewards)
        {
            if (_skin == null) return;
            Image pin = node.Find(ChildPin)?.GetComponent<Image>();
            if (pin != null)
            {
                pin.sprite = got ? _skin.NodeArrowGot : _skin.NodeArrow;
                pin.color = Color.white;
            }
            Image bubble = node.Find(ChildBubble)?.GetComponent<Image>();
            if (bubble != null)
            {
                bubble.sprite = _skin.Normal.Frame(Rarity(rewards != null && rewards.Count > 0 ? rewards[0] : null));
                bubble.color = Color.white;
                Text txtAmount = bubble.transform.Find(ChildBubbleAmount)?.GetComponent<Text>();
                if (txtAmount != null && rewards != null && rewards.Count > 0)
                    txtAmount.text = MonthlySignDefine.AmountShort(FirstAmount(rewards));
            }
        }

        /// <summary>
        /// 依首週空格 + 天數決定用 5 週格還是 6 週格模板。
        /// </summary>
        private GameObject CellTemplateFor(int blank, int days)
        {
            // _sixRows is reset first so the no-skin and no-layout path leaves it false. The
            // layout is reset on every call because GridLayoutGroup keeps the last values it was
            // given.
            _sixRows = false;
            if (_skin == null || _gridLayout == null) return _cellTemplate;
            _sixRows = blank + days > GridColumns * GridRowsNormal && _cellSixTemplate != null;
            if (_sixRows)
            {
                // Row pitch is cell height plus vertical spacing, so spacing = SixRowPitch −
                // cellHeight makes six rows land on the skin's pitch, e.g. pitch 110 with a
                // 100-high cell gives spacing 10.
                float cellHeight = ((RectTransform)_cellSixTemplate.transform).sizeDelta.y;
                _gridLayout.cellSize = new Vector2(_gridCell.x, cellHeight);
                _gridLayout.spacing = new Vector2(_gridSpacing.x,
                    _skin.SixRowPitch - cellHeight);
                return _cellSixTemplate;
            }
            _gridLayout.cellSize = _gridCell;
            _gridLayout.spacing = _gridSpacing;
            return _cellTemplate;
        }

        /// <summary>
        /// Runs once per freshly spawned cell; _sixRows picks the sprite set,
        /// MonthlySignDefine.CellState picks the visuals, and the last block binds a click per
        /// state.
        /// </summary>
        private void RenderCellV8(GameObject cell, MonthlySignInfo info, int day)
        {
            Transform tr = cell.transform;
            MonthlySignSkin.CellSprites sprites = _sixRows ? _skin.Six : _skin.Normal;
            MonthlySignCellState state = MonthlySignDefine.CellState(info, day);
            bool isSigned = state == MonthlySignCellState.Signed;
            bool isMadeUp = state == MonthlySignCellState.MadeUp;
            bool isCanMakeup = state == MonthlySignCellState.CanMakeup;
            bool isLocked = state == MonthlySignCellState.MakeupLocked;
            bool isPre = state == MonthlySignCellState.PreCreate;
            // Background priority: signed, then missed (made up or still open for makeup), then
            // locked or pre-created, then today, then future; a signed today therefore shows the
            // signed sprite, with the today overlay drawn by the frame below.
            Image bg = cell.GetComponent<Image>();
            if (bg != null)
                bg.sprite = isSigned ? sprites.Signed
                    : (isMadeUp || isCanMakeup) ? sprites.Missed
                    : (isLocked || isPre) ? sprites.Locked
                    : day == info.Today ? sprites.Today
                    : sprites.Future;
            // The today frame is shown only on today's cell; its sprite switches to the signed
            // overlay once today is signed.
            Image frame = tr.Find(ChildTodayFrame)?.GetComponent<Image>();
            if (frame != null)
            {
                frame.gameObject.SetActive(day == info.Today);
                if (day == info.Today) frame.sprite = isSigned ? sprites.TodayOverlaySigned : sprites.TodayOverlay;
            }
            Transform todayTag = tr.Find(ChildTodayTag);
            if (todayTag != null)
            {
                todayTag.gameObject.SetActive(day == info.Today);
                SetText(todayTag.Find(ChildTodayTagText)?.GetComponent<Text>(), MonthlySignDefine.TodayTag);
            }
            Text dayText = tr.Find(ChildDay)?.GetComponent<Text>();
            if (dayText != null)
            {
                dayText.text = day.ToString();
                dayText.color = (isMadeUp || isCanMakeup) ? _skin.DayTextMissed : _skin.DayText;
            }
            // Only the first daily reward is drawn in a cell; other rewards of that day appear in
            // the detail and makeup panels.
            List<MonthlySignReward> itemList = _source.Info.DailyRewards(day);
            MonthlySignReward reward = itemList != null && itemList.Count > 0 ? itemList[0] : null;
            // Locked and pre-created days draw frame, icon and amount at the skin's
            // RewardDimAlpha; other states draw at full alpha.
            float dim = (isLocked || isPre) ? _skin.RewardDimAlpha : 1f;
            SetActive(tr.Find(ChildSignedDim)?.gameObject, isSigned || isMadeUp);
            Image frameImg = tr.Find(ChildFrame)?.GetComponent<Image>();
            if (frameImg != null)
            {
                frameImg.sprite = sprites.Frame(Rarity(reward));
                frameImg.color = new Color(1f, 1f, 1f, dim);
            }
            Image iconImg = tr.Find(ChildIcon)?.GetComponent<Image>();
            if (iconImg != null)
            {
                SetItemIcon(iconImg, reward);
                iconImg.color = new Color(1f, 1f, 1f, dim);
            }
            Text amountText = tr.Find(ChildAmount)?.GetComponent<Text>();
            if (amountText != null)
            {
                amountText.text = reward != null ? MonthlySignDefine.AmountShort(reward.Amount) : string.Empty;
                Color c = amountText.color;
                amountText.color = new Color(c.r, c.g, c.b, dim);
            }
            Transform stamp = tr.Find(ChildStamp);
            if (stamp != null)
            {
                stamp.gameObject.SetActive(isSigned || isMadeUp);
                if (isSigned || isMadeUp) SetStamp(stamp, isMadeUp);
            }
            SetActive(tr.Find(ChildPreBg)?.gameObject, isPre || isLocked);
            Text preText = tr.Find(ChildPre)?.GetComponent<Text>();
            // Locked days reuse the pre-created label node but show the missed text instead of the
            // pre-create text.
            if (preText != null) { preText.gameObject.SetActive(isPre || isLocked); preText.text = isPre ? MonthlySignDefine.PreCreate : MonthlySignDefine.Missed; }
            Transform makeup = tr.Find(ChildMakeup);
            if (makeup != null)
            {
                makeup.gameObject.SetActive(isCanMakeup);
                Image makeupBg = makeup.Find(ChildMakeupBg)?.GetComponent<Image>();
                if (makeupBg != null) makeupBg.sprite = sprites.MakeupBar;
                Text makeupText = makeup.Find(ChildMakeupText)?.GetComponent<Text>();
                if (makeupText != null) { makeupText.text = MonthlySignDefine.StampMadeUp; makeupText.color = _skin.BadgeMakeupText; }
            }
            // Each lambda captures this cell's day and isMadeUp. States not listed below get their
            // click callback cleared.
            if (isCanMakeup) BindClick(cell, () => OpenMakeupPanel(day), SoundType.ButtonClick);
            else if (isLocked) BindClick(cell, OpenLimitPanel, SoundType.ButtonClick);
            else if (isSigned || isMadeUp) BindClick(cell, () => OpenDetailPanel(day, isMadeUp), SoundType.ButtonClick);
            else if (isPre) BindClick(cell, () => ShowToast(null, MonthlySignDefine.PreCreateToast), SoundType.ButtonClick);
            else if (state == MonthlySignCellState.Future) BindClick(cell, () => ShowToast(null, MonthlySignDefine.FutureToast), SoundType.ButtonClick);
            else UnbindClick(cell);
        }

        /// <summary>
        /// Only made-up stamps change here: the ring takes the made-up sprite of the current set
        /// and the text takes the skin's made-up color; signed stamps keep the prefab's look.
        /// </summary>
        private void ApplyMadeUpStampV8(Image ring, Text text)
        {
            if (ring != null) ring.sprite = (_sixRows ? _skin.Six : _skin.Normal).StampMadeUp;
            if (text != null) text.color = _skin.StampMadeUpText;
        }

        /// <summary>
        /// Runs at the end of OpenMakeupPanel and again after a BalanceNotEnough reply, overwriting
        /// the no-skin ask, info and button styling with skin versions.
        /// </summary>
        private void RefreshMakeupV8()
        {
            MonthlySignInfo info = _source?.Info;
            if (_skin == null || info == null) return;
            // goStore is true only when this makeup is free and not redirected to the store; it
            // selects the OkFree sprite, every other case gets OkPaid.
            bool goStore = info.NextMakeupFree && !_makeupGoStore;
            int thisUsed = info.MakeupUsed + 1;
            // thisUsed is the makeup count after this one, e.g. 2 used gives 3. freeLeftAfter
            // assumes this makeup uses a free slot, e.g. free max 3 with 1 used gives 1, and only
            // the free text shows it.
            int freeLeftAfter = Mathf.Max(0, info.MakeupFreeMax - info.MakeupFreeUsed - 1);
            SetText(_makeupAsk, info.NextMakeupFree ? MonthlySignDefine.AskFreeV8
                : MonthlySignDefine.AskPaidV8(info.NextMakeupPrice));
            SetText(_makeupInfo, info.NextMakeupFree
                ? MonthlySignDefine.MakeupAfterFree(thisUsed, info.MakeupMax, freeLeftAfter)
                : MonthlySignDefine.MakeupAfter(thisUsed, info.MakeupMax));
            if (_makeupOkBg != null)
            {
                _makeupOkBg.sprite = goStore ? _skin.OkFree : _skin.OkPaid;
                _makeupOkBg.color = Color.white;
            }
            if (_makeupOkText != null) _makeupOkText.color = _skin.OkText;
            SetText(_makeupShort, MonthlySignDefine.MakeupShortV8);
            if (_makeupCost != null)
                _makeupCost.sprite = _makeupGoStore ? _skin.CostBarPoor : _skin.CostBar;
            if (_makeupOwned != null)
            {
                _makeupOwned.text = MonthlySignDefine.MakeupOwned(_source.OwnedMakeupDiamond);
                _makeupOwned.color = _makeupGoStore ? _skin.OwnedTextPoor : _skin.OwnedText;
            }
            // Called last, after the owned-amount text may have changed width, because the info
            // text's right edge depends on it.
            FitMakeupInfoV8();
        }

        /// <summary>
        /// txt_MakeupInfo 的右緣收到持有量列左側, 左緣固定於模板初始位置。
        /// </summary>
        private void FitMakeupInfoV8()
        {
            if (_makeupInfo == null || _makeupOwned == null) return;
            RectTransform owned = _makeupOwned.transform.parent as RectTransform;
            RectTransform info = _makeupInfo.rectTransform;
            if (owned == null || owned.parent != info.parent) return;
            // True only before the first capture, while both stored edges are 0, so the template's
            // original edges are recorded once and later fits start from them.
            if (_makeupInfoRight <= _makeupInfoLeft)
            {
                _makeupInfoLeft = info.anchoredPosition.x - info.pivot.x * info.rect.width;
                _makeupInfoRight = _makeupInfoLeft + info.rect.width;
            }
            // Forces a layout pass so GetPreferredWidth reflects the owned text that was just set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(owned);
            // Treats the owned row as right-aligned: its right edge minus its preferred width is
            // where its content starts.
            float ownedLeft = owned.anchoredPosition.x + (1f - owned.pivot.x) * owned.rect.width
                              - LayoutUtility.GetPreferredWidth(owned);
            // The info text ends MakeupInfoGap before that point but never past its template edge.
            // Example: template from −300 to 100, owned content starting at 80 gives right =
            // min(100, 64) = 64 and width 364.
            float right = Mathf.Min(_makeupInfoRight, ownedLeft - MakeupInfoGap);
            float width = Mathf.Max(0f, right - _makeupInfoLeft);
            info.sizeDelta = new Vector2(width, info.sizeDelta.y);
            info.anchoredPosition = new Vector2(_makeupInfoLeft + info.pivot.x * width,
                info.anchoredPosition.y);
        }

        /// <summary>
        /// Big prize cards use the skin's BigFrame and dialog cards use DialogFrame, both chosen by
        /// the reward's rarity string.
        /// </summary>
        private void SetRewardCardV8(GameObject card, MonthlySignReward reward, bool big, bool highlight)
        {
            if (_skin == null) return;
            Image frame = card.transform.Find(ChildFrame)?.GetComponent<Image>();
            if (frame != null)
            {
                string rarity = Rarity(reward);
                frame.sprite = big ? _skin.BigFrame(rarity) : _skin.DialogFrame(rarity);
            }
            if (highlight)
            {
                SetText(card.transform.Find(ChildName)?.GetComponent<Text>(),
                    MonthlySignDefine.AlsoReached(_source.Info.CumulativeDay));
            }
        }

        /// <summary>
        /// Replaces the big prize title art and overwrites the Confirm text OpenBigPrize just set
        /// with the tap-to-close text.
        /// </summary>
        private void RefreshBigPrizeV8()
        {
            if (_skin == null) return;
            if (_bigTitleArt != null) _bigTitleArt.sprite = _skin.RewardTitle;
            SetText(_bigOkText, MonthlySignDefine.TapToClose);
        }

        #endregion

        #region Popup ---------------------------------------------

        /// <summary>LimitPanel: 補簽次數已用滿提示。</summary>
        private void OpenLimitPanel()
        {
            // Does nothing without data or without the panel node; text is filled before the panel
            // is activated.
            MonthlySignInfo info = _source?.Info;
            if (info == null || _limitPanel == null) return;
            SetText(_limitTitle, MonthlySignDefine.MakeupLimit);
            SetText(_limitAsk, MonthlySignDefine.LimitUsed(info.MakeupMax));
            SetText(_limitSub, MonthlySignDefine.LimitSub);
            SetText(_limitOkText, MonthlySignDefine.GotIt);
            SetPanel(_limitPanel, true);
        }

        private void CloseLimitPanel()
        {
            SetPanel(_limitPanel, false);
        }

        /// <summary>DetailPanel: 已簽/補簽日的獎勵詳情。</summary>
        private void OpenDetailPanel(int day, bool madeUp)
        {
            // The detail panel shares _panelSpawned, so this clears it before filling only the
            // day's rewards, with no highlight list.
            MonthlySignInfo info = _source?.Info;
            if (info == null || _detailPanel == null) return;
            SetText(_detailTitle, madeUp
                ? MonthlySignDefine.DetailMadeUp(info.Month, day)
                : MonthlySignDefine.DetailSigned(info.Month, day));
            SetText(_detailAsk, MonthlySignDefine.DetailReceived);
            SetText(_detailOkText, MonthlySignDefine.GotIt);
            ClearSpawned(_panelSpawned);
            FillRewards(_detailRewards, _rewardTemplate, info.DailyRewards(day), null);
            SetPanel(_detailPanel, true);
        }

        private void CloseDetailPanel()
        {
            // Returns early when the panel is already closed, so HidePanelsV8 does not destroy
            // cards another open panel placed in the shared bucket.
            if (_detailPanel == null || !_detailPanel.activeSelf) return;
            SetPanel(_detailPanel, false);
            ClearSpawned(_panelSpawned);
        }

        /// <summary>HelpPanel: 簽到規則說明。</summary>
        private void OpenHelp()
        {
            // Help texts get _source?.Info, which may be null before the first Show.
            if (_helpPanel == null) return;
            SetText(_helpTitle, MonthlySignDefine.HelpTitle);
            for (int i = 0; i < _helpHeads.Length; i++)
            {
                SetText(_helpHeads[i], MonthlySignDefine.HelpHead(i, _source?.Info));
                SetText(_helpBodies[i], MonthlySignDefine.HelpBody(i, _source?.Info));
            }
            SetText(_helpOkText, MonthlySignDefine.GotIt);
            SetPanel(_helpPanel, true);
            // Set after activation; 1 is the top of the scroll view, so each opening starts at the
            // first section.
            if (_helpScroll != null) _helpScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// 關閉最上層的 Detail/PassRewards/Help 面板; 回傳 true = 有面板被關閉。
        /// </summary>
        private bool CloseTopPanelV8()
        {
            // Checks detail, then pass rewards, then help, and closes only the first open one per
            // call, so each Esc press closes one panel.
            if (_detailPanel != null && _detailPanel.activeSelf) { CloseDetailPanel(); return true; }
            if (_passRewardsPanel != null && _passRewardsPanel.activeSelf) { ClosePassRewards(); return true; }
            if (_helpPanel != null && _helpPanel.activeSelf) { CloseHelp(); return true; }
            return false;
        }

        private void CloseHelp()
        {
            SetPanel(_helpPanel, false);
        }

        /// <summary>PassRewardsPanel: 列出一般與高級通行證獎勵。</summary>
        private void OpenPassRewards(List<MonthlySignReward> normal, List<MonthlySignReward> advanced, long freeMakeup)
        {
            // Clears earlier rows before filling both lists. Newly spawned rows append at the end
            // of their parent, so the perk row is moved last after them when it shares that
            // parent.
            if (_passRewardsPanel == null) return;
            ClearSpawned(_passSpawned);
            SetText(_passRewardsTitle, MonthlySignDefine.PassRewardsTitle);
            SetText(_passNormalHead, MonthlySignDefine.PassNormalHead);
            SetText(_passAdvancedHead, MonthlySignDefine.PassAdvancedHead);
            SetText(_passPerkHead, MonthlySignDefine.PassPerkHead);
            SetText(_passPerk, MonthlySignDefine.PassPerkFree(freeMakeup));
            SetText(_passRewardsSub, MonthlySignDefine.PassRewardsSub);
            SetText(_passRewardsBackText, MonthlySignDefine.PassRewardsBack);
            AddPassRows(_passRewardsNormal, normal);
            AddPassRows(_passRewardsAdvanced, advanced);
            if (_passPerkRow != null) _passPerkRow.SetAsLastSibling();
            SetPanel(_passRewardsPanel, true);
        }

        private void ClosePassRewards()
        {
            SetPanel(_passRewardsPanel, false);
            ClearSpawned(_passSpawned);
        }

        private void AddPassRows(Transform parent, List<MonthlySignReward> rewards)
        {
            // Needs a parent, the row template and a list; null entries are skipped without
            // spawning a row.
            if (parent == null || _passRewardRowTemplate == null || rewards == null) return;
            for (int i = 0; i < rewards.Count; i++)
            {
                MonthlySignReward reward = rewards[i];
                if (reward == null) continue;
                GameObject row = Spawn(_passRewardRowTemplate, parent, _passSpawned);
                SetItemIcon(row.transform.Find(ChildIcon)?.GetComponent<Image>(), reward);
                SetText(row.transform.Find(ChildName)?.GetComponent<Text>(), ItemDisplayName(reward));
                SetText(row.transform.Find(ChildAmount)?.GetComponent<Text>(), MonthlySignDefine.AmountText(reward.Amount));
            }
        }

        /// <summary>
        /// Returns an empty string for a missing reward, an empty PrizeType or an item not found in
        /// ItemTable; the skin frame lookups receive that empty string too.
        /// </summary>
        private static string Rarity(MonthlySignReward reward)
        {
            if (reward == null || string.IsNullOrEmpty(reward.PrizeType)) return string.Empty;
            return ItemTable.Inst.FindDataByType(reward.PrizeType, reward.TargetID)?.RARITY ?? string.Empty;
        }

        /// <summary>舊版節點: 有 skin 時不讀。</summary>
        private T FindLegacy<T>(string node) where T : Component { return _skin != null ? null : Find<T>(node); }

        /// <summary>舊版節點: 有 skin 時不讀。</summary>
        private GameObject SelectLegacy(string node) { return _skin != null ? null : Select(node); }

        #endregion

        #region Etc ---------------------------------------------

        /// <summary>
        /// Null-tolerant text setter; most nodes may be missing depending on the prefab and on
        /// whether a skin is present.
        /// </summary>
        private static void SetText(Text text, string value)
        {
            if (text != null) text.text = value;
        }

        /// <summary>此頁是否正在顯示。</summary>
        public static bool IsOpened
        {
            get
            {
                // Looks the canvas up through the lobby service locator, so it reports false when
                // no instance is registered as well as when it is hidden.
                return MonoSingleton<LobbyServiceLocator>.Inst.TryGetService(out CanvasMonthlySign canvas)
                       && canvas != null
                       && canvas.IsShow;
            }
        }

        /// <summary>大廳 RightLayer 是否存在且啟用。</summary>
        public static bool CanOpen
        {
            get
            {
                // The page is cloned into RightLayer, so opening requires that layer to exist and
                // be active in the hierarchy.
                Transform rightLayer = LobbyCreate.Inst.RightLayer;
                return rightLayer != null && rightLayer.gameObject.activeInHierarchy;
            }
        }

        /// <summary>外部入口: clone 進 RightLayer 後開窗。</summary>
        public static void Open(MonthlySignSource source, Action onClosed = null)
        {
            // When the page cannot open, onClosed runs right away so a caller that waits for it
            // does not stall.
            if (!CanOpen)
            {
                onClosed?.Invoke();
                return;
            }
            LobbyCreate.Inst.CloneMonthlySign(() =>
            {
                CanvasMonthlySign view = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasMonthlySign>();
                // A registered view with no children is treated as a clone without its prefab
                // content; the clone is discarded and onClosed is still reported.
                if (view == null || view.transform.childCount == 0)
                {
                    Debug.LogError("[MonthlySign] CanvasMonthlySign 未綁到 Cav_MonthlySign prefab，丟掉這次 Clone、不開窗");
                    LobbyCreate.Inst.DiscardCanvas("IsCreateMonthlySign");
                    onClosed?.Invoke();
                    return;
                }
                view.Show(source, onClosed);
            });
        }

        #endregion

        #region BaseUI Callback ---------------------------------------------

        /// <summary>
        /// Tweens are completed first so flight ink and impact rings are destroyed and cells
        /// restored before the panels close and the canvas hides.
        /// </summary>
        public override void HideCanvas()
        {
            KillTweens();
            SetPanel(_makeupPanel, false);
            SetPanel(_bigPanel, false);
            HidePanelsV8();
            base.HideCanvas();
        }

        private void Update()
        {
            // Esc is polled each frame only while the page is shown; OnBackKey decides what it
            // closes.
            if (IsShow && Input.GetKeyDown(KeyCode.Escape)) OnBackKey();
        }

        protected override void InitializeUI()
        {
            // _skin must be read before the lookups below, because FindLegacy and SelectLegacy
            // return null whenever it is set.
            base.InitializeUI();
            _skin = GetComponent<MonthlySignSkin>();
            _title = FindLegacy<Text>(NodeTitle);
            _subTitle = FindLegacy<Text>(NodeSubTitle);
            _diamond = FindLegacy<Text>(NodeDiamond);
            _scroll = Find<ScrollRect>(NodeScroll);
            // The body does not scroll; FitBody scales its content to fit instead.
            if (_scroll != null) _scroll.vertical = false;
            // The scroll view's parent hosts the flight ink and impact rings so they draw above
            // the calendar; when it is null, UseStampFlight returns false.
            _stampLayer = _scroll != null ? _scroll.transform.parent as RectTransform : null;
            _count = FindLegacy<Text>(NodeCount);
            _left = Find<Text>(NodeLeft);
            _barFill = Find<RectTransform>(NodeBarFill);
            _node20 = Find<RectTransform>(NodeNode20);
            _nodeFull = Find<RectTransform>(NodeNodeFull);
            _allSumHead = FindLegacy<Text>(NodeAllSumHead);
            _allSumItems = SelectLegacy(NodeAllSumItems)?.transform;
            _allSumTemplate = SelectLegacy(NodeAllSumTemplate);
            _makeupChip = Find<Text>(NodeMakeupChip);
            _freeChip = SelectLegacy(NodeFreeChip);
            _freeChipText = FindLegacy<Text>(NodeFreeChipText);
            _nextMakeup = Find<Text>(NodeNextMakeup);
            _passBg = FindLegacy<Image>(NodePassBg);
            _passIcon = FindLegacy<Image>(NodePassIcon);
            _passText = Find<Text>(NodePassText);
            _passGo = FindLegacy<Text>(NodePassGo);
            _grid = Select(NodeGrid)?.transform;
            _blankTemplate = Select(NodeBlankTemplate);
            _cellTemplate = Select(NodeCellTemplate);
            _desc = FindLegacy<Text>(NodeDesc);
            _toast = Find<CanvasGroup>(NodeToast);
            _toastIcon = FindLegacy<Image>(NodeToastIcon);
            _toastText = Find<Text>(NodeToastText);
            _makeupPanel = Select(NodeMakeupPanel);
            _makeupTitle = Find<Text>(NodeMakeupTitle);
            if (_makeupPanel != null) CloseHintFlash.AttachIn(_makeupPanel.transform);
            _makeupAsk = Find<Text>(NodeMakeupAsk);
            _makeupRewards = Select(NodeMakeupRewards)?.transform;
            _rewardTemplate = Select(NodeRewardTemplate);
            _makeupInfo = Find<Text>(NodeMakeupInfo);
            _makeupPassHint = FindLegacy<Text>(NodeMakeupPassHint);
            _makeupShort = Find<Text>(NodeMakeupShort);
            _makeupCancelText = Find<Text>(NodeMakeupCancelText);
            _makeupOkBg = Find<Image>(NodeMakeupOk);
            _makeupOkText = Find<Text>(NodeMakeupOkText);
            _bigPanel = Select(NodeBigPanel);
            _bigRay = FindLegacy<RectTransform>(NodeBigRay);
            _bigTitle = Find<Text>(NodeBigTitle);
            _bigRewards = Select(NodeBigRewards)?.transform;
            _bigRewardTemplate = Select(NodeBigRewardTemplate);
            _bigDesc = Find<Text>(NodeBigDesc);
            _bigOkText = Find<Text>(NodeBigOkText);

            SetActive(_allSumTemplate, false);
            SetActive(_blankTemplate, false);
            SetActive(_cellTemplate, false);
            SetActive(_rewardTemplate, false);
            SetActive(_bigRewardTemplate, false);
            SetPanel(_makeupPanel, false);
            SetPanel(_bigPanel, false);
            if (_toast != null) _toast.alpha = 0f;
            InitializeV8();
            // Re-fits the body when screen metrics change; OnDestroy removes this handler.
            ScreenMetrics.OnChanged += FitBody;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // Close is bound through OnClickClose so a pending Record reply blocks it.
            BindClick(Select(NodeCloseView), OnClickClose, SoundType.PageBack);
            BindClick(Select(NodePass), OnClickPass, SoundType.ButtonClick);
            BindClick(SelectLegacy(NodeMakeupClose), CloseMakeupPanel, SoundType.Cancel);
            BindClick(Select(NodeMakeupDim), CloseMakeupPanel, SoundType.Cancel);
            BindClick(Select(NodeMakeupCancel), CloseMakeupPanel, SoundType.Cancel);
            BindClick(Select(NodeMakeupOk), OnClickMakeupOk, SoundType.ButtonClick);
            BindClick(Select(NodeBigOk), CloseBigPrize, SoundType.ButtonClick);
            BindClickV8();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<MonthlySignEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<MonthlySignEvent>(this);
        }

        protected override void InitializeData()
        {
            // The page starts hidden until Show.
            base.InitializeData();
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Tweens are completed before the locale and screen handlers are removed, so no
            // leftover flight objects remain.
            KillTweens();
            ReleaseV8();
            ScreenMetrics.OnChanged -= FitBody;
            // A session still open when the object is destroyed reports its close callback here so
            // the caller is not left waiting.
            Action c = _onClosed;
            _onClosed = null;
            c?.Invoke();
            base.OnDestroy();
        }

        #endregion

        #region Action ---------------------------------------------

        private void Show(MonthlySignSource source, Action onClosed)
        {
            // The new callback is stored before the old one runs, so the earlier caller is told
            // its session ended and the reference is already cleared.
            Action old = _onClosed;
            _onClosed = onClosed;
            old?.Invoke();                                   // 覆蓋尚未回報的關閉回調
            _source = source;
            _makeupDay = 0;
            _makeupSending = false;
            SetPanel(_makeupPanel, false);
            SetPanel(_bigPanel, false);
            HidePanelsV8();
            Render();
            FitBody();
            ShowCanvas();
            // Runs last so _cells is filled by Render and the page is visible before the reply
            // arrives; the stamp for today needs both.
            TrySignToday();                                  // 進來就簽到
        }

        /// <summary>
        /// 今天尚未簽到時送出簽到; 成功後重繪並播放蓋章與獎勵。
        /// </summary>
        private void TrySignToday()
        {
            // Skips when there is no data, Today is not a valid day (≤ 0), or today is already
            // signed.
            MonthlySignInfo info = _source?.Info;
            if (info == null || info.Today <= 0 || info.IsSigned(info.Today)) return;
            _makeupSending = true;
            // Day 0 is what this code sends for today's sign-in, while makeups send the day
            // number; when Record returns false nothing was sent and the flag is cleared at once.
            if (!_source.Record(0, result =>
            {
                _makeupSending = false;
                if (this == null || !IsShow) return;
                if (result.Error != MonthlySignRecordError.None) OnRecordFailed(result, 0);
                else
                {
                    Render();
                    // Render runs first so PlaySignResult finds today's new cell; type 1 plays the
                    // signed stamp.
                    if (result.HasAwards) PlaySignResult(result.Day, 1, result.Awards);
                }
            })) _makeupSending = false;
        }

        private void OnClickClose()
        {
            // While a reply is pending, closing is refused so the callback still finds the page
            // shown.
            if (_makeupSending) return;                     // 送出中: 回覆前不關閉
            Close();
        }

        private void Close()
        {
            // The callback is taken and cleared before HideCanvas, so it runs once even if Close
            // is reached again, and it runs even when the page was already hidden.
            Action c = _onClosed;
            _onClosed = null;
            if (IsShow) HideCanvas();
            c?.Invoke();
        }

        /// <summary>
        /// 依安全框縮放 Body 內容。
        /// </summary>
        private void FitBody()
        {
            // Skipped when there is no scroll content or the window is flagged abnormal; the last
            // scale stays in place.
            if (_scroll == null || _scroll.content == null) return;
            if (ScreenMetrics.IsAbnormalWindow) return;
            if (_canvasScaler == null) _canvasScaler = GetComponentInParent<CanvasScaler>();
            ScreenMetrics.GetSafeFrame(_canvasScaler, Vector2.zero, out Vector2 size, out Vector2 _);
            RectTransform content = _scroll.content;
            // Despite its name this holds the content's height; the shrink is the design height
            // minus the safe frame height.
            float width = content.sizeDelta.y;
            float height = Mathf.Max(0f, ScreenMetrics.Design.y - size.y);
            // Example: content 1600 high, design height 1920, safe frame 1800 gives overflow 120
            // and scale (1600 − 120) / 1600 = 0.925; overflow at or beyond the content height
            // clamps to 0, and zero content height keeps 1.
            float scale = width > 0f ? Mathf.Clamp01((width - height) / width) : 1f;
            content.localScale = new Vector3(scale, scale, 1f);
            content.anchoredPosition = Vector2.zero;
        }

        private void Render()
        {
            // Full rebuild of the page from _source.Info; nothing happens before the first Show
            // supplies a source.
            MonthlySignInfo info = _source?.Info;
            if (info == null) return;

            if (_title != null) _title.text = MonthlySignDefine.Title;
            if (_subTitle != null) _subTitle.text = MonthlySignDefine.YearMonth(info.Year, info.Month);
            // The capped balance is formatted with group separators in invariant culture, e.g.
            // 12345 becomes "12,345".
            if (_diamond != null)
                _diamond.text = WalletActor.CapDiamond(_source.OwnedDiamond)
                    .ToString("N0", CultureInfo.InvariantCulture);
            if (_desc != null) _desc.text = MonthlySignDefine.Desc;

            // Old cells are destroyed and the day map cleared before new cells are spawned, so
            // _cells never mixes old and new cells.
            ClearSpawned(_spawned);
            _cells.Clear();

            RenderGoal(info);
            RenderCalendar(info);
            RenderV8(info);
        }

        private void RenderGoal(MonthlySignInfo info)
        {
            // Same clamping as RenderGoalV8: daysCharged ≥ 1 avoids dividing by zero, and
            // cumulativeTarget stays within [1, daysCharged].
            int daysCharged = Mathf.Max(1, info.Days);
            int cumulativeTarget = Mathf.Clamp(_source.Info.CumulativeDay, 1, daysCharged);

            if (_count != null) _count.text = MonthlySignDefine.Count(info.Count, daysCharged);
            if (_left != null)
                _left.text = !info.CumulativeGot
                    ? MonthlySignDefine.ToCumulative(Mathf.Max(0, cumulativeTarget - info.Count))
                    : (!info.FullGot
                        ? MonthlySignDefine.ToFull(Mathf.Max(0, daysCharged - info.Count))
                        : MonthlySignDefine.AllDone);
            // Fill ratio is count over days, e.g. 12 of 30 gives 0.4; without a Filled image the
            // bar's anchorMax.x is set to that ratio and its offsets zeroed so it covers that
            // fraction of its parent.
            if (_barFill != null && !SetBarFillV8(Mathf.Clamp01(info.Count / (float)daysCharged)))
            {
                _barFill.anchorMin = new Vector2(0f, 0f);
                _barFill.anchorMax = new Vector2(Mathf.Clamp01(info.Count / (float)daysCharged), 1f);
                _barFill.offsetMin = Vector2.zero;
                _barFill.offsetMax = Vector2.zero;
            }

            // The cumulative node sits at target over days, e.g. 20 of 30 at 0.667 of the bar; the
            // full node sits at the end (1).
            SetNode(_node20, cumulativeTarget / (float)daysCharged, info.CumulativeGot,
                _source.Info.CumulativeRewards(), MonthlySignDefine.NodeCumulative(cumulativeTarget));
            SetNode(_nodeFull, 1f, info.FullGot, _source.Info.FullRewards(),
                MonthlySignDefine.NodeFull);
            RenderAllSum(info);
            if (_makeupChip != null)
                _makeupChip.text = MonthlySignDefine.MakeupUsed(info.MakeupUsed, info.MakeupMax);
            SetActive(_freeChip, info.HasHighPass);
            if (_freeChipText != null)
                _freeChipText.text = MonthlySignDefine.MakeupFreeUsed(info.MakeupFreeUsed, info.MakeupFreeMax);
            if (_nextMakeup != null)
                _nextMakeup.text = info.NextMakeupPrice < 0 ? MonthlySignDefine.MakeupLimit
                    : (info.NextMakeupFree ? MonthlySignDefine.NextFree : MonthlySignDefine.NextPrice(info.NextMakeupPrice));
            int freeLeft = Mathf.Max(0, info.MakeupFreeMax - info.MakeupFreeUsed);
            if (_passText != null)
                _passText.text = info.HasHighPass ? MonthlySignDefine.PassOn(freeLeft) : MonthlySignDefine.PassOff(info.MakeupFreeMax);
            if (_passBg != null) _passBg.color = info.HasHighPass ? ColorPassOn : ColorPassOff;
            if (_passIcon != null) _passIcon.color = info.HasHighPass ? Color.white : new Color(0.6f, 0.6f, 0.6f, 0.6f);
            if (_passGo != null) _passGo.text = MonthlySignDefine.PassGo;
        }

        /// <summary>
        /// 把里程碑節點放到進度條上對應的位置, 並設定 pin/bubble/標籤。
        /// </summary>
        private void SetNode(RectTransform node, float at, bool got, List<MonthlySignReward> rewards, string label)
        {
            // Anchors both min and max at the fraction along the bar and centred vertically;
            // zeroing the anchored x places the node exactly on that fraction.
            if (node == null) return;
            node.anchorMin = new Vector2(at, 0.5f);
            node.anchorMax = new Vector2(at, 0.5f);
            // The anchored y is kept so the prefab's vertical offset survives.
            node.anchoredPosition = new Vector2(0f, node.anchoredPosition.y);

            Image pin = node.Find(ChildPin)?.GetComponent<Image>();
            if (pin != null) pin.color = got ? ColorPinOn : ColorPinOff;
            Transform bubble = node.Find(ChildBubble);
            if (bubble != null)
            {
                Image bg = bubble.GetComponent<Image>();
                if (bg != null) bg.color = got ? ColorBubbleOn : ColorBubbleOff;
                MonthlySignReward reward = rewards != null && rewards.Count > 0 ? rewards[0] : null;
                Image bubbleIcon = bubble.Find(ChildBubbleIcon)?.GetComponent<Image>();
                if (bubbleIcon != null) SetItemIcon(bubbleIcon, reward);
                Text bubbleAmount = bubble.Find(ChildBubbleAmount)?.GetComponent<Text>();
                if (bubbleAmount != null)
                    bubbleAmount.text = reward != null ? MonthlySignDefine.AmountText(reward.Amount) : string.Empty;
                Transform check = bubble.Find(ChildCheck);
                if (check != null) check.gameObject.SetActive(got);
                BindRewardInfo(bubble.gameObject, bg, reward);
            }
            Text nodeLabel = node.Find(ChildNodeLabel)?.GetComponent<Text>();
            if (nodeLabel != null) nodeLabel.text = label;
            // With a skin this overrides the pin and bubble colors just set; without one it
            // returns at once.
            SetNodeV8(node, got, rewards);
        }

        /// <summary>
        /// 本月所有每日獎勵 + 累積/全勤獎勵的合計, 同種獎勵 (PrizeType,TargetID) 合併。
        /// </summary>
        private void RenderAllSum(MonthlySignInfo info)
        {
            // Without the item list or its template (always the case with a skin) only the header
            // is written.
            if (_allSumHead != null) _allSumHead.text = MonthlySignDefine.AllSum;
            if (_allSumItems == null || _allSumTemplate == null) return;
            // order keeps each reward kind in first-seen order while sum totals its amount.
            // Example: day 1 gold 100, day 2 gems 5, day 3 gold 100 gives two items, gold 200 then
            // gems 5.
            List<MonthlySignReward> order = new List<MonthlySignReward>();
            Dictionary<string, long> sum = new Dictionary<string, long>();
            for (int d = 1; d <= info.Days; d++) Accumulate(_source.Info.DailyRewards(d), order, sum);
            Accumulate(_source.Info.CumulativeRewards(), order, sum);
            Accumulate(_source.Info.FullRewards(), order, sum);
            for (int i = 0; i < order.Count; i++)
            {
                GameObject item = Spawn(_allSumTemplate, _allSumItems, _spawned);
                Image icon = item.transform.Find(ChildIcon)?.GetComponent<Image>();
                if (icon != null) SetItemIcon(icon, order[i]);
                Text amount = item.transform.Find(ChildAmount)?.GetComponent<Text>();
                if (amount != null) amount.text = MonthlySignDefine.AmountText(sum[RewardKey(order[i])]);
            }
        }

        private static void Accumulate(List<MonthlySignReward> rewards, List<MonthlySignReward> order,
                                       Dictionary<string, long> sum)
        {
            // Null lists are skipped, as are null entries and entries without a PrizeType.
            if (rewards == null) return;
            for (int i = 0; i < rewards.Count; i++)
            {
                MonthlySignReward r = rewards[i];
                if (r == null || string.IsNullOrEmpty(r.PrizeType)) continue;
                string key = RewardKey(r);
                // The first occurrence of a key fixes both its list position and which reward
                // object supplies the icon.
                if (!sum.ContainsKey(key)) { sum[key] = 0; order.Add(r); }
                sum[key] += r.Amount;
            }
        }

        /// <summary>
        /// Key of PrizeType and TargetID joined by "|", e.g. type "Gold" with id 1 gives "Gold|1".
        /// </summary>
        private static string RewardKey(MonthlySignReward r) { return r.PrizeType + "|" + r.TargetID; }

        /// <summary>月曆: 週標題 + 首週空格 + 每日格子。</summary>
        private void RenderCalendar(MonthlySignInfo info)
        {
            // Week headers are looked up on every render rather than cached; index 0 is the first
            // column.
            for (int i = 0; i < WeekDays; i++)
            {
                Text week = Find<Text>(NodeWeekPrefix + i);
                if (week != null) week.text = MonthlySignDefine.WeekDay(i);
            }
            if (_grid == null || _cellTemplate == null) return;
            // blank is the number of empty slots before day 1, from FirstWeekDay of the month;
            // CellTemplateFor must run before the cells spawn so grid sizing and _sixRows match
            // this month.
            int blank = MonthlySignDefine.FirstWeekDay(info.Year, info.Month);
            GameObject template = CellTemplateFor(blank, info.Days);
            for (int i = 0; i < blank; i++)
            {
                // Without a blank template, a copy of the cell template with its image and
                // children hidden fills the slot.
                GameObject blankGo = Spawn(_blankTemplate != null ? _blankTemplate : _cellTemplate, _grid, _spawned);
                blankGo.name = BlankName;
                if (_blankTemplate == null) HideChildren(blankGo);
            }
            for (int day = 1; day <= info.Days; day++)
            {
                GameObject cell = Spawn(template, _grid, _spawned);
                cell.name = CellName + day;
                _cells[day] = cell;
                RenderCell(cell, info, day);
            }
        }

        private void RenderCell(GameObject cell, MonthlySignInfo info, int day)
        {
            // With a skin the cell is drawn entirely by RenderCellV8.
            if (_skin != null) { RenderCellV8(cell, info, day); return; }
            Transform tr = cell.transform;
            MonthlySignCellState state = MonthlySignDefine.CellState(info, day);
            bool isPre = state == MonthlySignCellState.PreCreate;
            // Both makeup-able and locked days count as missed in the no-skin view;
            // SetMakeupButton then tells them apart.
            bool isMissed = state == MonthlySignCellState.CanMakeup || state == MonthlySignCellState.MakeupLocked;
            bool isDone = state == MonthlySignCellState.Signed || state == MonthlySignCellState.MadeUp;

            SetActive(tr.Find(ChildTodayFrame)?.gameObject, day == info.Today);

            Image bg = tr.Find(ChildCellBg)?.GetComponent<Image>();
            if (bg != null) bg.color = isPre ? ColorCellPre : (isMissed ? ColorCellMiss : ColorCellNormal);

            Text dayText = tr.Find(ChildDay)?.GetComponent<Text>();
            if (dayText != null) dayText.text = day.ToString();

            List<MonthlySignReward> daily = _source.Info.DailyRewards(day);
            MonthlySignReward reward = daily != null && daily.Count > 0 ? daily[0] : null;
            Image icon = tr.Find(ChildIcon)?.GetComponent<Image>();
            if (icon != null)
            {
                SetItemIcon(icon, reward);
                float alpha = isPre ? IconPreAlpha : (isMissed ? IconMissAlpha : 1f);
                icon.color = (isPre || isMissed) ? new Color(0.55f, 0.55f, 0.55f, alpha) : Color.white;
            }
            Text amount = tr.Find(ChildAmount)?.GetComponent<Text>();
            if (amount != null)
                amount.text = (isPre || reward == null) ? string.Empty : MonthlySignDefine.AmountText(reward.Amount);

            Transform stamp = tr.Find(ChildStamp);
            if (stamp != null)
            {
                stamp.gameObject.SetActive(isDone);
                if (isDone) SetStamp(stamp, state == MonthlySignCellState.MadeUp);
            }

            Text pre = tr.Find(ChildPre)?.GetComponent<Text>();
            if (pre != null)
            {
                pre.gameObject.SetActive(isPre);
                pre.text = MonthlySignDefine.PreCreate;
            }

            Transform makeup = tr.Find(ChildMakeup);
            if (makeup != null)
            {
                makeup.gameObject.SetActive(isMissed);
                if (isMissed) SetMakeupButton(makeup, info, state, day);
            }
        }

        private void SetStamp(Transform stamp, bool madeUp)
        {
            // Without a skin the ring and text take the signed or made-up color; with a skin those
            // colors are left to the prefab and ApplyMadeUpStampV8.
            Color color = madeUp ? ColorStampMadeUp : ColorStampSigned;
            Image ring = stamp.Find(ChildStampRing)?.GetComponent<Image>();
            if (ring != null && _skin == null) ring.color = color;
            Text text = stamp.Find(ChildStampText)?.GetComponent<Text>();
            if (text != null)
            {
                if (_skin == null) text.color = color;
                string stampText = !madeUp ? MonthlySignDefine.StampSigned
                    : (_skin != null ? MonthlySignDefine.StampMadeUpV8 : MonthlySignDefine.StampMadeUp);
                if (_skin != null)
                {
                    // Single-line fit sizes: e.g. best-fit max 40 gives base 40, and a minimum of
                    // 0 falls back to the base size.
                    int baseSize = text.resizeTextForBestFit ? text.resizeTextMaxSize : text.fontSize;
                    int minSize = text.resizeTextMinSize > 0 ? text.resizeTextMinSize : baseSize;
                    LegacyTextSingleLine.Set(text, stampText, baseSize, minSize);
                }
                else text.text = stampText;
            }
            if (_skin != null && madeUp) ApplyMadeUpStampV8(ring, text);
            // The stamp is reset to its resting pose (scale 1, StampAngle, full alpha); PlayStamp
            // overrides this when it animates.
            stamp.localScale = Vector3.one;
            stamp.localEulerAngles = new Vector3(0f, 0f, StampAngle);
            CanvasGroup stampGroup = stamp.GetComponent<CanvasGroup>();
            if (stampGroup != null) stampGroup.alpha = 1f;
        }

        private void SetMakeupButton(Transform button, MonthlySignInfo info, MonthlySignCellState state, int day)
        {
            // Locked buttons show the limit text; free ones show the free text; paid ones show the
            // next price and the gem icon.
            bool locked = state == MonthlySignCellState.MakeupLocked;
            bool free = !locked && info.NextMakeupFree;
            Image bg = button.Find(ChildMakeupBg)?.GetComponent<Image>();
            if (bg == null) bg = button.GetComponent<Image>();
            if (bg != null)
                bg.color = locked ? ColorMakeupLock : (free ? ColorMakeupFree : ColorMakeupPaid);
            SetActive(button.Find(ChildMakeupDiamond)?.gameObject, !locked && !free);
            Text text = button.Find(ChildMakeupText)?.GetComponent<Text>();
            if (text != null)
                text.text = locked ? MonthlySignDefine.MakeupLimit : (free ? MonthlySignDefine.FreeMakeup : info.NextMakeupPrice.ToString());
            // The click goes on the button's parent, the cell, when there is one, so the whole
            // cell opens the makeup card; locked cells have it cleared.
            GameObject clickRoot = button.parent != null ? button.parent.gameObject : button.gameObject;
            if (locked)
            {
                UnbindClick(clickRoot);
                return;
            }
            BindClick(clickRoot, () => OpenMakeupPanel(day), SoundType.ButtonClick);
        }

        /// <summary>蓋章 + 補簽 toast; 蓋章動畫結束後再播獎勵。</summary>
        private void PlaySignResult(int day, int type, List<MailPrizesInfo> awards)
        {
            // Type 1 is a normal sign-in; any other type is treated as a makeup, which also shows
            // the makeup toast.
            bool madeUp = type != 1;
            Tween stamp;
            stamp = _cells.TryGetValue(day, out GameObject cell) ? PlayStamp(cell, madeUp) : null;
            // The sound plays here only for the drop-in stamp; a flying stamp plays it at impact
            // instead.
            if (stamp != null && !UseStampFlight(madeUp)) PlayStampSound();
            if (madeUp) ShowToast(null, MakeupDoneText(day, type));
            List<GetAwardInfo> merged = MergeAwards(awards);
            if (merged.Count == 0) return;
            // Awards wait for the stamp tween to end. OnKill fires both when the tween completes
            // and when KillTweens kills it, so the award popup starts in either case; with no
            // active stamp tween it starts at once.
            if (stamp != null && stamp.IsActive()) stamp.OnKill(() => PlayAwardAsync(merged).Forget());
            else PlayAwardAsync(merged).Forget();
        }

        private string MakeupDoneText(int day, int type)
        {
            // Without a skin or data the generic makeup-done text is used.
            MonthlySignInfo info = _source?.Info;
            if (_skin == null || info == null) return MonthlySignDefine.MakeupDone;
            bool effective = type == 2;
            // Type 2 shows 0 as the first figure; other types read the price at index
            // MakeupPaidUsed − 1, e.g. MakeupPaidUsed 2 reads MakeupPrice(1), floored at 0.
            int first = effective ? 0 : Mathf.Max(
                0, SignInviteSettingTable.Inst.MakeupPrice(info.MakeupPaidUsed - 1));
            return MonthlySignDefine.MakeupDoneV8(info.Month, day, effective, first);
        }

        /// <summary>
        /// Static, so the popup continues even if this page closes or is destroyed during the
        /// delay.
        /// </summary>
        private static async UniTaskVoid PlayAwardAsync(List<GetAwardInfo> awards)
        {
            await UniTask.Delay(AwardShowDelayMs);
            BaseCreate.Inst.CloneGetItem(() => ShowAwardAsync(awards).Forget());
        }

        /// <summary>
        /// The data event must fire before the play event; the short delay separates them.
        /// </summary>
        private static async UniTaskVoid ShowAwardAsync(List<GetAwardInfo> awards)
        {
            AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
            await UniTask.Delay(AwardPlayDelayMs);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        /// <summary>依 (PrizeType,TargetID) 合併獎勵, 查 ItemTable。</summary>
        private static System.Collections.Generic.List<GetAwardInfo> MergeAwards(List<MailPrizesInfo> awards)
        {
            // Entries that are null or have amount ≤ 0 are skipped, as are items missing from
            // ItemTable.
            System.Collections.Generic.List<GetAwardInfo> list = new System.Collections.Generic.List<GetAwardInfo>();
            if (awards == null) return list;
            System.Collections.Generic.Dictionary<string, GetAwardInfo> map =
                new System.Collections.Generic.Dictionary<string, GetAwardInfo>(awards.Count);
            for (int i = 0; i < awards.Count; i++)
            {
                MailPrizesInfo award = awards[i];
                if (award == null || award.Amount <= 0) continue;
                string key = award.PrizeType + "|" + award.TargetID;
                // Adds to the GetAwardInfo object already in the list, e.g. two gold awards of 50
                // become one entry of 100 at the first one's position.
                if (map.TryGetValue(key, out GetAwardInfo merged)) { merged.Amount += award.Amount; continue; }
                ItemClass item = ItemTable.Inst.FindDataByType(award.PrizeType, award.TargetID);
                if (item == null) continue;
                GetAwardInfo info = new GetAwardInfo
                {
                    PrizeType = award.PrizeType, TargetID = award.TargetID,
                    Amount = award.Amount, ItemClass = item
                };
                map[key] = info;
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// SetStamp first applies the stamp's final look; the animation then starts from a
        /// different pose, and the returned scale tween marks when the drop-in ends.
        /// </summary>
        private Tween PlayStamp(GameObject cell, bool madeUp)
        {
            Transform stamp = cell.transform.Find(ChildStamp);
            if (stamp == null) return null;
            stamp.gameObject.SetActive(true);
            SetStamp(stamp, madeUp);
            // The flight path hides the real stamp and animates a copy instead.
            if (UseStampFlight(madeUp)) return PlayStampFlight(cell, stamp);
            CanvasGroup group = stamp.GetComponent<CanvasGroup>();
            if (group == null) group = stamp.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            stamp.localScale = Vector3.one * StampFromScale;
            stamp.localEulerAngles = new Vector3(0f, 0f, StampFromAngle);
            _tweens.Add(group.DOFade(1f, ImpactRingDuration));
            // OutBack with overshoot 2.2 makes the stamp shrink past scale 1 and settle back.
            Tween scale = stamp.DOScale(1f, StampDuration).SetEase(Ease.OutBack, 2.2f);
            _tweens.Add(scale);
            _tweens.Add(stamp.DOLocalRotate(new Vector3(0f, 0f, StampAngle), StampDuration).SetEase(Ease.OutBack));
            return scale;
        }

        /// <summary>
        /// Flight needs the stamp layer; without a skin only signed stamps fly, made-up ones use
        /// the drop-in.
        /// </summary>
        private bool UseStampFlight(bool madeUp)
        {
            return _stampLayer != null
                && (!madeUp || _skin != null);
        }

        private Tween PlayStampFlight(GameObject cell, Transform stamp)
        {
            // Cells were just spawned by Render, so layout is forced up to date before the stamp's
            // world position is read.
            Canvas.ForceUpdateCanvases();
            RectTransform stampRect = (RectTransform)stamp;
            CanvasGroup stampGroup = stamp.GetComponent<CanvasGroup>();
            if (stampGroup == null) stampGroup = stamp.gameObject.AddComponent<CanvasGroup>();
            stampGroup.alpha = 0f;
            GameObject signedDim = cell.transform.Find(ChildSignedDim)?.gameObject;
            SetActive(signedDim, false);
            RectTransform ink = CreateFlightInk(stamp, stampRect);
            CanvasGroup inkGroup = ink.GetComponent<CanvasGroup>();
            // Target is the stamp rect's centre converted into the stamp layer's local space,
            // where the ink lives.
            Vector3 target = _stampLayer.InverseTransformPoint(stampRect.TransformPoint(stampRect.rect.center));
            // fit is the stamp's world scale relative to the layer's, so ink at scale fit matches
            // the real stamp's size; a zero layer scale falls back to 1.
            float fit = _stampLayer.lossyScale.x > 0f ? stampRect.lossyScale.x / _stampLayer.lossyScale.x : 1f;
            Rect area = _stampLayer.rect;
            // Start point: the layer's horizontal centre, FlightStartY of the height down from its
            // top; the ink begins FlightStartLift above it.
            Vector3 start = new Vector3(area.center.x, area.yMax - area.height * FlightStartY, 0f);
            // large makes the ink about FlightLargeWidth wide at the start; a zero-width stamp
            // falls back to 1.
            float large = stampRect.rect.width > 0f ? FlightLargeWidth / stampRect.rect.width : 1f;
            ink.localPosition = start + Vector3.up * FlightStartLift;
            ink.localScale = Vector3.one * (large * FlightStartScale);
            ink.localEulerAngles = new Vector3(0f, 0f, FlightStartAngle);
            // At FlightImpact the signed dim returns and the cell impact plays; the empty callback
            // at FlightTotal stretches the sequence to that length; on completion the ink is
            // destroyed and the real stamp becomes visible.
            Sequence flight = BuildFlightSequence(ink, inkGroup, start, target, large, fit)
                .InsertCallback(FlightImpact, () =>
                {
                    SetActive(signedDim, true);
                    PlayStampImpact(cell, stamp, target, fit);
                })
                .InsertCallback(FlightTotal, () => { })
                .OnComplete(() =>
                {
                    if (ink != null) UnityEngine.Object.Destroy(ink.gameObject);
                    if (stampGroup != null) stampGroup.alpha = 1f;
                    SetActive(signedDim, true);
                });
            _tweens.Add(flight);
            return flight;
        }

        /// <summary>飛入階段: 出現 → 停留 → 落下 → 回彈 → 定位。</summary>
        private static Sequence BuildFlightSequence(RectTransform ink, CanvasGroup inkGroup, Vector3 start, Vector3 target,
                                                    float large, float fit)
        {
            // Phase lengths from the absolute markers. The ink appears and shrinks to large over
            // FlightAppear, hovers and lifts, drops with InCubic to target at fit ×
            // FlightPressScale, rebounds up and to fit × FlightReboundScale, then settles to
            // target at scale fit and alpha FlightLandAlpha.
            float hold = FlightEntrance - FlightAppear;
            float drop = FlightImpact - FlightEntrance;
            float rebound = FlightRebound - FlightImpact;
            float settle = FlightSettle - FlightRebound;
            return DOTween.Sequence()
                .Insert(0f, ink.DOLocalMove(start, FlightAppear).SetEase(Ease.OutQuint))
                .Insert(0f, ink.DOScale(large, FlightAppear).SetEase(Ease.OutQuint))
                .Insert(0f, ink.DOLocalRotate(new Vector3(0f, 0f, FlightHoldAngle), FlightAppear).SetEase(Ease.OutQuint))
                .Insert(0f, inkGroup.DOFade(FlightAppearAlpha, FlightAppear).SetEase(Ease.OutQuint))
                .Insert(FlightAppear, ink.DOLocalMove(start + Vector3.up * FlightHoldLift, hold).SetEase(Ease.OutSine))
                .Insert(FlightAppear, ink.DOScale(large * FlightHoldScale, hold).SetEase(Ease.OutSine))
                .Insert(FlightAppear, inkGroup.DOFade(1f, hold))
                .Insert(FlightEntrance, ink.DOLocalMove(target, drop).SetEase(Ease.InCubic))
                .Insert(FlightEntrance, ink.DOScale(fit * FlightPressScale, drop).SetEase(Ease.InCubic))
                .Insert(FlightEntrance, ink.DOLocalRotate(new Vector3(0f, 0f, StampAngle), drop).SetEase(Ease.InCubic))
                .Insert(FlightImpact, ink.DOLocalMove(target + Vector3.up * (FlightReboundLift * fit), rebound).SetEase(Ease.OutQuint))
                .Insert(FlightImpact, ink.DOScale(fit * FlightReboundScale, rebound).SetEase(Ease.OutQuint))
                .Insert(FlightRebound, ink.DOLocalMove(target, settle).SetEase(Ease.InOutSine))
                .Insert(FlightRebound, ink.DOScale(fit, settle).SetEase(Ease.InOutSine))
                .Insert(FlightRebound, inkGroup.DOFade(FlightLandAlpha, settle).SetEase(Ease.InOutSine));
        }

        /// <summary>
        /// 複製 stamp 作為飛入用的圖章。
        /// </summary>
        private RectTransform CreateFlightInk(Transform stamp, RectTransform stampRect)
        {
            // The copy is parented to the stamp layer; centred pivot and anchors make
            // localPosition the ink's centre, and it is drawn last so it sits above everything in
            // the layer.
            GameObject go = UnityEngine.Object.Instantiate(stamp.gameObject, _stampLayer, false);
            go.name = "StampFlight";
            RectTransform ink = go.transform as RectTransform;
            ink.pivot = ink.anchorMin = ink.anchorMax = new Vector2(0.5f, 0.5f);
            ink.sizeDelta = stampRect.rect.size;
            ink.SetAsLastSibling();
            // PlayStampFlight adds a CanvasGroup to the stamp before calling this, so the clone
            // carries one; the ink stays invisible and does not block clicks.
            CanvasGroup inkGroup = go.GetComponent<CanvasGroup>();
            inkGroup.alpha = 0f;
            inkGroup.blocksRaycasts = false;
            return ink;
        }

        private static void PlayStampSound()
        {
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Lobby, SoundStateType.Common, "stamp",
                false, false, 0f, 0f, false, null, false, null, true);
        }

        /// <summary>
        /// 落章: 日期格壓一下再回彈, 並從落點放出擴散淡出的衝擊環。
        /// </summary>
        private void PlayStampImpact(GameObject cell,Transform stamp,Vector3 at,float fit)
        {
            // Skipped while KillTweens is completing tweens.
            if (!_killingTweens)                                 // KillTweens 收尾時不發聲
                PlayStampSound();
            if (cell != null)
            {
                Transform tr = cell.transform;
                Vector3 pos = tr.localPosition;
                // Press 0.06 s, bounce 0.105 s, return 0.135 s, 0.3 s in total. OnKill puts the
                // cell back at its start position and scale 1, so killing it midway leaves no
                // offset.
                Sequence cellSeq = DOTween.Sequence()
                    .Append(tr.DOLocalMove(pos + Vector3.down * ImpactPressDrop, 0.06f).SetEase(Ease.OutSine))
                    .Join(tr.DOScale(ImpactPressScale, 0.06f).SetEase(Ease.OutSine))
                    .Append(tr.DOLocalMove(pos + Vector3.up * ImpactBounceRise, 0.105f).SetEase(Ease.OutSine))
                    .Join(tr.DOScale(ImpactBounceScale, 0.105f).SetEase(Ease.OutSine))
                    .Append(tr.DOLocalMove(pos, 0.135f).SetEase(Ease.OutSine))
                    .Join(tr.DOScale(1f, 0.135f).SetEase(Ease.OutSine))
                    .OnKill(() => {
                        if (tr == null) return;
                        tr.localPosition = pos;
                        tr.localScale = Vector3.one;
                    });
                _tweens.Add(cellSeq);
            }
            // The impact ring is a copy of the stamp's ring placed at the landing point; without a
            // ring or stamp layer only the cell press plays.
            Transform ringOrig = stamp != null ? stamp.Find(ChildStampRing) : null;
            if (ringOrig == null || _stampLayer == null) return;
            GameObject go = UnityEngine.Object.Instantiate(ringOrig.gameObject, _stampLayer, false);
            RectTransform ring = go.transform as RectTransform;
            ring.name = "img_StampRingImpact";
            ring.pivot = ring.anchorMin = ring.anchorMax = new Vector2(0.5f, 0.5f);
            ring.sizeDelta = ((RectTransform)ringOrig).rect.size;
            ring.localPosition = at;
            // The ring grows from fit × 0.8 to fit × 2.3 while fading from ImpactRingAlpha to 0
            // over ImpactRingDuration, and it is destroyed when its sequence is killed.
            ring.localScale = Vector3.one * (fit * ImpactRingFrom);
            ring.localEulerAngles = new Vector3(0f, 0f, StampAngle);
            ring.SetAsLastSibling();
            Image image = ring.GetComponent<Image>();
            if (image == null) { UnityEngine.Object.Destroy(ring.gameObject); return; }
            image.raycastTarget = false;
            Color c = image.color;
            image.color = new Color(c.r, c.g, c.b, ImpactRingAlpha);
            Sequence seq = DOTween.Sequence()
                .Join(ring.DOScale(fit * ImpactRingTo, ImpactRingDuration).SetEase(Ease.OutSine))
                .Join(image.DOFade(0f, ImpactRingDuration).SetEase(Ease.OutSine))
                .OnKill(() => { if (ring != null) UnityEngine.Object.Destroy(ring.gameObject); });
            _tweens.Add(seq);
        }

        #endregion

        #region Toast ---------------------------------------------

        private void ShowToast(MonthlySignReward reward, string text)
        {
            if (_toast == null) return;
            if (_toastText != null)
            {
                _toastText.text = text;
                FitToastText();
            }
            if (_toastIcon != null)
            {
                bool show = reward != null && !string.IsNullOrEmpty(reward.PrizeType);
                _toastIcon.gameObject.SetActive(show);
                if (show) SetItemIcon(_toastIcon, reward);
            }
            // A new toast kills the running fade, so each call restarts the full ToastDuration
            // plus ToastFade.
            _toastTween?.Kill();
            _toast.alpha = 1f;
            _toastTween = DOTween.Sequence()
                .AppendInterval(ToastDuration)
                .Append(_toast.DOFade(0f, ToastFade));
        }

        /// <summary>
        /// Toast 文字超過寬度上限時改為換行, 否則維持單行。
        /// </summary>
        private void FitToastText()
        {
            // Needs a LayoutElement on the toast text; without one the text keeps its prefab
            // sizing.
            LayoutElement layout = _toastText.GetComponent<LayoutElement>();
            if (layout == null) return;
            // Overflow mode is set first so preferredWidth measures the text as one unwrapped
            // line.
            _toastText.horizontalOverflow = HorizontalWrapMode.Overflow;
            bool over = _toastText.preferredWidth > ToastTextMaxWidth;
            _toastText.horizontalOverflow = over ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            // A value of −1 tells the LayoutElement to ignore that preference: wrapped text gets a
            // fixed width and free height, one-line text gets free width and ToastLineHeight.
            layout.preferredWidth = over ? ToastTextMaxWidth : -1f;
            layout.preferredHeight = over ? -1f : ToastLineHeight;
        }

        #endregion

        #region BigPrize ---------------------------------------------

        private void OpenBigPrize(bool cumulative, bool full)
        {
            if (_bigPanel == null) return;
            MonthlySignInfo info = _source.Info;
            if (_bigTitle != null)
                _bigTitle.text = cumulative && full ? MonthlySignDefine.BigBoth
                    : (full ? MonthlySignDefine.BigFull : MonthlySignDefine.BigCumulative(_source.Info.CumulativeDay));
            ClearSpawned(_panelSpawned);
            List<MonthlySignReward> bigRewards = new List<MonthlySignReward>();
            if (cumulative) bigRewards.AddRange(_source.Info.CumulativeRewards());
            if (full) bigRewards.AddRange(_source.Info.FullRewards());
            FillRewards(_bigRewards, _bigRewardTemplate, bigRewards, null);
            // When the full prize is in this popup, the full description is shown; otherwise the
            // description names the first full reward, or is empty when there is none.
            if (_bigDesc != null)
            {
                MonthlySignReward fullReward = _source.Info.FullRewards().Count > 0 ? _source.Info.FullRewards()[0] : null;
                _bigDesc.text = full ? MonthlySignDefine.BigDescFull
                    : (fullReward != null ? MonthlySignDefine.BigDescCumulative(
                        info.Days, ItemDisplayName(fullReward), fullReward.Amount) : string.Empty);
            }
            if (_bigOkText != null) _bigOkText.text = MonthlySignDefine.Confirm;
            RefreshBigPrizeV8();
            SetPanel(_bigPanel, true);
            // The ray restarts from 0° and turns −360° every RaySpinDuration seconds, looping
            // without end until CloseBigPrize or KillTweens kills it.
            _rayTween?.Kill();
            if (_bigRay != null)
            {
                _bigRay.localEulerAngles = Vector3.zero;
                _rayTween = _bigRay.DOLocalRotate(new Vector3(0f, 0f, -360f), RaySpinDuration, RotateMode.FastBeyond360)
                    .SetEase(Ease.Linear).SetLoops(-1);
            }
        }

        /// <summary>
        /// Esc: 依序關閉最上層面板, 都沒有時關閉本頁。
        /// </summary>
        private void OnBackKey()
        {
            // Esc does nothing while a reply is pending or while the item info canvas is showing
            // on top.
            if (_makeupSending) return;
            if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService(out CanvasItem item)
                && item != null && item.IsCanvasShown) return;
            if (CloseTopPanelV8()) return;
            if (_bigPanel != null && _bigPanel.activeSelf) { CloseBigPrize(); return; }
            if (_limitPanel != null && _limitPanel.activeSelf) { CloseLimitPanel(); return; }
            if (_makeupPanel != null && _makeupPanel.activeSelf) { CloseMakeupPanel(); return; }
            Close();
        }

        private void CloseBigPrize()
        {
            _rayTween?.Kill();
            _rayTween = null;
            SetPanel(_bigPanel, false);
            ClearSpawned(_panelSpawned);
        }

        #endregion

        #region Makeup ---------------------------------------------

        /// <summary>開補簽卡(補某一天)。</summary>
        private void OpenMakeupPanel(int day)
        {
            // Only a CanMakeup day opens the card; card clicks are also refused while a reply is
            // pending.
            MonthlySignInfo info = _source?.Info;
            if (info == null || _makeupPanel == null || _makeupSending) return;
            if (MonthlySignDefine.CellState(info, day) != MonthlySignCellState.CanMakeup) return;
            _makeupDay = day;
            bool free = info.NextMakeupFree;
            int price = free ? 0 : info.NextMakeupPrice;
            long owned = _source.OwnedMakeupDiamond;
            // Store mode applies only to a paid makeup the balance cannot cover, e.g. price 50
            // with 30 owned.
            _makeupGoStore = !free && owned < price;
            if (_makeupTitle != null) _makeupTitle.text = MonthlySignDefine.MakeupTitle(info.Month, day);
            if (_makeupAsk != null)
            {
                int freeLeft = Mathf.Max(0, info.MakeupFreeMax - info.MakeupFreeUsed);
                _makeupAsk.text = free ? MonthlySignDefine.AskFree(info.Month, day, freeLeft)
                    : MonthlySignDefine.AskPaid(price, info.Month, day);
            }
            ClearSpawned(_panelSpawned);
            // 順序: 這天獎勵 → 此次可觸發的累積/全勤獎勵
            bool cumulative;
            bool full;
            // Highlighted cards list the cumulative and full rewards this makeup would trigger,
            // after the day's own rewards.
            MonthlySignDefine.WillTrigger(info, out cumulative, out full);
            List<MonthlySignReward> highlight = new List<MonthlySignReward>();
            if (cumulative) highlight.AddRange(_source.Info.CumulativeRewards());
            if (full) highlight.AddRange(_source.Info.FullRewards());
            FillRewards(_makeupRewards, _rewardTemplate, _source.Info.DailyRewards(day), highlight);
            if (_makeupInfo != null)
            {
                // Despite its name this is the predicted price of the makeup after this one,
                // passed to the info line.
                int priceThisTime = NextPaidPriceAfterThis(info, free);
                _makeupInfo.text = MonthlySignDefine.MakeupInfo(info, info.MakeupUsed + 1, priceThisTime);
            }
            if (_makeupPassHint != null)
            {
                _makeupPassHint.gameObject.SetActive(!info.HasHighPass);
                _makeupPassHint.text = MonthlySignDefine.PassOff(info.MakeupFreeMax);
            }
            if (_makeupShort != null)
            {
                _makeupShort.gameObject.SetActive(_makeupGoStore);
                _makeupShort.text = MonthlySignDefine.DiamondShort(owned);
            }
            if (_makeupCancelText != null) _makeupCancelText.text = MonthlySignDefine.Cancel;
            if (_makeupOkText != null)
            {
                _makeupOkText.text = _makeupGoStore ? MonthlySignDefine.GoStore
                    : (free ? MonthlySignDefine.FreeMakeup : MonthlySignDefine.ConfirmPaid);
                _makeupOkText.color = (free && !_makeupGoStore) ? ColorTextInk : ColorTextWhite;
            }
            if (_makeupOkBg != null)
                _makeupOkBg.color = (free && !_makeupGoStore) ? ColorOkFree : ColorOkPaid;
            RefreshMakeupV8();
            SetPanel(_makeupPanel, true);
        }

        /// <summary>
        /// 預測本次補簽之後下一次補簽的價格(免費或已達上限時為 0)。
        /// </summary>
        private static int NextPaidPriceAfterThis(MonthlySignInfo info, bool thisIsFree)
        {
            // Counts after this makeup; this one is counted as free or as paid depending on
            // thisIsFree.
            int thisUsed = info.MakeupUsed + 1;                  // 補簽後累積次數
            int freeUsed = info.MakeupFreeUsed + (thisIsFree ? 1 : 0);
            int paidUsed = info.MakeupPaidUsed + (thisIsFree ? 0 : 1);

            // Example: 2 used of 5 gives 3 after this one, below the limit; with the pass and all
            // free uses spent, paidUsed 1 returns MakeupPrice(1), floored at 0.
            if (thisUsed >= info.MakeupMax) return 0;            // 已到本月上限
            if (info.HasHighPass && freeUsed < info.MakeupFreeMax) return 0;
            return Mathf.Max(0, SignInviteSettingTable.Inst.MakeupPrice(paidUsed));
        }

        private void CloseMakeupPanel()
        {
            // Refused while a reply is pending; on close, _makeupDay is reset and the card's
            // spawned rewards destroyed.
            if (_makeupSending) return;
            _makeupDay = 0;
            SetPanel(_makeupPanel, false);
            ClearSpawned(_panelSpawned);
        }

        /// <summary>補簽確認: 寶石足夠則送出補簽; 不足則前往商店。</summary>
        private void OnClickMakeupOk()
        {
            // Needs data, a chosen day and no pending reply; in store mode no record is sent.
            if (_source?.Info == null || _makeupDay <= 0 || _makeupSending) return;
            if (_makeupGoStore) { GoStore(); return; }
            // The day is copied because OnMakeupReplied calls CloseMakeupPanel, which resets
            // _makeupDay before the result is used.
            int day = _makeupDay;
            _makeupSending = true;
            if (!_source.Record(day, result =>
            {
                _makeupSending = false;
                if (this == null || !IsShow) return;
                OnMakeupReplied(day, result);
            })) _makeupSending = false;
        }

        /// <summary>
        /// 補簽回覆: 餘額不足時重開補簽卡並切成去商店; 其他錯誤顯示 toast; 成功則重繪並播放結果。
        /// </summary>
        private void OnMakeupReplied(int day, MonthlySignRecordResult result)
        {
            // OpenMakeupPanel recomputes _makeupGoStore from the local balance, so store mode is
            // forced after it, even if the local balance looked large enough.
            if (result.Error == MonthlySignRecordError.BalanceNotEnough)
            {
                OpenMakeupPanel(day);
                _makeupGoStore = true;
                if (_makeupShort != null) _makeupShort.gameObject.SetActive(true);
                if (_makeupOkText != null) _makeupOkText.text = MonthlySignDefine.GoStore;
                RefreshMakeupV8();
                return;
            }
            CloseMakeupPanel();
            if (result.Error != MonthlySignRecordError.None)
            {
                OnRecordFailed(result, day);
                return;
            }
            // Render first so PlaySignResult finds the rebuilt cell for this day.
            Render();
            if (!result.HasAwards) return;
            // Without data the type falls back to 3, which PlaySignResult treats as a makeup.
            int sType = _source.Info != null ? _source.Info.SignedType(day) : 3;
            PlaySignResult(day, sType, result.Awards);
        }

        /// <summary>送出失敗: 顯示 toast 並重新取得資料後重繪。</summary>
        private void OnRecordFailed(MonthlySignRecordResult result, int day)
        {
            // A makeup-limit error gets its own message; other errors show the generic failure
            // text, and data is then refreshed and re-rendered if the page is still shown.
            ShowToast(null, result.Error == MonthlySignRecordError.MakeupLimit ? MonthlySignDefine.MakeupLimit : MonthlySignDefine.RecordFailed);
            _source.Refresh(() => { if (this != null && IsShow) Render(); });
        }

        /// <summary>去商店: 關補簽卡與本頁後開啟購買寶石。</summary>
        private void GoStore()
        {
            // The card is closed before the page so _makeupDay and its cards are cleared, and
            // Close reports _onClosed before the store opens.
            CloseMakeupPanel();
            Close();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            UICreationService.Inst.OpenStore(StoreTarget.BuyDiamond, null, true);
        }

        #endregion

        #region Pass ---------------------------------------------

        /// <summary>關閉本頁並開啟通行證畫面。</summary>
        private void OnClickPass()
        {
            // Refused while a reply is pending. The page closes first, then the pass canvases are
            // cloned in a nested chain, and only after the last clone is the pass info requested.
            if (_makeupSending) return;
            Close();
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            LobbyCreate.Inst.CloneBattlePass(() =>
                LobbyCreate.Inst.ClonePassInstructions(() =>
                    LobbyCreate.Inst.CloneAdvancedRewardsManage(() =>
                        ClientSend.Inst.PassticketInfo(""))));
        }

        #endregion

        #region Rows ---------------------------------------------

        /// <summary>
        /// 產生獎勵卡: 先一般獎勵, 再高亮獎勵。
        /// </summary>
        private void FillRewards(Transform parent, GameObject template, List<MonthlySignReward> normal,
                                 List<MonthlySignReward> highlight)
        {
            // Needs a parent and a template; normal cards come first, highlight cards after,
            // matching the makeup card's order.
            if (parent == null || template == null) return;
            AddRewardCards(parent, template, normal, false);
            AddRewardCards(parent, template, highlight, true);
        }

        private void AddRewardCards(Transform parent, GameObject template, List<MonthlySignReward> rewards, bool highlight)
        {
            if (rewards == null) return;
            for (int i = 0; i < rewards.Count; i++)
            {
                MonthlySignReward reward = rewards[i];
                if (reward == null) continue;
                GameObject card = Spawn(template, parent, _panelSpawned);
                // Without a skin, highlight cards are tinted; with a skin, SetRewardCardV8 changes
                // their name text instead.
                if (highlight && _skin == null)
                {
                    Image bg = card.GetComponent<Image>();
                    if (bg != null) bg.color = ColorBubbleOn;
                }
                Image icon = card.transform.Find(ChildIcon)?.GetComponent<Image>();
                if (icon != null) SetItemIcon(icon, reward);
                Text name = card.transform.Find(ChildName)?.GetComponent<Text>();
                if (name != null) name.text = ItemDisplayName(reward);
                Text amount = card.transform.Find(ChildAmount)?.GetComponent<Text>();
                if (amount != null) amount.text = MonthlySignDefine.AmountText(reward.Amount);
                // SetRewardCardV8 runs after the name is set so it can overwrite it for highlight
                // cards; only big prize cards become clickable for item info.
                SetRewardCardV8(card, reward, template == _bigRewardTemplate, highlight);
                if (template == _bigRewardTemplate)
                    BindRewardInfo(card, card.transform.Find(ChildFrame)?.GetComponent<Image>(), reward);
            }
        }

        /// <summary>
        /// 點擊獎勵顯示道具資訊; 無對應道具時解除點擊。
        /// </summary>
        private static void BindRewardInfo(GameObject go, Image hit, MonthlySignReward reward)
        {
            // The item is looked up again here; when it is missing the click callback is cleared
            // and the hit image stops receiving raycasts.
            if (go == null) return;
            ItemClass item = reward != null && !string.IsNullOrEmpty(reward.PrizeType)
                ? ItemTable.Inst.FindDataByType(reward.PrizeType, reward.TargetID) : null;
            // Only items that exist in ItemTable take raycasts, so cards without item info let
            // clicks pass through.
            if (hit != null) hit.raycastTarget = item != null;
            if (item == null)
            {
                UnbindClick(go);
                return;
            }
            string itemName = item.ITEM_NAME;
            BindClick(go, () => BaseCreate.Inst.ShowItemInfo(0, itemName), SoundType.ButtonClick);
            go.GetOrAddComponent<ButtonScaleEffect>();
        }

        /// <summary>
        /// 設定獎勵圖示; 無獎勵時隱藏, SkillCurrency 走技能圖示。
        /// </summary>
        private static void SetItemIcon(Image icon, MonthlySignReward reward)
        {
            // Without a reward the icon's pending request is cancelled and the image is emptied
            // and disabled.
            if (icon == null) return;
            if (reward == null || string.IsNullOrEmpty(reward.PrizeType))
            {
                ResourceService.Inst.CancelItemIcon(icon);
                icon.sprite = null;
                icon.enabled = false;
                return;
            }
            icon.enabled = true;
            // SkillCurrency icons come from the skill icon source; the callback checks the image
            // still exists before assigning the sprite.
            if (reward.PrizeType == "SkillCurrency")
            {
                ResourceService.Inst.CancelItemIcon(icon);
                ResourceService.Inst.GetSkillIconByType(reward.PrizeType, reward.TargetID,
                    sprite => { if (icon != null) icon.sprite = sprite; });
                return;
            }
            ResourceService.Inst.SetItemIcon(icon, reward.PrizeType, reward.TargetID);
        }

        /// <summary>
        /// 道具顯示名稱: 優先用 MESSAGE_ID 的在地化字串, 否則用 ITEM_NAME。
        /// </summary>
        private static string ItemDisplayName(MonthlySignReward reward)
        {
            // Returns empty for a missing reward, an empty type or an unknown item; otherwise the
            // localized MESSAGE_ID text when it is non-empty, else ITEM_NAME, else empty.
            if (reward == null || string.IsNullOrEmpty(reward.PrizeType)) return string.Empty;
            ItemClass item = ItemTable.Inst.FindDataByType(reward.PrizeType, reward.TargetID);
            if (item == null) return string.Empty;
            if (!string.IsNullOrEmpty(item.MESSAGE_ID))
            {
                string messageName = LocalizationMGR.Inst.GetLocalizedString(item.MESSAGE_ID);
                if (!string.IsNullOrEmpty(messageName)) return messageName;
            }
            return item.ITEM_NAME ?? string.Empty;
        }

        /// <summary>
        /// Templates are kept hidden, so each copy is activated; the bucket decides when it is
        /// destroyed.
        /// </summary>
        private GameObject Spawn(GameObject template, Transform parent, List<GameObject> bucket)
        {
            GameObject go = Instantiate(template, parent);
            go.SetActive(true);
            bucket.Add(go);
            return go;
        }

        private static void ClearSpawned(List<GameObject> bucket)
        {
            // Removes from the end so indexes stay valid; entries already destroyed elsewhere are
            // dropped without action.
            for (int i = bucket.Count - 1; i >= 0; i--)
            {
                GameObject go = bucket[i];
                bucket.RemoveAt(i);
                if (go == null) continue;
                // Destroy takes effect at the end of the frame, so the object is deactivated first
                // to keep layout groups rebuilt in this frame from counting it.
                go.SetActive(false);
                Destroy(go);
            }
        }

        private void KillTweens()
        {
            _killingTweens = true;
            for (int i = 0; i < _tweens.Count; i++)
            {
                Tween tween = _tweens[i];
                // Kill(true) completes each tween before killing it, so OnComplete and OnKill
                // handlers run: flight ink and rings are destroyed, cells restored, and a pending
                // stamp still starts its award popup.
                if (tween != null && tween.IsActive()) tween.Kill(true);
            }
            _killingTweens = false;
            _tweens.Clear();
            _rayTween?.Kill();
            _rayTween = null;
            _toastTween?.Kill();
            _toastTween = null;
            if (_toast != null) _toast.alpha = 0f;
        }

        /// <summary>空白格: 隱藏底圖與所有子節點。</summary>
        private static void HideChildren(GameObject go)
        {
            // Used for leading empty slots when there is no blank template: the root image is
            // disabled and every direct child deactivated.
            Image image = go.GetComponent<Image>();
            if (image != null) image.enabled = false;
            for (int i = 0; i < go.transform.childCount; i++)
                go.transform.GetChild(i).gameObject.SetActive(false);
        }

        private static void SetPanel(GameObject panel, bool show)
        {
            // Null-tolerant; changes active state only when it differs.
            if (panel != null && panel.activeSelf != show) panel.SetActive(show);
        }

        private static void SetActive(GameObject go, bool active)
        {
            if (go != null && go.activeSelf != active) go.SetActive(active);
        }

        private T Find<T>(string node) where T : Component
        {
            GameObject go = Select(node);
            return go != null ? go.GetComponent<T>() : null;
        }

        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, transform, node);
        }

        /// <summary>
        /// Stores one callback per object and replaces any earlier one, so re-binding the same
        /// object does not stack handlers.
        /// </summary>
        private static void BindClick(GameObject go, Action call, SoundType soundType)
        {
            if (go == null) return;
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>解除點擊事件。</summary>
        private static void UnbindClick(GameObject go)
        {
            // Keeps the component but clears its callback, so a click still plays its sound setup
            // but does nothing.
            if (go == null) return;
            ClickEventWithSound click = go.GetComponent<ClickEventWithSound>();
            if (click != null) click.OnClickCall = null;
        }
        #endregion
    }
}
