/*
 * Runs the club boss challenge popup, where the player picks one member to fight either the daily
 * or the weekly boss. The popup opens only through an OpenChallenge event, which carries player,
 * daily and weekly data, the mode, the difficulty and an already confirmed diamond cost; OpenWith
 * stores these, draws the boss card, rebuilds the member list and shows the canvas. The start
 * button checks the pick, the deck and any pending room request, then sends a daily room request
 * at once; for the weekly boss it first forces a week info refresh, waits at most 3 seconds and
 * may ask the player to confirm diamonds. The dispatch lock ID is taken from the cache on open and
 * replaced when a dispatch info event arrives. A failed room response reopens the pick view and
 * shows a reason.
 */
using System.Collections.Generic;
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
    /// Listens to five event types, subscribed in RegisterEvent and dropped in UnregisterEvent, so
    /// those two lists must stay in step.
    /// </summary>
    public class CanvasSocietiesBossChallenge : BaseUIController,
        IEventListener<SocietiesBossChallengeEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<SocietiesBossEvent>,
        IEventListener<SocietiesDispatchEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// InitializeUI looks up wave nodes by index suffix, from img_ChallengeWave_0 to
        /// img_ChallengeWave_2 and the matching text nodes.
        /// </summary>
        private const int WaveRowCount = 3;

        // 每日 / 週 卡片名稱大小與文字位置
        private const int DailyNameSize = 52;
        private const int WeekNameSize  = 40;                  // 週王名偏小
        private static readonly Vector2 DailyNamePos = new Vector2(24f, -20f);
        /// <summary>
        /// Read once in InitializeUI before ApplyCardMode can move the text, so week mode can put
        /// the name back at the position set in the scene.
        /// </summary>
        private Vector2 _weekNamePos;                          // 週王位置（記場景佈署值）
        // 已選學員行：數字右距 + 與「選擇學員」線條的間距
        private const float PickedRightInset = 72f;
        /// <summary>
        /// Example: a picked label 150 wide gives the header line a right offset of -(72 + 150 +
        /// 16) = -238.
        /// </summary>
        private const float PickedLineGap    = 16f;

        // 效果傷害 / 排名傷害 雙軸徽章節點（週結果頁隱藏）
        private static readonly string[] DualAxisNodes =
        {
            "img_ChallengeEffectDamageBox", "txt_ChallengeEffectDamageLabel", "txt_ChallengeEffectDamage",
            "img_ChallengeRankDamageBox",   "txt_ChallengeRankDamageLabel",   "txt_ChallengeRankDamage"
        };

        /// <summary>
        /// With 7 members the scroll hint is shown; with 6 or fewer it is hidden.
        /// </summary>
        private const int PickVisibleCount = 6;   // 可見學員數；超過才顯示「向下滑動」提示

        // 王卡共用 UI 元素
        private Image _imgBossArt;
        /// <summary>
        /// Shows either the daily tier name or the week level name; ApplyCardMode switches its font
        /// size and position.
        /// </summary>
        private Text  _txtBossName;
        /// <summary>
        /// Filled by ApplyWeekBossCard with HP text, then replaced by SetWeekStart with the entry
        /// level and remaining HP.
        /// </summary>
        private Text  _txtBossHp;
        /// <summary>
        /// Shows the next week run cost or the runs-used-up text, then is replaced by the usage
        /// text from SetWeekStart.
        /// </summary>
        private Text  _txtFreeRuns;
        private Image _imgBossCard;

        // 卡片 sprite（日 / 週兩張底圖，依 mode 切換）
        [SerializeField] private Sprite _bossCardDaily;
        /// <summary>
        /// When the sprite for the current mode is not assigned, ApplyCardMode leaves the card's
        /// current sprite in place.
        /// </summary>
        [SerializeField] private Sprite _bossCardWeek;

        [SerializeField] private Sprite[] _difficultyIcons;   // 難度圖示（依難度 1 起排序）
        // 日 / 週 兩種卡片的 UI 元素
        private GameObject _weekRow;                 // WeekRow 容器（週子節點）
        private GameObject _dailyRow;                // DailyRow 容器（日子節點）
        private Text       _txtHpLabel;              // 週：HP 標籤
        private Image      _imgHpFill;               // 週：HP 條
        private Text       _txtTrain;                // 週：訓練加成
        private Image      _imgDifficulty;           // 日：難度圖（sprite）
        private Text       _txtDifficulty;           // 日：難度名
        private Text       _txtDailyRunsLabel;       // 日：「挑戰次數」
        private Text       _txtDailyRuns;            // 日：X / Y 次

        // ───── 舊區塊 ─────
        private GameObject _runningPanel;            // RunningPanel 區
        /// <summary>
        /// Its text is set on every ApplyStaticTexts call, while the panel itself is shown only by
        /// ShowRunning.
        /// </summary>
        private Text       _txtRunningHint;
        /// <summary>
        /// Parent of both result sections; the result methods show it and then pick the daily or
        /// week child.
        /// </summary>
        private GameObject _resultPanel;             // 日：ResultDaily 區
        private GameObject _resultDaily;
        private Text       _txtResultRank;
        private Text       _txtResultTitle;
        private Text       _txtResultDetail;
        private GameObject _resultWeek;              // 週：ResultWeek 區
        private Text       _txtWeekTitle;
        private Text       _txtWeekDetail;
        private Text       _txtWeekHint;

        // ───── 選人 Panel ─────
        private GameObject _pickPanel;
        private Text _txtPickHead;                     // 「選擇學員」標題
        private SocietiesSectionHeader _pickHeader;    // 標題用 binder
        // 標題文字右側一條線條（已選學員時縮短右端）
        private RectTransform _pickHeadLine;
        private Text _txtPicked;                       // 「已選擇 學員名」label
        private GameObject _scrollHint;                // ↓ 向下滑動（超過可見人數才顯示）
        private GameObject _btnStart;
        private Text _txtStartLabel;
        private GameObject _startDisabledMask;         // 未選擇學員時顯示
        private SocietiesDispatchCharacterLoopScrollInitialize _pickScroll;

        /// <summary>
        /// 0 means nothing is picked. It is reset on each OpenWith and cleared when this member
        /// becomes the dispatch lock. It is cast to int for the deck and skill lookups.
        /// </summary>
        private long _pickedCharacterID;

        // 派遣鎖定的學員 ID（0 = 無鎖定；已派遣者不可再選）。
        // 開啟時先套快取，派遣資訊回應到來再更新。
        private long _dispatchLockCharacterID;
        // ───── 背景點擊關閉 ─────
        private BackgroundCloseActor _backgroundCloseActor;          // 全螢幕遮罩 + 點空白關閉

        // ───── 狀態 ─────
        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Kept from the previous opening when an OpenChallenge event carries no daily data; the
        /// same holds for _week and _myInfo.
        /// </summary>
        private SocietiesDailyBossInfo _daily;
        private SocietiesWeekBossInfo _week;
        /// <summary>
        /// Picks the week or daily path for the card, the start flow and IsWeek.
        /// </summary>
        private SocietiesBossMode _mode;
        /// <summary>
        /// The diamond cost the player has already accepted. It starts from the open event and is
        /// updated after a confirm dialog, so the same cost is not asked again.
        /// </summary>
        private long _confirmedDiamondCost;
        /// <summary>
        /// Non-null only while RefreshWeekAsync is waiting. The SetWeekInfo and WeekInfoFailed
        /// handlers complete it; week info that arrives with no refresh pending only updates _week.
        /// </summary>
        private UniTaskCompletionSource<SocietiesWeekBossInfo> _weekRefreshTcs;
        /// <summary>
        /// Set to 0 before each refresh and set by WeekInfoFailed. StartWeekAsync uses it to avoid
        /// showing a second tip for an error that SocietiesErrorText already handles.
        /// </summary>
        private int _weekRefreshErrorCode;
        /// <summary>
        /// Stops a second start click from running StartWeekAsync while the first run is still
        /// awaiting.
        /// </summary>
        private bool _isStartingWeek;
        /// <summary>
        /// Difficulty starts at 1. It picks the daily tier, the daily boss ID and the difficulty
        /// icon at index _difficulty - 1.
        /// </summary>
        private int _difficulty;
        /// <summary>
        /// Cleared on every open and filled by SetWeekStart. ShowWeekResult reads its usage fields
        /// and uses 0 when it is null.
        /// </summary>
        private SocietiesWeekBossStartInfo _weekStart;

        /// <summary>
        /// True between ShowCanvas and HideCanvas. Being static, other code can read it, just as
        /// this class reads CanvasSocietiesInfo.IsOpened.
        /// </summary>
        public static bool IsOpened { get; private set; }

        // ───── 訊息 ─────
        private const int MsgPickTitle = 31046;
        /// <summary>
        /// Each Msg* ID is passed to SocietiesBossDefine.Msg together with the Txt* text of the
        /// same meaning.
        /// </summary>
        private const int MsgStart = 31053;
        private const int MsgPickFirst = 31336;
        private const int MsgCostLabel = 31051;
        private const int MsgLevelFormat = 31025;
        private const int MsgRoomFailed = 31111;
        // 戰鬥中提示
        private const int MsgRunningHint = 31112;

        // ───── 文字 ─────
        private const string TxtPickTitle = "選擇出戰學員";
        private const string TxtStart = "出戰";
        private const string TxtPickFirst = "請選擇學員";
        // 週王資訊強制刷新等回應上限（逾時顯示提示，不開戰）
        private const int WeekRefreshTimeoutMs = 3000;
        /// <summary>
        /// Used both for a timeout and for a refresh error that SocietiesErrorText does not handle.
        /// </summary>
        private const int MsgRefreshTimeout = 772;
        private const string TxtRefreshTimeout = "連線逾時，請重試";
        // 已派遣學員提示
        private const string LocKeyCharacterDispatched = "31050";
        // 出戰學員牌組未滿 → 不可開戰
        private const string LocKeyDeckNotFull = "4";
        // 上一個進房請求處理中
        private const string LocKeyProcessing = "771";
        /// <summary>
        /// Shown by ShowRoomFailText only when the error code is 0 and no other branch applies.
        /// </summary>
        private const string TxtRoomFailed = "進入戰鬥失敗，請稍後再試";
        // 週系統名
        private const string TxtWeekSystem = "首領討伐戰";
        /// <summary>
        /// Example: level 5 formats as "Lv5", unless Msg returns a different format.
        /// </summary>
        private const string LevelFormat = "Lv{0}";
        private const string RemainFormat = "剩餘 {0}";
        /// <summary>
        /// Filled with BonusPercentText of the train bonus.
        /// </summary>
        private const string TrainBonusFormat = "訓練加成 +{0}%";
        private const string TxtCostLabel = "本次消耗";
        private const string TxtWeekRunsEmpty = "本週挑戰次數已用完";
        /// <summary>
        /// Joins a label and its value, for example cost label + " " + ticket name.
        /// </summary>
        private const string TxtJoinSpace = " ";
        /// <summary>
        /// Used when the daily tier is missing or its name is empty.
        /// </summary>
        private const string TxtBossFallback = "實驗體代號";
        /// <summary>
        /// Loads the flat boss art by key and calls back when done; the spine below does the same,
        /// and both callbacks run SyncArtVisible.
        /// </summary>
        private readonly SocietiesBossArt _bossArt = new SocietiesBossArt();

        // 王本體 Spine
        private readonly SocietiesBossSpine _bossSpine = new SocietiesBossSpine(1f, false, false);
        /// <summary>
        /// _waveRows and _waveTexts are filled side by side, WaveRowCount entries each. A missing
        /// node is stored as null, which SetActive and SetText ignore.
        /// </summary>
        private readonly List<GameObject> _waveRows = new List<GameObject>();
        private readonly List<Text> _waveTexts = new List<Text>();
        /// <summary>
        /// The list last built by FillCharacters. OnPickCharacter reads it again without
        /// rebuilding.
        /// </summary>
        private List<SocietiesDispatchCharacter> _ownedCharacters = new List<SocietiesDispatchCharacter>();
        // 選人已選標記
        private const int MsgPicked = 31742;
        private const string TxtPicked = "已選擇";

        private const string TxtClubShared = "全社共享";     // 31030
        private const string TxtHpSuffix = " HP";
        /// <summary>
        /// Example: 12000 left of 50000 shows both values through DamageText as "x / y".
        /// </summary>
        private const string HpRatioFormat = "{0} / {1}";
        /// <summary>
        /// Example: 2 free runs left of 3 shows "2 / 3".
        /// </summary>
        private const string RunsRatioFormat = "{0} / {1}";
        private const string TxtRunningHint = "戰鬥進行中…";

        /// <summary>
        /// Every node is looked up by name and may be null; later writes go through SetText and
        /// SetActive, which skip nulls.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _imgBossArt = Select("img_BossArt")?.GetComponent<Image>();
            _bossArt.Bind(_imgBossArt);
            _bossSpine.Bind(
                Select("spine_ChallengeBoss")?.GetComponent<SkeletonGraphic>(),
                Select("rect_ChallengeBossSpine")?.GetComponent<RectTransform>(),
                ceilings: null, floors: null);
            _txtBossName = SelectText("txt_ChallengeBossName");
            // Must run before any ApplyCardMode call, because week mode restores this captured
            // position.
            if (_txtBossName != null) _weekNamePos = _txtBossName.rectTransform.anchoredPosition;
            _txtBossHp = SelectText("txt_ChallengeBossHp");
            _txtFreeRuns = SelectText("txt_ChallengeFreeRuns");

            _imgBossCard = Select("img_ChallengeBossCard")?.GetComponent<Image>();
            _weekRow = Select("WeekRow");
            _dailyRow = Select("DailyRow");

            _txtHpLabel = SelectText("txt_ChallengeHpLabel");
            _imgHpFill = Select("img_ChallengeHpFill")?.GetComponent<Image>();
            _txtTrain = SelectText("txt_ChallengeTrain");
            _imgDifficulty = Select("img_ChallengeDifficulty")?.GetComponent<Image>();
            _txtDifficulty = SelectText("txt_ChallengeDifficulty");
            _txtDailyRunsLabel = SelectText("txt_ChallengeDailyRunsLabel");
            _txtDailyRuns = SelectText("txt_ChallengeDailyRuns");

            _txtPickHead = SelectText("txt_ChallengePickHead");
            // 標題 binder（掛在標題文字節點上）
            _pickHeader = _txtPickHead != null ? _txtPickHead.GetComponent<SocietiesSectionHeader>() : null;
            _pickHeadLine = Select("img_PickHeadLine")?.GetComponent<RectTransform>();
            _txtPicked = SelectText("txt_ChallengePicked");
            _scrollHint = Select("ScrollHint");

            // ───── 舊區塊 ─────
            _runningPanel = Select("RunningPanel");
            _txtRunningHint = SelectText("txt_ChallengeRunningHint");

            // Cleared first so that running initialisation again does not add duplicate rows.
            _waveRows.Clear();
            _waveTexts.Clear();
            for (var a = 0; a < WaveRowCount; a++)
            {
                _waveRows.Add(Select($"img_ChallengeWave_{a}"));
                _waveTexts.Add(SelectText($"txt_ChallengeWave_{a}"));
            }

            _resultPanel = Select("ResultPanel");
            _resultDaily = Select("ResultDaily");
            _txtResultRank = SelectText("txt_ChallengeResultRank");
            _txtResultTitle = SelectText("txt_ChallengeResultTitle");
            _txtResultDetail = SelectText("txt_ChallengeResultDetail");
            _resultWeek = Select("ResultWeek");
            _txtWeekTitle = SelectText("txt_ChallengeWeekTitle");
            _txtWeekDetail = SelectText("txt_ChallengeWeekDetail");
            _txtWeekHint = SelectText("txt_ChallengeWeekHint");

            // ───── 選人 Panel ─────
            _pickPanel = Select("PickPanel");
            _btnStart = Select("btn_ChallengeStart");
            _txtStartLabel = SelectText("txt_ChallengeStart");
            _startDisabledMask = Select("img_RunDisabledMask");
            _pickScroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesDispatchCharacterLoopScrollInitialize>();
            if (_pickScroll != null)
            {
                // The click callback is set before Initialize, so the scroll has it from its first
                // setup.
                _pickScroll.OnClickCharacter = OnPickCharacter;
                _pickScroll.Initialize();
            }

            InitializeBackgroundClose();   // 點空白關閉
        }

        /// <summary>
        /// Both close buttons run HideCanvas; start runs OnClickStart, which checks everything
        /// again.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("btn_ChallengeBack", HideCanvas, SoundType.Cancel);
            BindClick("btn_ChallengeStart", OnClickStart, SoundType.ButtonClick);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesBossChallengeEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<SocietiesBossEvent>(this);
            EventMGR.Subscribe<SocietiesDispatchEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesBossChallengeEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<SocietiesBossEvent>(this);
            EventMGR.UnSubscribe<SocietiesDispatchEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Sets the static labels, then hides the canvas at once; it becomes visible only when an
        /// OpenChallenge event runs OpenWith.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            HideCanvas();   // 開啟由 OpenWith 送事件觸發
        }

        /// <summary>
        /// Besides the base show, this marks the popup open and re-arms the background tap-to-close
        /// mask.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
            if (_backgroundCloseActor != null) _backgroundCloseActor.OpenBackgroundClose();
        }

        /// <summary>
        /// Stops the mask flash before the base hide and clears IsOpened. Start, close buttons,
        /// close events and background taps all end here.
        /// </summary>
        public override void HideCanvas()
        {
            if (_backgroundCloseActor != null) _backgroundCloseActor.StopFlash();
            base.HideCanvas();
            IsOpened = false;
        }

        // ───── 背景點擊關閉 ─────

        private void InitializeBackgroundClose()
        {
            // Without the scaler node there is no background close, and OnBackgroundClose is never
            // registered.
            var scaler = Select("BackgroundCloseFullScreenScaler");
            if (scaler == null) return;
            // GetOrAddComponent reuses an existing actor instead of adding a second one.
            _backgroundCloseActor = scaler.GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnBackgroundClose;
        }

        private void OnBackgroundClose()
        {
            // 戰鬥中（RunningPanel）不可關：重開遮罩
            if (_runningPanel != null && _runningPanel.activeSelf)
            {
                // _backgroundCloseActor cannot be null here, since this callback is only
                // registered on an existing actor.
                _backgroundCloseActor.OpenBackgroundClose();
                return;
            }
            HideCanvas();
        }

        // ───── 事件 ─────

        public void OnEventTrigger(SocietiesBossChallengeEvent events)
        {
            // Types not listed here are ignored.
            switch (events.Type)
            {
                case SocietiesBossChallengeEventType.OpenChallenge:
                    OpenWith(events);
                    break;
                case SocietiesBossChallengeEventType.CloseChallenge:
                    HideCanvas();
                    break;
                case SocietiesBossChallengeEventType.SetDayBossRoom:
                    OnDayBossRoom(events.DayBossRoom);
                    break;
                case SocietiesBossChallengeEventType.SetWeekBossRoom:
                    OnWeekBossRoom(events.WeekBossRoom);
                    break;
                case SocietiesBossChallengeEventType.SetWaves:
                    SetWaves(events.Waves);
                    break;
                case SocietiesBossChallengeEventType.SetWeekStart:
                    SetWeekStart(events.WeekStart);
                    break;
            }
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            // CloseInfo hides the popup. SetMyInfo with null info is ignored, so the last known
            // player info stays in use.
            if (events.Type == SocietiesEventType.CloseInfo)
            {
                HideCanvas();
            }
            else if (events.Type == SocietiesEventType.SetMyInfo && events.MyInfo != null)
            {
                _myInfo = events.MyInfo;
            }
        }

        public void OnEventTrigger(SocietiesBossEvent events)
        {
            switch (events.Type)
            {
                case SocietiesBossEventType.SetWeekInfo:
                    // Null week data is ignored and does not complete a pending refresh, so that
                    // wait can end in a timeout.
                    if (events.Week == null) return;
                    _week = events.Week;
                    // TrySetResult does nothing when no refresh is pending or it has already
                    // completed.
                    _weekRefreshTcs?.TrySetResult(events.Week);
                    if (IsShow && IsWeek) ApplyWeekBossCard();
                    break;
                case SocietiesBossEventType.WeekInfoFailed:
                    _weekRefreshErrorCode = events.ErrorCode;
                    // A null result makes RefreshWeekAsync report Error.
                    _weekRefreshTcs?.TrySetResult(null);
                    break;
            }
        }

        public void OnEventTrigger(SocietiesDispatchEvent events)
        {
            // Only SetDispatchInfo events with a snapshot change the lock.
            if (events.Type != SocietiesDispatchEventType.SetDispatchInfo) return;
            if (events.Snapshot == null) return;
            ApplyDispatchLock(SocietiesDispatchDefine.LockCharacterID(events.Snapshot));
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Any LobbyEvent whose type is the enum's default, zero value closes the popup.
            if (events.Type == default) HideCanvas();
        }

        /// <summary>
        /// Data fields in the event that are null keep their old values. Mode, confirmed cost and
        /// difficulty are always overwritten, and the pick and week start state are reset. The card
        /// and the list are drawn before ShowCanvas.
        /// </summary>
        private void OpenWith(SocietiesBossChallengeEvent events)
        {
            if (events.MyInfo != null) _myInfo = events.MyInfo;
            if (events.Daily != null) _daily = events.Daily;
            if (events.Week != null) _week = events.Week;
            _mode = events.Mode;
            _confirmedDiamondCost = events.ConfirmedDiamondCost;
            _difficulty = events.Difficulty;
            _weekStart = null;
            _pickedCharacterID = 0L;
            // The cached lock is used at once so the list is right on first draw;
            // RequestDispatchLock then asks for fresh data.
            _dispatchLockCharacterID = SocietiesDispatchDefine.LockCharacterID(SocietiesCache.Dispatch);

            ApplyStaticTexts();
            _bossSpine.HideIfReleased();
            ApplyBossCard();
            ShowPick();
            ShowCanvas();
            RequestDispatchLock();   // 回應到來時由 SocietiesDispatchEvent 套用
        }

        // ───── 派遣鎖定 ─────

        /// 挑戰頁開啟時更新一次派遣資訊。
        private void RequestDispatchLock()
        {
            SocietiesRefresh.DispatchInfo("LobbyCache");
        }

        /// 派遣資訊到來時套用鎖定：有變更才重建名單
        private void ApplyDispatchLock(long lockedID)
        {
            // An unchanged lock returns early and skips a list rebuild. Example: the lock goes
            // from 0 to 12 while member 12 is picked, so the pick is cleared and the list is
            // rebuilt if it is visible.
            if (lockedID == _dispatchLockCharacterID) return;
            _dispatchLockCharacterID = lockedID;
            // 已選學員被鎖定時取消選取
            if (lockedID > 0 && _pickedCharacterID == lockedID) _pickedCharacterID = 0;
            // While hidden, only the state changes; the next ShowPick rebuilds the list with the
            // new lock.
            if (!IsShow || _pickPanel == null || !_pickPanel.activeSelf) return;
            FillCharacters();
            RefreshStartButton();
        }

        /// <summary>
        /// Runs in InitializeData and again on each OpenWith, looking up the title, back and scroll
        /// hint nodes every time.
        /// </summary>
        private void ApplyStaticTexts()
        {
            // 主標題
            SetText(SelectText("txt_Title"), SocietiesBossDefine.Msg(MsgPickTitle, TxtPickTitle));
            SetText(_txtRunningHint, SocietiesBossDefine.Msg(MsgRunningHint, TxtRunningHint));
            SetText(SelectText("txt_ChallengeBack"), TxtBack);
            // 選人標題：有 binder 時交給 binder
            if (_pickHeader != null) _pickHeader.SetText(TxtPickHead);
            else SetText(_txtPickHead, TxtPickHead);   // binder 未掛時直接寫文字
            SetText(SelectText("txt_ScrollHint"), TxtScrollHint);
        }

        /// <summary>
        /// Chooses the card by _mode alone; the week card also needs _week to be non-null.
        /// </summary>
        private void ApplyBossCard()
        {
            if (IsWeek)
            {
                ApplyWeekBossCard();
            }
            else
            {
                ApplyDailyBossCard();
            }
        }

        // 切換日 / 週卡片 mode：底圖、BossName 尺寸與位置、子節點顯隱
        private void ApplyCardMode(bool week)
        {
            if (_imgBossCard != null)
            {
                var artFallback = week ? _bossCardWeek : _bossCardDaily;
                // A missing sprite for the mode keeps whatever sprite the card already shows.
                if (artFallback != null) _imgBossCard.sprite = artFallback;
            }

            if (_txtBossName != null)
            {
                _txtBossName.fontSize = week ? WeekNameSize : DailyNameSize;
                _txtBossName.rectTransform.anchoredPosition = week ? _weekNamePos : DailyNamePos;
            }

            SetActive(_weekRow, week);
            SetActive(_dailyRow, !week);
        }

        /// <summary>
        /// Finds the tier for the current difficulty in _daily. When no tier is found, the fallback
        /// name is shown and null keys are passed to the art and spine loaders.
        /// </summary>
        private void ApplyDailyBossCard()
        {
            var tier = SocietiesBossDefine.FindTier(_daily, _difficulty);
            var bossName = tier != null ? tier.Name : string.Empty;
            if (string.IsNullOrEmpty(bossName)) bossName = SocietiesBossDefine.Msg(31011, TxtBossFallback);

            ApplyCardMode(false);
            SetText(_txtBossName, bossName);
            SetText(_txtDifficulty, SocietiesBossDefine.DifficultyName(_difficulty));
            // 難度圖（難度 1 起 → sprite 陣列 index 0 起）
            if (_imgDifficulty != null && _difficultyIcons != null && _difficulty >= 1 && _difficulty <= _difficultyIcons.Length)
            {
                _imgDifficulty.sprite = _difficultyIcons[_difficulty - 1];
            }
            SetText(_txtDailyRunsLabel, TxtRunsLabel);
            // With no daily data the runs text is left empty.
            SetText(_txtDailyRuns, _daily != null ? string.Format(RunsRatioFormat, _daily.FreeRunsLeft, _daily.FreeRunsMax) : string.Empty);

            // 底圖與王本體 spine 載入後同步底圖顯示
            _bossArt.Apply(tier != null ? tier.ArtKey : null, _ => SyncArtVisible());
            // Both loaders call SyncArtVisible when done, so the flat art is hidden whenever the
            // spine ends up showing, whichever load finishes last.
            _bossSpine.Apply(tier?.IdleSpineKey, _ => SyncArtVisible());
        }

        /// 王本體 spine 顯示中就關掉底圖
        private void SyncArtVisible()
        {
            // The flat art shows only when the spine is not showing and a sprite has been loaded.
            if (_imgBossArt != null) _imgBossArt.enabled = !_bossSpine.IsShowing && _imgBossArt.sprite != null;
        }

        /// <summary>
        /// Returns early with no week data and leaves the card as it was. It runs on open and again
        /// on each SetWeekInfo while the popup is visible in week mode.
        /// </summary>
        private void ApplyWeekBossCard()
        {
            if (_week == null) return;

            ApplyCardMode(true);

            var bossName = WeekLevelName(_week.Level);
            SetText(_txtBossName, bossName);

            // 週王 HP 為全社共享
            SetText(_txtHpLabel, SocietiesBossDefine.Msg(31030, TxtClubShared) + TxtHpSuffix);
            var maxHp = _week.HpMax;
            // With HpMax above 0 it shows "current / max"; with HpMax 0 it falls back to the
            // remaining-HP text alone.
            SetText(_txtBossHp, maxHp > 0 ? string.Format(HpRatioFormat, SocietiesBossDefine.DamageText(_week.BossHp), SocietiesBossDefine.DamageText(maxHp)) : RemainText(_week.BossHp));
            if (_imgHpFill != null)
            {
                // HpPercent goes straight into fillAmount, which Unity's Image clamps to the range
                // 0 to 1.
                _imgHpFill.fillAmount = _week.HpPercent;
            }

            // With no player info the train value counts as 0.
            var trainBonusWire = SocietiesBossDefine.TrainBonusWire(_myInfo?.TrainValue ?? 0L);
            SetText(_txtTrain, string.Format(SocietiesBossDefine.Msg(31035, TrainBonusFormat), SocietiesBossDefine.BonusPercentText(trainBonusWire)));

            // 下一場消耗；無可用次數時顯示用完提示
            var nextTicketName = SocietiesBossDefine.NextTicketName(_week.WeekTicket);
            // An empty ticket name means no run is available, so the runs-used-up text replaces
            // the cost line.
            SetText(_txtFreeRuns, string.IsNullOrEmpty(nextTicketName)
                ? SocietiesBossDefine.Msg(31122, TxtWeekRunsEmpty)
                : SocietiesBossDefine.Msg(MsgCostLabel, TxtCostLabel) + TxtJoinSpace + nextTicketName);

            // 週王底圖與 spine
            _bossArt.Apply(SocietiesBossDefine.WeekArtKey(_week), _ => SyncArtVisible());
            _bossSpine.Apply(SocietiesBossDefine.WeekIdleSpineKey(_week), _ => SyncArtVisible());
        }

        /// <summary>
        /// Shows the pick panel, hides the running, result and wave views, then rebuilds the list
        /// and the start state. It runs on open and after a failed room response.
        /// </summary>
        private void ShowPick()
        {
            SetActive(_pickPanel, true);
            SetActive(_runningPanel, false);
            SetActive(_resultPanel, false);
            for (var a = 0; a < _waveRows.Count; a++)
            {
                SetActive(_waveRows[a], false);
            }
            FillCharacters();
            RefreshStartButton();
        }

        /// <summary>
        /// SelectedID is set before the list is handed to the scroll, so the picked row is
        /// highlighted on the first draw.
        /// </summary>
        private void FillCharacters()
        {
            if (_pickScroll == null) return;
            _pickScroll.SelectedID = _pickedCharacterID;
            // The lock ID is passed in so the member list can take the dispatched member into
            // account.
            _ownedCharacters = SocietiesDispatchDefine.BuildOwnedCharacters(DispatchLockCharacterID());
            _pickScroll.SetListBank(_ownedCharacters);
            SetActive(_scrollHint, _ownedCharacters.Count > PickVisibleCount);   // 向下滑動（超過可見人數才顯示）
            // 「已選擇 X」label
            ApplyPickedLabel(_ownedCharacters);
        }

        // 已選學員時顯示「已選擇 學員名」，否則隱藏。
        // 線條右端 = PickedRightInset + 字寬 + PickedLineGap
        private void ApplyPickedLabel(List<SocietiesDispatchCharacter> owned)
        {
            // When the picked ID is 0 or not in the list, Find returns null: the label is hidden
            // and the header line runs full width.
            if (_txtPicked == null) return;
            var picked = owned.Find(c => c.CharacterID == _pickedCharacterID);
            _txtPicked.gameObject.SetActive(picked != null);
            if (picked != null)
            {
                _txtPicked.text = SocietiesBossDefine.Msg(MsgPicked, TxtPicked) + TxtJoinSpace + picked.Name;
            }
            ApplyPickHeadLineRight(picked != null);
        }

        // 「選擇學員」線條右端停在已選文字前；未選時滿版。只調右端 offset。
        private void ApplyPickHeadLineRight(bool hasPicked)
        {
            if (_pickHeadLine == null) return;
            float right = 0f;
            if (hasPicked)
            {
                // The width is capped at the label's own rect width, so a long name cannot push
                // the line past the label box.
                var textWidth = Mathf.Min(_txtPicked.preferredWidth, _txtPicked.rectTransform.rect.width);
                right = -(PickedRightInset + textWidth + PickedLineGap);
            }
            // Only the right offset changes; the y offset is kept.
            _pickHeadLine.offsetMax = new Vector2(right, _pickHeadLine.offsetMax.y);
            if (_pickHeader != null) _pickHeader.Relayout();   // 線條變動後重新排版標題
        }

        /// 鎖定學員 ID（0 = 無）
        private long DispatchLockCharacterID()
        {
            return _dispatchLockCharacterID;
        }

        // ───── 互動 ─────

        // 已派遣學員不可選：顯示已派遣提示
        private void OnPickCharacter(long characterID)
        {
            // IDs of 0 or below are ignored. Picking the locked member shows a tip and leaves the
            // current pick as it is.
            if (characterID <= 0) return;
            var lockID = DispatchLockCharacterID();
            if (lockID > 0 && characterID == lockID)
            {
                ShowTipText(Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(LocKeyCharacterDispatched));
                return;
            }
            _pickedCharacterID = characterID;
            if (_pickScroll != null)
            {
                _pickScroll.SelectedID = characterID;
                // RefreshData redraws the rows so the highlight moves to the new pick.
                _pickScroll.RefreshData();
            }
            ApplyPickedLabel(_ownedCharacters);   // 用上次建立的清單
            RefreshStartButton();
        }

        /// <summary>
        /// The disabled mask tracks whether a member is picked; OnClickStart checks the pick again
        /// anyway.
        /// </summary>
        private void RefreshStartButton()
        {
            SetText(_txtStartLabel, SocietiesBossDefine.Msg(MsgStart, TxtStart));
            // 未選學員時顯示禁用 Mask
            SetActive(_startDisabledMask, _pickedCharacterID <= 0);
        }

        /// <summary>
        /// Checks run in order: a member is picked, the deck is full, no room request is pending.
        /// Only then does it branch to the week or daily start, and each failed check shows its own
        /// tip.
        /// </summary>
        private void OnClickStart()
        {
            if (_pickedCharacterID <= 0)
            {
                ShowTipText(SocietiesBossDefine.Msg(MsgPickFirst, TxtPickFirst));
                return;
            }

            // 出戰學員牌組未滿 → 不可開戰
            if (SocietiesBossDefine.IsUsingDeckNotFull((int)_pickedCharacterID))
            {
                // The member ID is cast to int for the deck check, as it is for the skill list.
                ShowTipText(LocalizationMGR.Inst.GetLocalizedString(LocKeyDeckNotFull));
                return;
            }

            // 上一個進房請求尚未回應 → 處理中提示
            if (SocietiesBossDefine.IsRoomRequestPending())
            {
                ShowTipText(LocalizationMGR.Inst.GetLocalizedString(LocKeyProcessing));
                return;
            }

            if (IsWeek)
            {
                // Forget runs the task without awaiting it; _isStartingWeek stops overlapping
                // runs.
                StartWeekAsync().Forget();
            }
            else
            {
                StartDaily();
            }
        }

        /// <summary>
        /// Gets the boss ID from the daily data and difficulty, keeps it in GameData for the
        /// result, marks a request as pending so a new click shows the processing tip, sends the
        /// request and closes.
        /// </summary>
        private void StartDaily()
        {
            var bossID = SocietiesBossDefine.DayBossIDOf(_daily, _difficulty);
            // 記下日王 ID，戰後結算使用
            GameData.Inst.ClubDayBossID = bossID;
            // 記下本端已送出進房請求
            SocietiesBossDefine.MarkRoomRequest();
            ClientSend.Inst.RoomClubDayBoss(bossID, _pickedCharacterID, SocietiesBossDefine.UsingSkillList((int)_pickedCharacterID), 0L, 0L, 0L);
            // Closes right away; a failed response reopens the popup through
            // RestoreAfterRoomFailed.
            HideCanvas();
        }

        // 日王進房回應：失敗時復原挑戰頁並顯示原因
        private void OnDayBossRoom(SocietiesDayBossRoomInfo info)
        {
            if (info == null) return;
            if (info.IsOk)
            {
                var tier = SocietiesBossDefine.FindTier(_daily, _difficulty);
            }
            else
            {
                // The server error code and string go to the shared recovery path.
                RestoreAfterRoomFailed(info.e, info.ErrString);
            }
        }

        // 開戰前強制刷新一次週王資訊，依最新狀態判斷能否開戰。
        private async UniTaskVoid StartWeekAsync()
        {
            // The finally block clears the guard on every exit, including the early returns and
            // any exception from the awaits.
            if (_isStartingWeek) return;
            _isStartingWeek = true;
            try
            {
            // 強制刷新並等待回應（有上限）
            var refresh = await RefreshWeekAsync();
            if (!IsShow || _week == null) return;   // 等待期間關畫面：不開戰
            // A timeout always shows the tip. An error shows it only when SocietiesErrorText does
            // not already handle that error code.
            if (refresh != WeekRefreshResult.Ok)
            {
                // 已由錯誤處理顯示原因的錯誤不再疊提示；逾時或其他錯誤顯示逾時提示
                if (refresh != WeekRefreshResult.Error
                    || !SocietiesErrorText.IsHandled(_weekRefreshErrorCode))
                {
                    ShowTipText(SocietiesBossDefine.Msg(MsgRefreshTimeout, TxtRefreshTimeout));
                }
                return;
            }
            // 開戰消耗判斷：
            // - 有免費次數 → 直接開戰
            // - 無免費但可用鑽石 → 鑽石消耗與上次確認不同時先確認
            // - 否則提示本週次數已用完
            var ticket = _week.WeekTicket ?? new SocietiesWeekTicket();
            // Example: no free run, diamonds allowed, cost 50 and confirmed cost 0 opens the
            // confirm dialog; accepting stores 50, so the next start at cost 50 skips the dialog.
            if (!ticket.HasFreeTicket)
            {
                if (!ticket.CanUseDiamond)
                {
                    ShowTipText(SocietiesBossDefine.Msg(31122, TxtWeekRunsEmpty));
                    return;
                }
                if (ticket.DiamondCost != _confirmedDiamondCost)
                {
                    // Declining the dialog, or the popup closing while the dialog was open,
                    // cancels the start.
                    if (!await SocietiesBossDefine.ConfirmDiamondRunAsync(ticket.DiamondCost) || !IsShow)
                        return;
                    _confirmedDiamondCost = ticket.DiamondCost;
                }
            }
            StartWeek();
            }
            finally
            {
                _isStartingWeek = false;
            }
        }

        /// <summary>
        /// The three outcomes of RefreshWeekAsync.
        /// </summary>
        private enum WeekRefreshResult
        {
            Ok,
            Error,
            Timeout
        }

        // 週王資訊刷新 + 等回應（有上限）：Ok = 收到資訊；Error = 刷新失敗；Timeout = 上限內無回應。
        private async UniTask<WeekRefreshResult> RefreshWeekAsync()
        {
            // Each call makes its own completion source and stores it where the week info handlers
            // can complete it. The error code is reset before the refresh request is sent.
            var tcs = new UniTaskCompletionSource<SocietiesWeekBossInfo>();
            _weekRefreshTcs = tcs;
            _weekRefreshErrorCode = 0;
            SocietiesRefresh.WeekBossInfo("");
            // Races the response against a real-time delay, which does not slow down with
            // Time.timeScale; completed is true only when the response wins.
            var (completed, info) = await UniTask.WhenAny(
                tcs.Task,
                UniTask.Delay(WeekRefreshTimeoutMs, DelayType.Realtime));
            // The field is cleared only if it still holds this call's source, so a later refresh's
            // source is not dropped.
            if (_weekRefreshTcs == tcs) _weekRefreshTcs = null;
            // Example: no response within 3000 ms gives Timeout, a null info gives Error, anything
            // else gives Ok.
            return !completed ? WeekRefreshResult.Timeout
                : info == null ? WeekRefreshResult.Error
                : WeekRefreshResult.Ok;
        }

        /// <summary>
        /// Stores the week boss ID for the result, or 0 with no week data, marks the request as
        /// pending, sends it with the member's skill list and closes.
        /// </summary>
        private void StartWeek()
        {
            // 記下週王 ID，戰後結算使用
            GameData.Inst.ClubWeekBossID = _week != null ? _week.WeekBossID : 0L;
            SocietiesBossDefine.MarkRoomRequest();
            ClientSend.Inst.RoomClubWeekBoss(_pickedCharacterID, SocietiesBossDefine.UsingSkillList((int)_pickedCharacterID), 0L);
            HideCanvas();
        }

        // 週王進房回應：失敗時復原挑戰頁並顯示原因
        private void OnWeekBossRoom(SocietiesWeekBossRoomInfo info)
        {
            // Null responses are ignored; failures go through the same recovery as daily failures.
            if (info == null) return;
            if (info.IsOk)
            {
                return;   // 成功時不處理
            }
            RestoreAfterRoomFailed(info.e, info.ErrString);
        }

        /// <summary>
        /// While this panel is active, OnBackgroundClose refuses to close the popup.
        /// </summary>
        private void ShowRunning()
        {
            SetActive(_pickPanel, false);
            SetActive(_runningPanel, true);
            SetActive(_resultPanel, false);
            for (var a = 0; a < _waveRows.Count; a++)
            {
                SetActive(_waveRows[a], false);
            }
        }

        // ───── 戰鬥事件繪製 ─────

        // 波次列目前一律隱藏
        private void SetWaves(List<SocietiesBossWave> waves)
        {
            // Skipped while hidden. The wave data is not read; every row is hidden.
            if (!IsShow) return;
            for (var a = 0; a < _waveRows.Count; a++)
            {
                SetActive(_waveRows[a], false);
            }
        }

        // 日王結果頁
        private void ShowDailyResult(int rank, int damageRate, List<SocietiesAwardInfo> awards)
        {
            // Skipped while hidden. It switches to the daily result section and fills rank, title
            // and detail.
            if (!IsShow) return;
            SetActive(_runningPanel, false);
            SetActive(_resultPanel, true);
            SetActive(_resultDaily, true);
            SetActive(_resultWeek, false);
            SetText(_txtResultRank, SocietiesBossDefine.RankName(rank));
            SetText(_txtResultTitle, SocietiesBossBattleDefine.ResultTitle(rank));
            SetText(_txtResultDetail, SocietiesBossBattleDefine.ResultDetail(damageRate, awards));
        }

        // ───── 週王分支（結果頁與日王分離）─────

        // 週王開戰資訊：記下進入當下的等級 / 剩餘 HP / 消耗方式
        private void SetWeekStart(SocietiesWeekBossStartInfo start)
        {
            // The start info is stored even while hidden, so a later week result can use it; the
            // texts change only while visible. Example: level 4 shows "Lv4", then a space, then
            // the remaining-HP text.
            if (start == null) return;
            _weekStart = start;
            if (!IsShow) return;
            SetText(_txtBossHp, string.Format(SocietiesBossDefine.Msg(MsgLevelFormat, LevelFormat), start.EnterLevel) + TxtJoinSpace + RemainText(start.EnterHpLeft));
            SetText(_txtFreeRuns, SocietiesBossBattleDefine.UsedTypeText(start.UsedType, start.UsedDiamond));
        }

        /// <summary>
        /// Skipped while hidden. With no start info it passes usage type 0 and 0 diamonds.
        /// </summary>
        private void ShowWeekResult(int endReason, long rankDamage, long effectDamage, bool killed)
        {
            if (!IsShow) return;
            SetActive(_runningPanel, false);
            SetActive(_resultPanel, true);
            SetActive(_resultDaily, false);
            SetActive(_resultWeek, true);

            SetText(_txtWeekTitle, SocietiesBossBattleDefine.WeekResultTitle(endReason));
            var usedType = _weekStart != null ? _weekStart.UsedType : 0;
            var usedDiamond = _weekStart != null ? _weekStart.UsedDiamond : 0L;
            SetText(_txtWeekDetail, SocietiesBossBattleDefine.WeekResultDetail(rankDamage, usedType, usedDiamond));
            SetText(_txtWeekHint, SocietiesBossBattleDefine.EffectZeroHint(effectDamage, killed));

            // 雙軸徽章整組隱藏
            for (var a = 0; a < DualAxisNodes.Length; a++)
            {
                // Each badge node is looked up by name on every call and hidden.
                SetActive(Select(DualAxisNodes[a]), false);
            }
        }

        // ───── 工具 ─────

        private bool IsWeek => _mode == SocietiesBossMode.Week;

        /// <summary>
        /// All lookups go through Utilities.Select with the cached root and this transform.
        /// </summary>
        private GameObject Select(string node)
        {
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>
        /// A missing node is skipped. An existing click component is reused, so binding again
        /// replaces both the sound and the callback.
        /// </summary>
        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var target = Select(node);
            if (target == null) return;
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Null targets are skipped, so nodes missing from the scene do not throw.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }

        /// <summary>
        /// Every tip in this popup shows as a fading tip event.
        /// </summary>
        private static void ShowTipText(string content)
        {
            TipEvent.Trigger(TipEventType.Fade, content);
        }

        /// <summary>
        /// Example: level 7 gives the week system name, a space, then "Lv7" through the level
        /// format.
        /// </summary>
        private static string WeekLevelName(int level)
        {
            return SocietiesBossDefine.Msg(31013, TxtWeekSystem) + TxtJoinSpace + string.Format(SocietiesBossDefine.Msg(MsgLevelFormat, LevelFormat), level);
        }

        /// <summary>
        /// Formats the HP through DamageText into the remaining-HP format.
        /// </summary>
        private static string RemainText(long hp)
        {
            return string.Format(SocietiesBossDefine.Msg(31029, RemainFormat), SocietiesBossDefine.DamageText(hp));
        }

        /// <summary>
        /// Computed on each access, so the text comes from Msg whenever it is read.
        /// </summary>
        private static string TxtBack => SocietiesBossDefine.Msg(211, "返回");

        private static string TxtRunsLabel => SocietiesBossDefine.Msg(31165, "挑戰次數");

        private static string TxtPickHead => SocietiesBossDefine.Msg(MsgPickTitle, "選擇學員");

        private static string TxtScrollHint => SocietiesBossDefine.Msg(31167, "向下滑動查看更多學員");

        // 進入失敗訊息：
        // 匹配專屬碼 → 匹配錯誤文字；社團錯誤處理可處理 → 交給它；其他非 0 碼 → 匹配錯誤文字；
        // 0 → 通用進入失敗
        private static void ShowRoomFailText(int errorCode, string errString)
        {
            // Checked in order, and the first match wins: a specific match error text, then an
            // error handled by SocietiesErrorText, then any other non-zero code as a match error
            // text, and last, for code 0, the generic failure text.
            if (Utility.MatchErrorText.HasSpecific(errorCode))
            {
                ShowTipText(Utility.MatchErrorText.Get(errorCode));
                return;
            }
            if (SocietiesErrorText.IsHandled(errorCode))
            {
                SocietiesErrorText.ShowIfError(errorCode, errString, true);
                return;
            }
            if (errorCode != 0)
            {
                ShowTipText(Utility.MatchErrorText.Get(errorCode));
                return;
            }
            ShowTipText(SocietiesBossDefine.Msg(MsgRoomFailed, TxtRoomFailed));
        }

        // 進入戰鬥失敗復原：社團資訊頁仍開啟時重開選人頁並重新要求派遣資訊，再顯示失敗訊息
        private void RestoreAfterRoomFailed(int errorCode, string errString)
        {
            // The pick view reopens only if the club info canvas is still open, while the failure
            // message is shown in every case.
            if (CanvasSocietiesInfo.IsOpened)
            {
                ShowCanvas();
                ShowPick();
                RequestDispatchLock();
            }
            ShowRoomFailText(errorCode, errString);
        }
    }
}
