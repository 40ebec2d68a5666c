/*
 * Shows the weekly boss damage leaderboard with a member tab and a club tab, each for the current
 * or the previous week. Opening through an event resets the view to the current week and the club
 * tab. Each tab or week switch clears the view and asks SocietiesRefresh for a list. The reply
 * comes back later as a SetWeekBossRank event, and SetSnapshot checks it against the current tab
 * and week before filling the podium, scroll list, own row, info row and countdown. _tab, _week
 * and _snapshot are the shared state every refresh reads, and the countdown loop lives on
 * _clockCts, which hiding, destroying or moving to the previous week cancels.
 */
using Public.Tools;
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Singleton;
using Utility.ServiceLocator;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 團討伐 - 週累積傷害排行榜
    /// Tab0=個人累積傷害排行 / Tab1=社團累積傷害排行。
    /// 上週資料未就緒時顯示無上榜資料提示。
    /// </summary>
    public class CanvasSocietiesWeekBossRank : BaseUIController,
        IEventListener<SocietiesWeekBossRankEvent>,
        IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// The same node name is used when pushing and when popping the close-hint stack, so the
        /// same Text instance goes in and comes out.
        /// </summary>
        private const string NodeCloseHint = "txt_CloseHint";
        private const int TabCount = 2;

        /// <summary>
        /// Indexed by tab value: RefreshTabVisual compares each index with _tab, and
        /// ApplyStaticTexts indexes _tabTexts with TypeMember and TypeClub, so both constants must
        /// fall within 0..TabCount-1.
        /// </summary>
        private readonly GameObject[] _tabOn = new GameObject[TabCount];
        private Text[] _tabTexts = new Text[TabCount];
        private readonly List<GameObject> _podiumSlots = new List<GameObject>();
        private readonly List<Image> _podiumIcons = new List<Image>();
        private readonly List<SocietiesFlagImage> _podiumFlags = new List<SocietiesFlagImage>();
        private readonly List<Text> _podiumNames = new List<Text>();
        private readonly List<Text> _podiumValues = new List<Text>();
        /// <summary>
        /// Row ID currently shown on each podium slot. The predicate given to
        /// SocietiesRankAvatar.Apply is true only while the slot still holds that ID, so a late
        /// avatar for a slot that has since been rebound or cleared no longer matches.
        /// </summary>
        private readonly long[] _podiumBoundIDs = new long[PodiumCount];
        private readonly SocietiesWeekToggle _weekToggle = new SocietiesWeekToggle();
        private readonly SocietiesFlagImage _mineFlag = new SocietiesFlagImage();
        private Text _txtUpdate;
        private Text _txtWeekEnd;
        private RectTransform _imgClock;
        /// <summary>
        /// Design-time x of the clock icon, captured once in InitializeUI. FitClockIcon never
        /// places the icon to the right of this value.
        /// </summary>
        private float _imgClockBaseX;
        private Text _txtPercent;
        private Text _txtQualify;
        private Text _txtRewardTitle;
        private GameObject _empty;
        private Text _txtEmpty;
        private GameObject _mineRow;
        private Text _txtMineRank;
        private Text _txtMineName;
        private Text _txtMineSub;
        private Text _txtMineValue;
        private SocietiesWeekBossRankLoopScrollInitialize _scroll;
        private SocietiesRankRewardLoopScrollInitialize _rewardScroll;
        private GameObject _rewardScrollGo;
        private GameObject _weekPrevBtn;
        private GameObject _weekNextBtn;
        private Text _txtWeek;
        private GameObject _prizeGetBtn;
        private Text _txtPrizeGet;
        private Text _txtPodiumTitle;
        private GameObject _weekCurBtn;
        private GameObject _weekPastBtn;
        private Text _txtPodiumSub;
        private Text _txtColName;
        private Text _txtMineLabel;
        private GameObject _rewardPreviewBtn;
        private Image _imgMineMedal;
        private Image _imgMineFlag;
        /// <summary>
        /// Same guard as _podiumBoundIDs, for the own-row avatar. The club tab sets it to
        /// InvalidBoundID, so a member-tab avatar still pending no longer matches.
        /// </summary>
        private long _mineBoundID;
        private const long InvalidBoundID = long.MinValue;

        /// <summary>
        /// Sprite at index i is used for rank i+1. Ranks above the array length fall back to the
        /// rank text.
        /// </summary>
        [SerializeField] private Sprite[] _medals;

        private const int PodiumCount = 3;
        private SocietiesMyInfo _myInfo;
        private SocietiesWeekBossRankListInfo _snapshot;
        private int _tab = SocietiesWeekBossRankDefine.TypeClub;
        private int _week = SocietiesWeekBossRankDefine.WeekCurrent;
        /// <summary>
        /// Non-null only while a countdown loop may be running. StopClock cancels it, disposes it
        /// and sets it back to null.
        /// </summary>
        private CancellationTokenSource _clockCts;

        /// <summary>排行榜畫面是否開啟中。</summary>
        public static bool IsOpened { get; private set; }

        /// <summary>領取按鈕預設不顯示。</summary>
        private const bool PrizeGetVisible = false;
        /// <summary>
        /// Horizontal space kept between the left end of the countdown text and the right edge of
        /// the clock icon.
        /// </summary>
        private const float ClockIconGap = 12f;

        public void OnEventTrigger(SocietiesWeekBossRankEvent events)
        {
            switch (events.Type)
            {
                case SocietiesWeekBossRankEventType.OpenWeekBossRank:
                    OpenWithInfo(events.MyInfo);
                    break;

                case SocietiesWeekBossRankEventType.CloseWeekBossRank:
                    HideCanvas();
                    break;

                case SocietiesWeekBossRankEventType.SetWeekBossRank:
                    // Replies can arrive for a tab or week the user has already left. SetSnapshot
                    // filters them.
                    SetSnapshot(events.Snapshot);
                    break;
            }
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetMyInfo:
                    // A null MyInfo keeps the previously stored info rather than clearing it.
                    if (events.MyInfo != null)
                        _myInfo = events.MyInfo;
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Leaving the scene closes the leaderboard along with its reward preview.
            if (events.Type == LobbyEventType.TransitionScene)
                HideCanvas();
        }


        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // 流程須能在畫面顯示後判斷「排行榜是否已開啟」
            IsOpened = true;
            // 關閉提示文字
            SocietiesCloseHintStack.Push(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// Runs on many paths, including InitializeData and close events while already hidden.
        /// StopClock does nothing when no loop exists, and the IsOpened check limits closing the
        /// reward preview to when this canvas was open.
        /// </summary>
        public override void HideCanvas()
        {
            StopClock();

            // 獎勵預覽在另一 canvas，須一起關閉
            if (IsOpened)
                CanvasSocietiesRewardPreview.CloseIfOpened();

            base.HideCanvas();

            // Cleared after base.HideCanvas, so the reward-preview check above still sees the open
            // state.
            IsOpened = false;
            SocietiesCloseHintStack.Pop(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// Required nodes go through Select, and nodes that may be absent go through
        /// SelectOptional. Every later step checks each field for null before use.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            for (int i = 0; i < TabCount; i++)
            {
                _tabOn[i] = Select(string.Format("img_RankTabOn_{0}", i));
                _tabTexts[i] = SelectText(string.Format("txt_RankTab_{0}", i));
            }
            _txtUpdate = SelectText("txt_RankUpdate");
            _txtWeekEnd = SelectText("txt_RankWeekEnd");
            var clock = Select("img_Clock");
            _imgClock = clock != null ? clock.transform as RectTransform : null;
            if (_imgClock != null)
                _imgClockBaseX = _imgClock.anchoredPosition.x;
            _txtPercent = SelectText("txt_RankPercent");
            _txtQualify = SelectText("txt_RankQualify");
            _txtRewardTitle = SelectText("txt_RankRewardTitle");
            _empty = Select("txt_RankEmpty");
            _txtEmpty = _empty != null ? _empty.GetComponent<Text>() : null;
            _mineRow = Select("MineRow");
            _txtMineRank = SelectText("txt_MineRank");
            _txtMineName = SelectText("txt_MineName");
            _txtMineSub = SelectText("txt_MineSub");
            _txtMineValue = SelectText("txt_MineValue");

            var scrollGo = Select("LoopVerticalScroll");
            _scroll = scrollGo != null ? scrollGo.GetComponent<SocietiesWeekBossRankLoopScrollInitialize>() : null;
            // The scroll is initialized before any SetListBank call from ClearContent or
            // RefreshList.
            if (_scroll != null)
                _scroll.Initialize();

            _rewardScrollGo = Select("LoopVerticalScroll_Reward");
            var rewardScroll = _rewardScrollGo != null
                ? _rewardScrollGo.GetComponent<SocietiesRankRewardLoopScrollInitialize>()
                : null;
            _rewardScroll = rewardScroll;
            if (_rewardScroll != null)
                _rewardScroll.Initialize();

            // 以下為可選節點：週/領取/標題/欄位/我的 label。
            _weekPrevBtn = SelectOptional("btn_RankWeekPrev");
            _weekNextBtn = SelectOptional("btn_RankWeekNext");
            // If the first SelectOptional finds the node, it stores the node in
            // RootTransformCache, so the second call returns it from the cache.
            _txtWeek = SelectOptional("txt_RankWeek") != null ? SelectOptional("txt_RankWeek").GetComponent<Text>() : null;
            _weekCurBtn = SelectOptional("txt_RankWeekCur");
            _weekPastBtn = SelectOptional("txt_RankWeekPast");
            // The toggle holds the "this week" and "last week" labels. RefreshWeekVisual later
            // calls Refresh with IsPreviousWeek.
            _weekToggle.Bind(
                _weekCurBtn != null ? _weekCurBtn.GetComponent<Text>() : null,
                _weekPastBtn != null ? _weekPastBtn.GetComponent<Text>() : null);
            _prizeGetBtn = SelectOptional("btn_RankPrizeGet");
            _txtPrizeGet = SelectOptional("txt_RankPrizeGet") != null ? SelectOptional("txt_RankPrizeGet").GetComponent<Text>() : null;
            _txtPodiumTitle = SelectOptional("txt_PodiumTitle") != null ? SelectOptional("txt_PodiumTitle").GetComponent<Text>() : null;
            _txtPodiumSub = SelectOptional("txt_PodiumSub") != null ? SelectOptional("txt_PodiumSub").GetComponent<Text>() : null;
            _txtColName = SelectOptional("txt_ColName") != null ? SelectOptional("txt_ColName").GetComponent<Text>() : null;
            _txtMineLabel = SelectOptional("txt_MineLabel") != null ? SelectOptional("txt_MineLabel").GetComponent<Text>() : null;
            _rewardPreviewBtn = SelectOptional("btn_RankRewardPreview");
            var mineMedal = SelectOptional("img_MineMedal");
            _imgMineMedal = mineMedal != null ? mineMedal.GetComponent<Image>() : null;
            _imgMineFlag = SelectOptional("img_MineFlag") != null ? SelectOptional("img_MineFlag").GetComponent<Image>() : null;
            // The own-row image serves as the club flag on the club tab and as the player avatar
            // on the member tab.
            _mineFlag.Bind(_imgMineFlag,
                SelectOptional("txt_MineFlag") != null ? SelectOptional("txt_MineFlag").GetComponent<Text>() : null);

            // Cleared first so a repeated InitializeUI does not append a second set. Index i in
            // every podium list refers to the same slot.
            _podiumSlots.Clear();
            _podiumIcons.Clear();
            _podiumFlags.Clear();
            _podiumNames.Clear();
            _podiumValues.Clear();
            for (int i = 0; i < PodiumCount; i++)
            {
                _podiumSlots.Add(SelectOptional(string.Format("PodiumSlot_{0}", i)));
                Image icon = SelectOptional(string.Format("img_PodiumIcon_{0}", i)) != null ? SelectOptional(string.Format("img_PodiumIcon_{0}", i)).GetComponent<Image>() : null;
                _podiumIcons.Add(icon);
                // Each slot gets its own SocietiesFlagImage bound to the slot's icon, and
                // ApplyPodium reuses that same icon for player avatars.
                var flag = new SocietiesFlagImage();
                flag.Bind(icon, SelectOptional(string.Format("txt_PodiumGlyph_{0}", i)) != null ? SelectOptional(string.Format("txt_PodiumGlyph_{0}", i)).GetComponent<Text>() : null);
                _podiumFlags.Add(flag);
                _podiumNames.Add(SelectOptional(string.Format("txt_PodiumName_{0}", i)) != null ? SelectOptional(string.Format("txt_PodiumName_{0}", i)).GetComponent<Text>() : null);
                _podiumValues.Add(SelectOptional(string.Format("txt_PodiumValue_{0}", i)) != null ? SelectOptional(string.Format("txt_PodiumValue_{0}", i)).GetComponent<Text>() : null);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            // SwitchTab does not skip the active tab, so tapping it again sends a fresh request.
            // SwitchWeek, by contrast, ignores the week already shown.
            BindClick("btn_RankTab_0", () => SwitchTab(SocietiesWeekBossRankDefine.TypeMember));
            BindClick("btn_RankTab_1", () => SwitchTab(SocietiesWeekBossRankDefine.TypeClub));
            BindOptional(_weekPrevBtn, () => SwitchWeek(SocietiesWeekBossRankDefine.WeekPrevious));
            // Only two weeks exist, so "next" means the current week.
            BindOptional(_weekNextBtn, () => SwitchWeek(SocietiesWeekBossRankDefine.WeekCurrent));
            BindOptional(_weekCurBtn, () => SwitchWeek(SocietiesWeekBossRankDefine.WeekCurrent));
            BindOptional(_weekPastBtn, () => SwitchWeek(SocietiesWeekBossRankDefine.WeekPrevious));
            // 點擊門檻說明列 → 規則說明；僅社團 tab 有效。
            BindOptional(_txtQualify != null ? _txtQualify.gameObject : null, ShowQualifyRules);
            BindOptional(_prizeGetBtn, OnClickPrizeGet);
            BindOptional(_rewardPreviewBtn, OpenRewardPreview);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            // The canvas starts hidden and opens only through the OpenWeekBossRank event.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            // Cancelled here as well as through the destroy token linked in StartClock.
            StopClock();
            base.OnDestroy();
        }

        /// <summary>
        /// Static texts and ShowCanvas run before the request so that SetSnapshot's IsShow check
        /// passes when the reply arrives. The week is reset before SwitchTab, so every open
        /// requests the club tab for the current week.
        /// </summary>
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            if (info != null)
                _myInfo = info;
            ApplyStaticTexts();
            ShowCanvas();
            _week = SocietiesWeekBossRankDefine.WeekCurrent;
            SwitchTab(SocietiesWeekBossRankDefine.TypeClub);
        }

        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtTitle);
            SetText(_tabTexts[SocietiesWeekBossRankDefine.TypeMember], TxtTabMember);
            SetText(_tabTexts[SocietiesWeekBossRankDefine.TypeClub], TxtTabClub);
            SetText(_txtRewardTitle, TxtRewardTitle);
            SetText(SelectText(NodeCloseHint), TxtCloseHint);
        }

        private void SwitchTab(int tab)
        {
            _tab = tab;
            // Changing the tab keeps the selected week.
            RequestCurrent();
        }

        private void SwitchWeek(int week)
        {
            // A repeat click on the week already shown sends no request and keeps the current
            // content.
            if (_week == week)
                return;
            _week = week;
            RequestCurrent();
        }

        /// <summary>
        /// Drops _snapshot first, so the reward preview and the prize button see no data from the
        /// previous tab or week. It then resets the visuals and sends the request. ApplyTabLayout
        /// shows the qualify row on the club tab, and ClearContent then empties its text until the
        /// reply comes back through SetSnapshot.
        /// </summary>
        private void RequestCurrent()
        {
            _snapshot = null;
            RefreshTabVisual();
            RefreshWeekVisual();
            ApplyTabLayout();
            ClearContent();
            SocietiesRefresh.WeekBossRankList(_tab, _week);
        }

        private void RefreshTabVisual()
        {
            // Exactly one highlight is on when _tab is 0 or 1.
            for (int i = 0; i < TabCount; i++)
                SetActive(_tabOn[i], i == _tab);
        }

        private void RefreshWeekVisual()
        {
            // 上/下週按鈕與週次文字不使用，改由本週/上週切換
            SetActive(_weekPrevBtn, false);
            SetActive(_weekNextBtn, false);
            SetActive(_txtWeek != null ? _txtWeek.gameObject : null, false);
            _weekToggle.Refresh(IsPreviousWeek);
            ApplyWeekEndVisible();
        }

        /// <summary>「本週結算」倒數列僅本週顯示；切上週時清空並隱藏（含 StopClock 停本地倒數）。</summary>
        private void ApplyWeekEndVisible()
        {
            bool visible = !IsPreviousWeek;
            if (!visible)
            {
                StopClock();
                SetText(_txtWeekEnd, string.Empty);
            }
            SetActive(_txtWeekEnd != null ? _txtWeekEnd.gameObject : null, visible);
            SetActive(_imgClock != null ? _imgClock.gameObject : null, visible);
        }

        /// <summary>
        /// The podium subtitle follows both tab and week. For example, member tab plus previous
        /// week gives TxtPodiumSubMemberPrev. The column and podium labels are looked up by name on
        /// each call, and after the first hit those lookups are served from the cache.
        /// </summary>
        private void ApplyTabLayout()
        {
            bool isClub = IsClubTab;
            SetActive(_txtPodiumTitle != null ? _txtPodiumTitle.gameObject : null, false);      // 站台標題列隱藏
            SetText(_txtPodiumSub, isClub ? (IsPreviousWeek ? TxtPodiumSubClubPrev : TxtPodiumSubClub) :
                (IsPreviousWeek ? TxtPodiumSubMemberPrev : TxtPodiumSubMember));
            ApplyQualifyRow(isClub);       // 規則列：僅社團 tab 顯示
            SetText(_txtColName, isClub ? TxtColClub : TxtColMember);
            SetText(_txtMineLabel, isClub ? TxtMineLabelClub : TxtMineLabelMember);
            // 獎勵預覽：僅社團 tab 顯示
            SetActive(_rewardPreviewBtn, isClub);
            SetText(SelectOptional("txt_ColRank") != null ? SelectOptional("txt_ColRank").GetComponent<Text>() : null, TxtColRank);
            SetText(SelectOptional("txt_ColValue") != null ? SelectOptional("txt_ColValue").GetComponent<Text>() : null, TxtDamageLabel);
            SetText(SelectOptional("txt_RankRewardPreview") != null ? SelectOptional("txt_RankRewardPreview").GetComponent<Text>() : null, TxtRewardPreview);
            for (int i = 0; i < PodiumCount; i++)
                SetText(SelectOptional(string.Format("txt_PodiumLabel_{0}", i)) != null ? SelectOptional(string.Format("txt_PodiumLabel_{0}", i)).GetComponent<Text>() : null, TxtDamageLabel);
        }

        private void ApplyQualifyRow(bool visible)
        {
            SetActive(_txtQualify != null ? _txtQualify.gameObject : null, visible);
        }

        /// <summary>無上榜資料時顯示提示文字。</summary>
        private void SetEmptyVisible(bool visible)
        {
            SetActive(_empty, visible);
            // The text is chosen only when showing, picking the previous-week wording when that
            // week is selected.
            if (visible)
                SetText(_txtEmpty, IsPreviousWeek ? TxtRankEmptyPrev : TxtRankEmpty);
        }

        private void OpenRewardPreview()
        {
            // Rank 0 is passed when no snapshot has arrived yet, for example when the user opens
            // the preview right after switching.
            int rank = _snapshot != null ? _snapshot.MyRank : 0;
            CanvasSocietiesRewardPreview.Open(SocietiesRewardPreviewDefine.BuildRank(rank, IsPreviousWeek));
        }

        /// <summary>
        /// Empties both scrolls with fresh lists, hides the podium, own row, empty hint and prize
        /// button, and blanks the percent and qualify texts. The update-time and countdown texts
        /// are left as they are.
        /// </summary>
        private void ClearContent()
        {
            if (_scroll != null)
                _scroll.SetListBank(new List<SocietiesRankRow>());
            if (_rewardScroll != null)
                _rewardScroll.SetListBank(new List<SocietiesRankRewardRow>());
            SetActive(_empty, false);
            SetActive(_mineRow, false);
            SetActive(_prizeGetBtn, false);
            for (int i = 0; i < _podiumSlots.Count; i++)
                SetActive(_podiumSlots[i], false);
            SetText(_txtPercent, string.Empty);
            SetText(_txtQualify, string.Empty);
        }

        /// <summary>
        /// Accepts a reply only if it matches the selected tab, and then only if its week offset
        /// agrees with the selected week. For example, a member-tab reply arriving while the club
        /// tab is selected is dropped.
        /// </summary>
        private void SetSnapshot(SocietiesWeekBossRankListInfo snapshot)
        {
            if (snapshot == null)
                return;
            if (snapshot.RankType != _tab)
                return;
            // 週次旗標須與分頁一致（避免舊資料覆蓋）
            if (IsPreviousWeek && snapshot.WeekOffset != SocietiesWeekBossRankDefine.WeekPrevious)
            {
                // On the previous week, a reply for another week shows the not-ready state, but
                // only while visible.
                if (IsShow)
                    ShowPrevWeekNotReady();
                return;
            }

            // On the current week, previous-week data is dropped without any change to the view.
            if (!IsPreviousWeek && snapshot.WeekOffset == SocietiesWeekBossRankDefine.WeekPrevious)
                return;

            // Stored even while hidden, so the reward preview and prize logic can use it, but
            // nothing is drawn until the canvas is shown.
            _snapshot = snapshot;
            if (!IsShow)
                return;

            // A previous-week snapshot with no positive WeekID is treated as not yet settled.
            if (IsPreviousWeek && snapshot.WeekID <= 0L)
            {
                ShowPrevWeekNotReady();
                return;
            }

            // StartClock comes last and itself skips the previous week or a missing end time.
            RefreshList();
            RefreshMineRow();
            RefreshRewardList();
            RefreshInfoRow();
            RefreshPrizeGet();
            StartClock();
        }

        private void RefreshList()
        {
            // A null list is treated as empty. The empty hint is based on the raw count, so rows
            // that convert to null still count as present.
            List<SocietiesWeekBossRankRowInfo> raw = _snapshot != null && _snapshot.List != null ? _snapshot.List : new List<SocietiesWeekBossRankRowInfo>();
            // 空榜時顯示提示文字
            SetEmptyVisible(raw.Count == 0);

            var rows = new List<SocietiesRankRow>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                // The factory is chosen by tab and receives the player's own club or player ID.
                SocietiesRankRow row = IsClubTab
                    ? SocietiesRankRow.FromWeekBossClub(raw[i], MyClubID)
                    : SocietiesRankRow.FromWeekBossMember(raw[i], MyPlayerID);
                if (row != null)
                    rows.Add(row);
            }

            // The podium takes rows 0-2 and the scroll gets the rest. For example, 5 rows puts
            // rows 3 and 4 in the scroll; 2 rows shows slots 0 and 1, hides slot 2, and leaves the
            // scroll empty.
            ApplyPodium(rows);

            var rest = new List<SocietiesRankRow>();
            for (int i = PodiumCount; i < rows.Count; i++)
                rest.Add(rows[i]);
            if (_scroll != null)
                _scroll.SetListBank(rest);
        }

        /// <summary>前三名站台：個人顯示頭像、社團顯示旗幟；其餘交給捲動列表。</summary>
        private void ApplyPodium(List<SocietiesRankRow> rows)
        {
            for (int i = 0; i < _podiumSlots.Count; i++)
            {
                bool has = i < rows.Count;
                _podiumBoundIDs[i] = InvalidBoundID;
                SetActive(_podiumSlots[i], has);
                if (!has)
                    continue;

                SocietiesRankRow row = rows[i];
                // Uses the same 22 as the own-row name.
                LegacyTextSingleLine.Set(_podiumNames[i], row.Name, 22);
                SetText(_podiumValues[i], row.Value);
                if (row.IsPlayer)
                {
                    // Locals are needed because a for loop has a single i that the later callback
                    // would see at its final value.
                    int slot = i;
                    long boundID = row.ID;
                    _podiumBoundIDs[slot] = boundID;
                    SocietiesRankAvatar.Apply(_podiumFlags[slot], _podiumIcons[slot], row.Icon,
                        () => _podiumBoundIDs[slot] == boundID);
                }
                else
                {
                    // Club rows show a flag picked by the club's badge ID.
                    _podiumFlags[i].Apply(SocietiesFlagDefine.IndexOf(row.BadgeID));
                }
            }
        }

        /// <summary>
        /// The row is shown even without a snapshot, in which case its texts keep their previous
        /// contents.
        /// </summary>
        private void RefreshMineRow()
        {
            SetActive(_mineRow, true);
            if (_snapshot == null)
                return;
            // Rank 0 or below means unranked. The subtitle then comes from MineUnrankedText, which
            // depends on tab, week and week end time.
            bool ranked = _snapshot.MyRank > 0;
            SetText(_txtMineRank, SocietiesWeekBossRankDefine.RankText(_snapshot.MyRank));
            LegacyTextSingleLine.Set(_txtMineName, IsClubTab ? MyClubName : MyNickname, 22);
            SetText(_txtMineValue, SocietiesWeekBossRankDefine.DamageText(_snapshot.MyDamage));
            SetText(_txtMineSub, ranked ? TxtMineRanked :
                SocietiesWeekBossRankDefine.MineUnrankedText(IsClubTab, IsPreviousWeek, _snapshot.WeekEndTime));
            int rank = _snapshot.MyRank;
            // For example, rank 2 with three medal sprites shows _medals[1] and hides the rank
            // text. Rank 0, or rank 5 with three sprites, shows the text instead.
            bool usedMedal = _imgMineMedal != null && _medals != null && rank >= 1 && rank <= _medals.Length;
            if (_imgMineMedal != null)
            {
                _imgMineMedal.enabled = usedMedal;
                if (usedMedal)
                    _imgMineMedal.sprite = _medals[rank - 1];
            }
            if (_txtMineRank != null)
                _txtMineRank.enabled = !usedMedal;
            if (IsClubTab)
            {
                // Invalidated so an avatar still loading from the member tab no longer matches its
                // predicate.
                _mineBoundID = InvalidBoundID;
                _mineFlag.Apply(SocietiesFlagDefine.IndexOf(_myInfo != null ? _myInfo.BadgeID : 0L));
            }
            else
            {
                long boundID = MyPlayerID;
                _mineBoundID = boundID;
                SocietiesRankAvatar.Apply(_mineFlag, _imgMineFlag, MyIcon, () => _mineBoundID == boundID);
            }
        }

        /// <summary>
        /// Each reward row receives the player's own rank and percent. A non-empty list implies
        /// _snapshot is non-null, so the loop reads it directly.
        /// </summary>
        private void RefreshRewardList()
        {
            List<SocietiesWeekBossRankRewardInfo> raw = _snapshot != null && _snapshot.RewardList != null ? _snapshot.RewardList : new List<SocietiesWeekBossRankRewardInfo>();
            var rows = new List<SocietiesRankRewardRow>(raw.Count);
            for (int i = 0; i < raw.Count; i++)
            {
                SocietiesRankRewardRow row = SocietiesRankRewardRow.From(raw[i], _snapshot.MyRank, _snapshot.MyPercent);
                if (row != null)
                    rows.Add(row);
            }
            if (_rewardScroll != null)
                _rewardScroll.SetListBank(rows);
            // 獎勵標題與獎勵列表暫不顯示
            SetActive(_txtRewardTitle != null ? _txtRewardTitle.gameObject : null, false);
            SetActive(_rewardScrollGo, false);
        }

        /// <summary>上週尚無結算資料；社團 tab 下方規則列保留規則入口。</summary>
        private void ShowPrevWeekNotReady()
        {
            // The qualify row is shown on both tabs: the club tab gets the rules entry, and the
            // member tab gets the previous-week member text. Clicking it does nothing on the
            // member tab.
            ClearContent();
            SetEmptyVisible(true);
            SetActive(_txtQualify != null ? _txtQualify.gameObject : null, true);
            // The leading U+3000 space of the suffix is trimmed because no text precedes it here.
            SetText(_txtQualify, IsClubTab ? RulesEntrySuffix.TrimStart('\u3000') : SocietiesWeekBossRankDefine.PrevWeekMemberEmptyText);
            SetText(_txtUpdate, string.Empty);
            SetText(_txtWeekEnd, string.Empty);
            StopClock();
        }

        /// <summary>領取按鈕目前一律隱藏。</summary>
        private void RefreshPrizeGet()
        {
            if (_prizeGetBtn == null)
                return;
            SetActive(_prizeGetBtn, false);
        }

        private void OnClickPrizeGet()
        {
            // Requires a snapshot, the club tab and a positive week ID. Otherwise the click does
            // nothing.
            if (_snapshot == null || !IsClubTab)
                return;
            long weekID = ResolvePrizeWeekID();
            if (weekID <= 0L)
                return;
            SocietiesRefresh.WeekBossRankPrizeGet(weekID, string.Empty);
        }

        /// <summary>
        /// 領獎週ID：優先取排行榜快照的週ID，其次取最近結束的領獎紀錄週ID，最後為快取中週討伐的週ID。
        /// </summary>
        private long ResolvePrizeWeekID()
        {
            if (_snapshot != null && _snapshot.WeekID > 0)
                return _snapshot.WeekID;

            SocietiesWeekBossInfo weekBoss = SocietiesCache.WeekBoss;
            List<SocietiesWeekBossPrizePast> records = SocietiesCache.MilestonePrizeRecord?.Records;
            if (records != null)
            {
                SocietiesWeekBossPrizePast pending = null;
                for (int i = 0; i < records.Count; i++)
                {
                    SocietiesWeekBossPrizePast row = records[i];
                    if (row == null || row.WeekID <= 0)
                        continue;
                    // The strict comparison keeps the first record among equal end times. For
                    // example, records with WeekID 5 ending at 100 and WeekID 6 ending at 200
                    // resolve to 6.
                    if (pending == null || row.EndTime > pending.EndTime)
                        pending = row;
                }

                if (pending != null)
                    return pending.WeekID;
            }

            // With no records and no cached boss info the result is 0, which makes OnClickPrizeGet
            // return.
            return weekBoss == null ? 0L : weekBoss.WeekID;
        }

        private void RefreshInfoRow()
        {
            if (_snapshot == null)
                return;
            // The percent line appears only on the club tab with a positive MyPercent, formatted
            // with the percent text and JoinCount.
            if (IsClubTab && _snapshot.MyPercent > 0)
                SetText(_txtPercent, Utility.Localization.LocalizationMGR.FormatNamed(TxtPercent, SocietiesWeekBossRankDefine.PercentText(_snapshot.MyPercent), _snapshot.JoinCount));
            else
                SetText(_txtPercent, string.Empty);
            // The club tab checks in this order: already claimed, then qualified but no longer
            // claimable for a positive week ID, then the plain rules entry with its leading space
            // trimmed.
            if (!IsClubTab)
                ApplyQualifyRow(false);
            else if (_snapshot.MyPrizeGeted)
                SetText(_txtQualify, TxtPrizeGeted + RulesEntrySuffix);
            else if (_snapshot.MyQualified && !_snapshot.MyPrizeCanGet && _snapshot.WeekID > 0)
                SetText(_txtQualify, SocietiesWeekBossRankDefine.PrizeExpiredText + RulesEntrySuffix);
            else
                SetText(_txtQualify, RulesEntrySuffix.TrimStart('\u3000'));
            // The update time is shown as local HH:mm, or "--:--" when missing.
            SetText(_txtUpdate, string.Format(TxtUpdate, FormatClock(_snapshot.UpdateTime)));
        }

        private void StartClock()
        {
            // Stops any running loop first, so at most one countdown updates the text.
            StopClock();
            if (IsPreviousWeek)          // 已結算週不倒數，整列保持隱藏
                return;
            if (_snapshot == null || _snapshot.WeekEndTime <= 0)
                return;
            // Linked to the destroy token, so destroying the object also ends the loop.
            _clockCts = CancellationTokenSource.CreateLinkedTokenSource(SafeGetDestroyToken());
            ClockAsync(_snapshot.WeekEndTime, _clockCts.Token).Forget();
        }

        /// <summary>
        /// Cancel comes before Dispose, and the field is cleared, so a second call returns at once.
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
        /// Each pass computes the remaining time, writes the text and refits the icon. The loop
        /// ends after writing the zero value, or when the delay is cancelled:
        /// SuppressCancellationThrow returns true then, so cancellation exits quietly. The false
        /// argument leaves time scale in effect for the one-second wait.
        /// </summary>
        private async UniTaskVoid ClockAsync(long endTime, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                long remain = RemainMs(endTime);
                SetText(_txtWeekEnd, string.Format(TxtWeekEnd, SocietiesBossDefine.DayClockText(remain)));
                FitClockIcon();
                if (remain <= 0)
                    return;
                if (await UniTask.Delay(TimeSpan.FromSeconds(1.0), false, PlayerLoopTiming.Update, token).SuppressCancellationThrow())
                    return;
            }
        }

        /// <summary>倒數文字變長時將時鐘圖示左移避開文字；否則回到原本的基準位置 x。</summary>
        private void FitClockIcon()
        {
            if (_imgClock == null || _txtWeekEnd == null)
                return;
            float minX = _txtWeekEnd.rectTransform.anchoredPosition.x - _txtWeekEnd.preferredWidth
                - ClockIconGap - _imgClock.sizeDelta.x * 0.5f;
            Vector2 anchored = _imgClock.anchoredPosition;
            anchored.x = Mathf.Min(_imgClockBaseX, minX);
            _imgClock.anchoredPosition = anchored;
        }

        /// <summary>剩餘毫秒；結束時間缺失或已過時回傳 0。</summary>
        private static long RemainMs(long endTime)
        {
            // For example, end 10,000 and now 7,500 gives 2,500, while now 12,000 gives 0. If the
            // server time reads 0, the result equals endTime.
            if (endTime <= 0)
                return 0;
            long remaining = endTime - GetServerNow();
            return remaining < 0 ? 0 : remaining;
        }

        private static long GetServerNow()
        {
            // The ?. and ?? give 0 when GetService yields null.
            return GeneralServiceLocator.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0L;
        }

        private static string FormatClock(long timestampMs)
        {
            // Treats the value as Unix milliseconds and converts it to the device's local time in
            // 24-hour form.
            if (timestampMs <= 0)
                return "--:--";
            DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs);
            time = time.ToLocalTime();
            return time.ToString("HH:mm");
        }

        private bool IsClubTab { get { return _tab == SocietiesWeekBossRankDefine.TypeClub; } }
        private bool IsPreviousWeek { get { return _week == SocietiesWeekBossRankDefine.WeekPrevious; } }

        /// <summary>
        /// Returns 0 until a SocietiesMyInfo has been received.
        /// </summary>
        private long MyClubID { get { return _myInfo != null ? _myInfo.ClubID : 0; } }

        private string MyClubName
        {
            get { return _myInfo != null ? _myInfo.Name : string.Empty; }
        }

        /// <summary>
        /// Player data comes from CacheData, with 0 or an empty name as the fallback when it is not
        /// loaded.
        /// </summary>
        private long MyPlayerID
        {
            get
            {
                CacheData cache = CacheData.Inst;
                return cache != null && cache.SelfInfo != null ? cache.SelfInfo.ID : 0;
            }
        }

        private int MyIcon
        {
            get
            {
                CacheData cache = CacheData.Inst;
                return cache != null && cache.SelfInfo != null ? cache.SelfInfo.Icon : 0;
            }
        }

        private string MyNickname
        {
            get
            {
                CacheData cache = CacheData.Inst;
                return cache != null && cache.SelfInfo != null ? cache.SelfInfo.NickName : string.Empty;
            }
        }

        private GameObject Select(string node)
        {
            // Required lookups go through the shared utility with the root cache and this
            // transform.
            return Utility.Other.Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            GameObject go = Select(node);
            return go != null ? go.GetComponent<Text>() : null;
        }

        /// <summary>可選節點：找不到時回傳 null，呼叫端跳過。</summary>
        private GameObject SelectOptional(string node)
        {
            // Checks the cache first, then scans every child including inactive ones and keeps the
            // first name match. Misses are not cached, so an absent node is searched again on each
            // call.
            if (string.IsNullOrEmpty(node))
                return null;
            if (RootTransformCache.TryGetValue(node, out GameObject cached) && cached != null)
                return cached;
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] == null || transforms[i].name != node)
                    continue;
                RootTransformCache[node] = transforms[i].gameObject;
                return transforms[i].gameObject;
            }
            return null;
        }

        /// <summary>
        /// Assigns OnClickCall, so binding the same object again replaces the earlier handler
        /// rather than adding one.
        /// </summary>
        private static void BindOptional(GameObject target, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            if (target == null)
                return;
            var click = target.GetOrAddComponent<Utility.UI.ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Same as BindOptional but looks the node up by name, and skips it when the node is
        /// absent.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject target = Select(node);
            if (target == null)
                return;
            var click = target.GetOrAddComponent<Utility.UI.ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Null targets are ignored, so callers can pass unbound optional nodes directly.
        /// </summary>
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

        private void ShowQualifyRules()
        {
            // Only the club tab opens the rules.
            if (!IsClubTab || _txtQualify == null)
                return;
            CanvasSocietiesTip.ShowInfo(RulesTitle, SocietiesWeekBossRankDefine.RankRulesText, true);
        }

        /// <summary>
        /// Each text is fetched through SocietiesBossDefine.Msg on every read rather than being
        /// cached, with the literal passed in as the second argument.
        /// </summary>
        private static string TxtTitle { get { return SocietiesBossDefine.Msg(745, "社團排名"); } }
        private static string TxtTabMember { get { return SocietiesBossDefine.Msg(31096, "社員排行"); } }
        private static string TxtTabClub { get { return SocietiesBossDefine.Msg(31520, "討伐排行"); } }
        private static string TxtRewardTitle { get { return SocietiesBossDefine.Msg(31070, "名次獎勵"); } }
        private static string TxtUpdate { get { return SocietiesBossDefine.Msg(31098, "更新於 {0}"); } }
        private static string TxtWeekEnd { get { return SocietiesBossDefine.Msg(31099, "本週結算 {0}"); } }
        private static string TxtPercent { get { return SocietiesBossDefine.Msg(31152, "本社 {0}（{1} 團參與）"); } }
        private static string TxtMineRanked { get { return SocietiesBossDefine.Msg(31102, "我的名次"); } }
        private static string TxtPrizeGeted { get { return SocietiesBossDefine.Msg(31154, "本週名次獎勵已領取"); } }
        private static string RulesTitle { get { return SocietiesBossDefine.Msg(31542, "領獎規則"); } }
        /// <summary>門檻說明後面附的規則入口文字（含前置全形空格）。</summary>
        private static string RulesEntrySuffix { get { return "\u3000ⓘ " + RulesTitle + " ›"; } }
        private static string TxtPodiumSubClub { get { return SocietiesBossDefine.Msg(31502, "本週累積傷害"); } }
        private static string TxtPodiumSubMember { get { return SocietiesBossDefine.Msg(31505, "本週累積傷害"); } }
        private static string TxtPodiumSubMemberPrev { get { return SocietiesBossDefine.Msg(31538, "上週累積傷害"); } }
        private static string TxtPodiumSubClubPrev { get { return SocietiesBossDefine.Msg(31539, "上週累積傷害"); } }
        private static string TxtColClub { get { return SocietiesBossDefine.Msg(8133, "社團"); } }
        private static string TxtColMember { get { return SocietiesBossDefine.Msg(8168, "學員"); } }
        private static string TxtMineLabelMember { get { return SocietiesBossDefine.Msg(8171, "我的排名"); } }
        private static string TxtDamageLabel { get { return SocietiesBossDefine.Msg(31023, "累積傷害"); } }
        private static string TxtRewardPreview { get { return SocietiesBossDefine.Msg(31643, "獎勵預覽"); } }
        private static string TxtMineLabelClub { get { return SocietiesBossDefine.Msg(31536, "我的社團排名"); } }
        private static string TxtColRank { get { return SocietiesBossDefine.Msg(31537, "名次"); } }
        private static string TxtCloseHint { get { return SocietiesBossDefine.Msg(825, "點擊空白處關閉"); } }
        /// <summary>無榜資料時的提示；本週與上週文案分開（31540/31541）。</summary>
        private static string TxtRankEmpty { get { return SocietiesBossDefine.Msg(31540, "本週尚無上榜資料"); } }
        private static string TxtRankEmptyPrev { get { return SocietiesBossDefine.Msg(31541, "上週尚無上榜資料"); } }
    }
}
