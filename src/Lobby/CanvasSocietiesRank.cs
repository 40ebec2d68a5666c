/*
 * Shows the society ranking panel with three tabs: a club damage ranking, a member damage ranking
 * and a club evaluation ranking. Opening the panel or switching tabs clears the cached data,
 * redraws empty, and asks SocietiesRefresh for the tab's data. The replies come back as events,
 * are stored as snapshots, and are turned into SocietiesRankRow lists. The first three rows go to
 * the podium slots and the rest go to the loop scroll, while the player's own standing gets a
 * separate row. Avatars load asynchronously, so each slot records the ID it is bound to, and a
 * late load that no longer matches is dropped.
 */
using System;
using System.Collections.Generic;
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
    /// Listens for four event types: open and close requests, damage-ranking snapshots, evaluation
    /// snapshots, and the lobby main menu opening, which closes the panel.
    /// </summary>
    public class CanvasSocietiesRank : BaseUIController, IEventListener<SocietiesEvent>, IEventListener<SocietiesWeekBossRankEvent>,
        IEventListener<SocietiesEvaluationRankEvent>, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Each per-tab array has TabCount entries indexed by (int)_tab, so the order of the
        /// entries must follow the tab values 0..2 that InitializeUIClickEvent casts. Message IDs
        /// are paired with the Chinese fallback at the same index.
        /// </summary>
        private static readonly int[] MsgPodiumSubs ={ 31502, 31505, 31508 };
        /// <summary>
        /// Used instead of MsgPodiumSubs when _week is 1. The third entry is the same as in the
        /// current-week array because the evaluation tab has no week switch.
        /// </summary>
        private static readonly int[] MsgPodiumSubsPrev ={ 31539, 31538, 31508 };
        // 0 = 無註記
        private static readonly int[] MsgNotes ={ 31503, 0, 31511 };
        /// <summary>
        /// Score caption per tab, written to the value column header and to every podium label.
        /// </summary>
        private static readonly int[] MsgScoreLabels ={ 31023, 31023, 707 };
        /// <summary>
        /// Fallback strings for MsgScoreLabels, matched by index.
        /// </summary>
        private static readonly string[] ScoreLabels ={ "累積傷害", "累積傷害", "評鑑度" };
        // 8133「社團」, 8168「學員」
        private static readonly int[] MsgColNames ={ 8133, 8168, 8133 };
        /// <summary>
        /// Fallback strings for MsgColNames, matched by index.
        /// </summary>
        private static readonly string[] ColNames ={ "社團", "學員", "社團" };
        /// <summary>
        /// Tab button captions, written once per label by ApplyStaticTexts.
        /// </summary>
        private static readonly int[] MsgTabNames ={ 31520, 31096, 31506 };
        /// <summary>
        /// Fallback strings for MsgTabNames, matched by index.
        /// </summary>
        private static readonly string[] TabNames ={ "討伐排行", "社員排行", "評鑑排行" };
        /// <summary>
        /// Podium subtitle for the current week, chosen in RefreshWeekLook.
        /// </summary>
        private static readonly string[] PodiumSubs ={ "本週累積傷害", "本週累積傷害", "依社團評鑑分數排名" };
        /// <summary>
        /// Podium subtitle for the previous week, chosen in RefreshWeekLook when _week is 1.
        /// </summary>
        private static readonly string[] PodiumSubsPrev ={ "上週累積傷害", "上週累積傷害", "依社團評鑑分數排名" };
        /// <summary>
        /// Rule bodies shown by ShowRules. The middle entry is empty because its MsgNotes entry is
        /// NoMessageID, so it is never shown.
        /// </summary>
        private static readonly string[] Notes ={ "所有傷害都會計入；第 51 名之後獎勵相同", string.Empty, "排行比傷害、評鑑比經營；評鑑獎勵依評級與全服百分位，發給當週有活躍日的社員" };
        /// <summary>
        /// Label colour that RefreshTabLook gives the selected tab.
        /// </summary>
        private static readonly Color TabPickedTxt = new Color32(0x35, 0x35, 0x35, 0xFF);
        /// <summary>
        /// Label colour that RefreshTabLook gives the tabs that are not selected.
        /// </summary>
        private static readonly Color TabIdleTxt = new Color32(0x35, 0x35, 0x35, 0xFF);
        /// <summary>
        /// Tab button sprites assigned in the inspector. If one is null, RefreshTabLook leaves the
        /// button's current sprite in place.
        /// </summary>
        [SerializeField]
        private Sprite _spriteTabPicked;
        [SerializeField]
        private Sprite _spriteTabIdle;
        // 評級 badge
        [SerializeField]
        private Sprite _badgeS;
        /// <summary>
        /// Grade badges chosen by BadgeOf. Any grade other than S, A, B or C, including an empty
        /// one, gets _badgeOther.
        /// </summary>
        [SerializeField]
        private Sprite _badgeA;
        [SerializeField]
        private Sprite _badgeB;
        [SerializeField]
        private Sprite _badgeC;
        [SerializeField]
        private Sprite _badgeOther;
        /// <summary>
        /// The tab and podium lists are parallel: index i in each one refers to the same tab or
        /// slot. They are filled in InitializeUI, and an entry is null when its node is missing.
        /// </summary>
        private readonly List<Image> _tabButtons = new List<Image>();
        private readonly List<Text> _tabLabels = new List<Text>();
        private readonly List<GameObject> _podiumSlots = new List<GameObject>();
        private readonly List<Image> _podiumIcons = new List<Image>();
        private readonly List<Text> _podiumGlyphs = new List<Text>();
        /// <summary>
        /// Each entry wraps the icon and glyph of one podium slot, bound once in InitializeUI.
        /// </summary>
        private readonly List<SocietiesFlagImage> _podiumFlags = new List<SocietiesFlagImage>();
        private readonly List<Text> _podiumNames = new List<Text>();
        private readonly List<Text> _podiumRanks = new List<Text>();
        private readonly List<Text> _podiumValues = new List<Text>();
        private readonly List<Text> _podiumLabels = new List<Text>();
        /// <summary>
        /// Draws the own-row flag or avatar into _imgMineFlag, bound in InitializeUI with no glyph.
        /// </summary>
        private readonly SocietiesFlagImage _mineFlag = new SocietiesFlagImage();
        /// <summary>
        /// 自己那格頭像綁定的玩家 ID。頭像是非同步載入，
        /// 使用者切分頁後前一次的下載回來不可把 sprite 寫到錯的格子上。
        /// 這個 ID 讓回呼知道「我畫的是不是現在那一格」。
        /// </summary>
        private long _mineBoundID = InvalidBoundID;
        private Text _txtRewardLabel;
        private Text _txtPodiumTitle;
        private Text _txtPodiumSub;
        private Text _txtNote;
        private GameObject _objPodiumWeekNote;
        private Text _txtPodiumWeekNote;
        private GameObject _objMyEvaluationRank;
        private Text _txtMyEvaluationRank;
        private Text _txtMineRank;
        private Text _txtMineName;
        private Text _txtMineValue;
        private Image _imgMineFlag;
        private GameObject _objMineFlagFrame;
        private GameObject _objMineDivider;
        private Image _imgRewardIcon;
        private GameObject _objMineLabelRow;
        private Text _txtMineLabel;
        private Text _txtColName;
        private Text _txtColValue;
        /// <summary>
        /// Rect of the rank scroll, resized by ApplyMineRow.
        /// </summary>
        private RectTransform _rankScrollRect;
        /// <summary>
        /// Scroll height read once at init. ApplyMineRow adds MineSectionHeight to it when the own
        /// row is hidden.
        /// </summary>
        private float _rankScrollBaseHeight;
        private GameObject _emptyTip;
        private GameObject _btnReward;
        /// <summary>
        /// Receives every row after the podium through SetListBank.
        /// </summary>
        private SocietiesRankLoopScrollInitialize _rankScroll;
        private GameObject _weekSwitch;
        private GameObject _weekPrevBtn;
        private GameObject _weekNextBtn;
        private Text _txtWeek;
        /// <summary>
        /// Drives the two clickable week texts, current and past. Refresh(true) marks the past week
        /// as selected.
        /// </summary>
        private readonly SocietiesWeekToggle _weekToggle = new SocietiesWeekToggle();
        /// <summary>
        /// Current tab. Its integer value indexes every per-tab array.
        /// </summary>
        private SocietiesRankTab _tab;
        /// <summary>
        /// 0 is the current week and 1 is the previous week. It is also the index into
        /// _weekBossSnapshots.
        /// </summary>
        private int _week;
        private const int TabCount = 3;
        private const int PodiumCount = 3;
        private const int WeekCount = 2;
        /// <summary>
        /// A MsgNotes entry with this value means the tab has no note and no rules entry.
        /// </summary>
        private const int NoMessageID = 0;
        /// <summary>
        /// Footnote shown only on the evaluation tab, which has no week switch.
        /// </summary>
        private const int MsgEvaluationWeekNote = 31513;
        private const string EvaluationWeekNote = "本週評鑑尚未結算，名次以上週為準";
        /// <summary>「本社評鑑 第 {0} 名／{1} 團」，離榜時整行隱藏</summary>
        private const int MsgMyEvaluationRank = 31512;
        /// <summary>
        /// Fallback for MsgMyEvaluationRank. The two placeholders are the own rank and the club
        /// total.
        /// </summary>
        private const string MyEvaluationRankFormat = "本社評鑑 第 {0} 名／{1} 團";
        // 「名次」/「我的社團排名」/「我的排名」
        private const int MsgColRank = 31537;
        /// <summary>
        /// Header text for the rank column.
        /// </summary>
        private const string ColRankText = "名次";
        private const int MsgMineLabel = 31536;
        /// <summary>
        /// Own-row caption on the club tabs.
        /// </summary>
        private const string MineLabelText = "我的社團排名";
        private const int MsgMineLabelMember = 8171;
        /// <summary>
        /// Own-row caption on the member tab.
        /// </summary>
        private const string MineLabelMemberText = "我的排名";

        /// <summary>沒有我的排名列時，排名捲動區要多撐高的量</summary>
        private const float MineSectionHeight = 176f;
        // podium 排名標籤「第 1 名」..
        private const int MsgPodiumRank = 31107;
        /// <summary>
        /// Filled with the slot index plus 1, so slot 0 reads 第 1 名.
        /// </summary>
        private const string PodiumRankFormat = "第 {0} 名";

        /// <summary>
        /// Reward preview button node. It is hidden on the member tab.
        /// </summary>
        private const string NodeRewardButton = "btn_RankReward";
        private const string NodeRewardLabel = "txt_RankReward";
        private const int MsgReward = 31643;
        private const string RewardText = "獎勵預覽";
        private const int MsgCloseHint = 825;
        private const string CloseHintText = "點擊空白處關閉";
        /// <summary>
        /// Close hint node, pushed to and popped from SocietiesCloseHintStack along with showing
        /// and hiding.
        /// </summary>
        private const string NodeCloseHint = "txt_CloseHint";

        /// <summary>
        /// Written into the bound-ID fields before they are rebound, so a pending avatar callback
        /// that captured an earlier ID compares unequal and does not draw.
        /// </summary>
        private const long InvalidBoundID = long.MinValue;

        /// <summary>本週 / 上週顯示的擊倒排行週快照</summary>
        private readonly SocietiesWeekBossRankListInfo[] _weekBossSnapshots = new SocietiesWeekBossRankListInfo[WeekCount];
        /// <summary>評鑑排行最近一次收到的快照</summary>
        private SocietiesEvaluationRankInfo _evaluationSnapshot;
        /// <summary>
        /// Player ID bound to each podium slot. The avatar callback of that slot checks it before
        /// drawing.
        /// </summary>
        private readonly long[] _podiumBoundIDs = new long[PodiumCount];

        /// <summary>
        /// Static flag other code can read. It is true between ShowCanvas and HideCanvas.
        /// </summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// OpenRank resets to the current week and the first tab before showing, so every open
        /// starts from empty data and sends a fresh request.
        /// </summary>
        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenRank:
                    _week = 0;
                    SwitchTab(SocietiesRankTab.WeekBoss);
                    ShowCanvas();
                    break;
                case SocietiesEventType.CloseRank:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Drops the snapshot if the panel is hidden, if it belongs to the other damage tab (a late
        /// reply after a tab switch), or if its week offset is outside 0..1.
        /// </summary>
        public void OnEventTrigger(SocietiesWeekBossRankEvent events)
        {
            if (events.Type != SocietiesWeekBossRankEventType.SetWeekBossRank)
            {
                return;
            }
            if (!IsShow || events.Snapshot == null)
            {
                return;
            }
            if (events.Snapshot.RankType != WeekBossRankType(_tab))
            {
                return;
            }
            var week = events.Snapshot.WeekOffset;
            if ((week < 0) || (week >= WeekCount))
            {
                return;
            }
            // Stored even when it is not the week on screen. SwitchWeek only redraws from this
            // cache and sends no request of its own.
            _weekBossSnapshots[week] = events.Snapshot;
            if (week == _week)
            {
                ApplyRows();
            }
        }

        /// <summary>
        /// Accepted only while the evaluation tab is showing. Each reply replaces the previous
        /// snapshot.
        /// </summary>
        public void OnEventTrigger(SocietiesEvaluationRankEvent events)
        {
            if (!IsShow || (_tab != SocietiesRankTab.Assess) || (events.Snapshot == null))
            {
                return;
            }
            _evaluationSnapshot = events.Snapshot;
            ApplyRows();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.OpenMainMenu)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Static texts are rewritten on every open. Push here is paired with Pop in HideCanvas.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            ApplyStaticTexts();
            IsOpened = true;
            SocietiesCloseHintStack.Push(SelectText(NodeCloseHint));
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(SelectText(NodeCloseHint));
        }

        /// <summary>
        /// Caches every node used later. Missing nodes become null, and SetText and SetActive skip
        /// nulls.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtPodiumTitle = SelectText("txt_PodiumTitle");
            _txtPodiumSub = SelectText("txt_PodiumSub");
            _txtNote = SelectText("txt_Note");
            _objPodiumWeekNote = Select("txt_PodiumWeekNote");
            _txtPodiumWeekNote = _objPodiumWeekNote?.GetComponent<Text>();
            _objMyEvaluationRank = Select("obj_MyEvaluationRank");
            _txtMyEvaluationRank = SelectText("txt_MyEvaluationRank");
            _txtMineRank = SelectText("txt_MineRank");
            _txtMineName = SelectText("txt_MineName");
            _txtMineValue = SelectText("txt_MineValue");
            _imgMineFlag = Select("img_MineFlag")?.GetComponent<Image>();
            _objMineFlagFrame = Select("img_MineFlagFrame");
            _objMineDivider = Select("img_MineDivider");
            _mineFlag.Bind(_imgMineFlag, null);
            _imgRewardIcon = Select("img_RewardIcon")?.GetComponent<Image>();
            _objMineLabelRow = Select("MineLabelRow");
            _txtMineLabel = SelectText("txt_MineLabel");
            _txtColName = SelectText("txt_ColName");
            _txtColValue = SelectText("txt_ColValue");
            _emptyTip = Select("EmptyTip");
            _btnReward = Select(NodeRewardButton);
            _txtRewardLabel = SelectText(NodeRewardLabel);
            _weekSwitch = Select("WeekSwitch");
            _weekPrevBtn = Select("btn_RankWeekPrev");
            _weekNextBtn = Select("btn_RankWeekNext");
            _txtWeek = SelectText("txt_RankWeek");
            _weekToggle.Bind(SelectText("txt_RankWeekCur"), SelectText("txt_RankWeekPast"));
            _rankScroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesRankLoopScrollInitialize>();
            if (_rankScroll != null)
            {
                // The scroll is initialized before its height is read as the base for later
                // resizing.
                _rankScroll.Initialize();
                _rankScrollRect = _rankScroll.transform as RectTransform;
                if (_rankScrollRect != null)
                {
                    _rankScrollBaseHeight = _rankScrollRect.sizeDelta.y;
                }
            }

            _tabButtons.Clear();
            _tabLabels.Clear();
            // Tab nodes are found by name suffix 0..TabCount-1, matching the tab values.
            for (int i = 0; i < TabCount; i++)
            {
                _tabButtons.Add(Select($"btn_RankTab_{i}")?.GetComponent<Image>());
                _tabLabels.Add(SelectText($"txt_RankTab_{i}"));
            }

            _podiumSlots.Clear();
            _podiumIcons.Clear();
            _podiumGlyphs.Clear();
            _podiumNames.Clear();
            _podiumValues.Clear();
            _podiumRanks.Clear();
            _podiumLabels.Clear();
            // Each podium slot i is built from nodes with suffix i. The flag wrapper is bound to
            // that slot's icon and glyph.
            for (int i = 0; i < PodiumCount; i++)
            {
                _podiumSlots.Add(Select($"PodiumSlot_{i}"));
                _podiumRanks.Add(SelectText($"txt_PodiumRank_{i}"));
                _podiumLabels.Add(SelectText($"txt_PodiumLabel_{i}"));
                _podiumIcons.Add(Select($"img_PodiumIcon_{i}")?.GetComponent<Image>());
                _podiumGlyphs.Add(SelectText($"txt_PodiumGlyph_{i}"));
                var flag = new SocietiesFlagImage();
                flag.Bind(_podiumIcons[i], _podiumGlyphs[i]);
                _podiumFlags.Add(flag);
                _podiumNames.Add(SelectText($"txt_PodiumName_{i}"));
                _podiumValues.Add(SelectText($"txt_PodiumValue_{i}"));
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
            for (int i = 0; i < TabCount; i++)
            {
                // Copies the tab into a per-iteration local. A lambda capturing i itself would
                // share one loop variable and see 3 after the loop.
                var tab = (SocietiesRankTab)i;
                BindClick($"btn_RankTab_{i}", () => SwitchTab(tab));
            }
            // Previous goes to week 1 and next goes to week 0. RefreshWeekLook hides both buttons,
            // leaving the two week texts as the visible switch.
            BindClick("btn_RankWeekPrev", () => SwitchWeek(1));
            BindClick("btn_RankWeekNext", () => SwitchWeek(0));
            // 兩段文字本身就是週切換（本週／上週）
            BindClick("txt_RankWeekCur", () => SwitchWeek(0));
            BindClick("txt_RankWeekPast", () => SwitchWeek(1));
            // txt_Note 為規則入口
            BindClick("txt_Note", ShowRules);
            // The reward preview depends on the current tab, as decided in OnClickReward.
            BindClick(NodeRewardButton, OnClickReward);
        }

        /// <summary>
        /// Subscribes to the same four event types that UnregisterEvent removes.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.Subscribe<SocietiesEvaluationRankEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Mirrors RegisterEvent, so no handler runs after teardown.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<SocietiesWeekBossRankEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvaluationRankEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Builds the first tab and then hides. A data reply to the request SwitchTab sends here is
        /// dropped by the IsShow check, and opening requests again.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            SwitchTab(SocietiesRankTab.WeekBoss);
            HideCanvas();
        }

        /// <summary>
        /// Order matters: _tab is set first, because RefreshTabLook, RefreshWeekLook, ApplyRows and
        /// the request below all read it.
        /// </summary>
        private void SwitchTab(SocietiesRankTab tab)
        {
            _tab = tab;
            RefreshTabLook();
            RefreshWeekLook();

            var index = (int)tab;
            // The podium title stays hidden on every tab.
            SetActive(_txtPodiumTitle != null ? _txtPodiumTitle.gameObject : null, false);
            SetText(_txtColName, SocietiesBossDefine.Msg(MsgColNames[index], ColNames[index]));
            var scoreLabel = SocietiesBossDefine.Msg(MsgScoreLabels[index], ScoreLabels[index]);
            SetText(_txtColValue, scoreLabel);
            for (int i = 0; i < _podiumLabels.Count; i++)
            {
                SetText(_podiumLabels[i], scoreLabel);
            }
            // Only tabs with a note message show the rules entry. The member tab hides it.
            var hasNote = MsgNotes[index] != NoMessageID;
            SetActive(_txtNote != null ? _txtNote.gameObject : null, hasNote);
            if (hasNote)
            {
                SetText(_txtNote, RulesEntryText);
            }
            var isAssess = tab == SocietiesRankTab.Assess;
            // The week footnote is shown only on the evaluation tab, the tab without the week
            // switch.
            SetActive(_objPodiumWeekNote, isAssess);
            // 社員排行分頁沒有獎勵預覽
            SetActive(_btnReward, tab != SocietiesRankTab.Personal);
            if (isAssess)
            {
                SetText(_txtPodiumWeekNote, SocietiesBossDefine.Msg(MsgEvaluationWeekNote, EvaluationWeekNote));
            }

            // 切 tab 順手清掉舊資料，舊數字不會在新的 tab 底下閃一下
            Array.Clear(_weekBossSnapshots, 0, _weekBossSnapshots.Length);
            // Together with clearing both week snapshots, this makes ApplyRows below draw an empty
            // state until new data arrives.
            _evaluationSnapshot = null;
            ApplyRows();

            // The two damage tabs have a nonnegative rank type and request a ranking list. The
            // evaluation tab gets NoRankType and requests the evaluation ranking instead.
            var rankType = WeekBossRankType(tab);
            if (rankType >= 0)
            {
                SocietiesRefresh.WeekBossRankList(rankType, 0);
            }
            else if (tab == SocietiesRankTab.Assess)
            {
                SocietiesRefresh.EvaluationRank();
            }
        }

        /// <summary>
        /// Sentinel for tabs without a damage ranking.
        /// </summary>
        private const int NoRankType = -1;

        /// <summary>
        /// The same mapping is used to send the request in SwitchTab and to filter incoming
        /// snapshots in the damage-ranking handler, so a reply for the other damage tab is ignored.
        /// </summary>
        private static int WeekBossRankType(SocietiesRankTab tab)
        {
            switch (tab)
            {
                case SocietiesRankTab.WeekBoss:
                    return 1;
                case SocietiesRankTab.Personal:
                    return 0;
                default:
                    return NoRankType;
            }
        }

        /// <summary>
        /// The club damage tab takes its rules from SocietiesWeekBossRankDefine, the evaluation tab
        /// takes its note, and the member tab returns early because it has no note.
        /// </summary>
        private void ShowRules()
        {
            var index = (int)_tab;
            if (MsgNotes[index] == NoMessageID)
            {
                return;
            }
            var body = (_tab == SocietiesRankTab.WeekBoss) ? SocietiesWeekBossRankDefine.RankRulesText : SocietiesBossDefine.Msg(MsgNotes[index], Notes[index]);
            CanvasSocietiesTip.ShowInfo(RulesTitle, body, true);
        }

        /// <summary>
        /// Title of the rules tip, also embedded in the note's entry text.
        /// </summary>
        private static string RulesTitle => SocietiesBossDefine.Msg(31542, "領獎規則");

        /// <summary>
        /// The note line reads as a link to the rules, for example ⓘ 領獎規則 › with the fallback
        /// title.
        /// </summary>
        private static string RulesEntryText => $"ⓘ {RulesTitle} ›";

        /// <summary>
        /// Clicking the week already shown does nothing. Otherwise only the look and the rows
        /// change, both drawn from the cached snapshots.
        /// </summary>
        private void SwitchWeek(int week)
        {
            if (_week == week)
            {
                return;
            }
            _week = week;
            RefreshWeekLook();
            ApplyRows();
        }

        /// <summary>
        /// The week switch is shown except on the evaluation tab. The old week label and arrow
        /// buttons are always hidden.
        /// </summary>
        private void RefreshWeekLook()
        {
            var passed = _week == 1;
            SetActive(_weekSwitch, _tab != SocietiesRankTab.Assess);
            SetActive(_txtWeek != null ? _txtWeek.gameObject : null, false);
            SetActive(_weekPrevBtn, false);
            SetActive(_weekNextBtn, false);
            _weekToggle.Refresh(passed);
            var index = (int)_tab;
            SetText(_txtPodiumSub, passed
                ? SocietiesBossDefine.Msg(MsgPodiumSubsPrev[index], PodiumSubsPrev[index])
                : SocietiesBossDefine.Msg(MsgPodiumSubs[index], PodiumSubs[index]));
        }

        /// <summary>
        /// Visits every tab button and styles only the one whose index equals _tab as selected.
        /// </summary>
        private void RefreshTabLook()
        {
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                var picked = i == (int)_tab;
                if (_tabButtons[i] != null)
                {
                    var sprite = picked ? _spriteTabPicked : _spriteTabIdle;
                    if (sprite != null)
                    {
                        _tabButtons[i].sprite = sprite;
                    }
                }
                if ((i < _tabLabels.Count) && (_tabLabels[i] != null))
                {
                    _tabLabels[i].color = picked ? TabPickedTxt : TabIdleTxt;
                }
            }
        }

        /// <summary>
        /// A missing snapshot passes rank 0 (and total 0) to the preview builders. The member tab
        /// returns early, since its button is hidden.
        /// </summary>
        private void OnClickReward()
        {
            SocietiesRewardPreviewData data;
            switch (_tab)
            {
                case SocietiesRankTab.WeekBoss:
                    data = SocietiesRewardPreviewDefine.BuildRank(_weekBossSnapshots[_week]?.MyRank ?? 0, _week == 1);
                    break;
                case SocietiesRankTab.Assess:
                    data = SocietiesRewardPreviewDefine.BuildEvaluation(MyEvaluationGrade(), _evaluationSnapshot?.MyRank ?? 0, _evaluationSnapshot?.ClubTotal ?? 0);
                    break;
                default:
                    return;
            }
            CanvasSocietiesRewardPreview.Open(data);
        }

        /// <summary>從評鑑榜列挑本社那筆的 Grade</summary>
        private string MyEvaluationGrade()
        {
            // Linear scan for the own club's ID. Returns empty when there is no snapshot or the
            // club is not listed.
            var list = _evaluationSnapshot?.List;
            if (list == null)
            {
                return string.Empty;
            }
            var selfClubID = MyClubID;
            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i] != null) && (list[i].ClubID == selfClubID))
                {
                    return list[i].Grade;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The evaluation tab reads the evaluation snapshot. Both damage tabs read the snapshot of
        /// the selected week.
        /// </summary>
        private List<SocietiesRankRow> BuildRows()
        {
            if (_tab == SocietiesRankTab.Assess)
            {
                return BuildEvaluationRows();
            }
            return BuildWeekBossRows();
        }

        /// <summary>
        /// Rows the factory returns as null are skipped, so the row count can be lower than the
        /// list count.
        /// </summary>
        private List<SocietiesRankRow> BuildEvaluationRows()
        {
            var result = new List<SocietiesRankRow>();
            var list = _evaluationSnapshot?.List;
            if (list == null)
            {
                return result;
            }
            for (int i = 0; i < list.Count; i++)
            {
                var row = SocietiesRankRow.FromEvaluation(list[i], MyClubID);
                if (row != null)
                {
                    result.Add(row);
                }
            }
            return result;
        }

        private List<SocietiesRankRow> BuildWeekBossRows()
        {
            var result = new List<SocietiesRankRow>();
            var list = _weekBossSnapshots[_week]?.List;
            if (list == null)
            {
                return result;
            }
            // The club tab marks rows by the own club ID, and the member tab marks them by the own
            // player ID.
            var club = _tab == SocietiesRankTab.WeekBoss;
            for (int i = 0; i < list.Count; i++)
            {
                var row = club ? SocietiesRankRow.FromWeekBossClub(list[i], MyClubID) : SocietiesRankRow.FromWeekBossMember(list[i], MyPlayerID);
                if (row != null)
                {
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// 0 when the cache or the self info is missing.
        /// </summary>
        private static long MyClubID => Singleton<CacheData>.Inst?.SelfInfo == null ? 0 : Singleton<CacheData>.Inst.SelfInfo.ClubID;

        /// <summary>
        /// 0 when the cache or the self info is missing.
        /// </summary>
        private static long MyPlayerID => Singleton<CacheData>.Inst?.SelfInfo == null ? 0 : Singleton<CacheData>.Inst.SelfInfo.ID;

        /// <summary>
        /// For example, 10 rows give podium slots from rows 0..2 and a list of 7 rows from rows
        /// 3..9. With 2 rows, slot 2 is hidden and the list is empty.
        /// </summary>
        private void ApplyRows()
        {
            var rows = BuildRows();
            ApplyPodium(rows);

            // 前三名在 podium，列表只放第 4 名之後
            var listRows = new List<SocietiesRankRow>();
            for (int i = PodiumCount; i < rows.Count; i++)
            {
                listRows.Add(rows[i]);
            }
            SetActive(_emptyTip, rows.Count == 0);
            // The empty tip text is refreshed here because it depends on the current tab and week.
            SetText(SelectText("txt_EmptyTip"), EmptyTipText());
            ApplyMineRow();
            ApplyRewardIcon();
            _rankScroll?.SetListBank(listRows);
        }

        private void ApplyRewardIcon()
        {
            if (_imgRewardIcon == null)
            {
                return;
            }
            // Prefers the grade from the cached review. Without it, the grade is taken from the
            // own club's entry in the evaluation list.
            var review = SocietiesCache.Review;
            var grade = review?.This != null ? SocietiesReviewDefine.GradeText(review.This) : MyEvaluationGrade();
            var badge = BadgeOf(grade);
            // A null badge sprite keeps the icon's previous sprite.
            if (badge != null)
            {
                _imgRewardIcon.sprite = badge;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the grade string.
        /// </summary>
        private Sprite BadgeOf(string grade)
        {
            switch (grade)
            {
                case "S":
                    return _badgeS;
                case "A":
                    return _badgeA;
                case "B":
                    return _badgeB;
                case "C":
                    return _badgeC;
                default:
                    return _badgeOther;
            }
        }

        // ---------------------------------------------------------- 我的排名列

        private void ApplyMineRow()
        {
            // The evaluation tab shows a single standing line. The damage tabs fill rank, name and
            // value columns.
            var isAssess = _tab == SocietiesRankTab.Assess;
            var standing = isAssess ? MyEvaluationRankText() : string.Empty;
            var rankText = string.Empty;
            var name = string.Empty;
            var value = string.Empty;
            // On the evaluation tab the row shows only when the own club has a rank. On the damage
            // tabs it shows when the selected week has usable data.
            var showMine = isAssess ? !string.IsNullOrEmpty(standing) : TryGetMineWeekBossColumns(out rankText, out name, out value);
            SetActive(_objMyEvaluationRank, showMine);
            SetActive(_objMineLabelRow, showMine);
            if (_rankScrollRect != null)
            {
                var size = _rankScrollRect.sizeDelta;
                // For example, a base height of 500 becomes 676 while the own row is hidden, so
                // the list takes over its space.
                size.y = _rankScrollBaseHeight + (showMine ? 0f : MineSectionHeight);
                _rankScrollRect.sizeDelta = size;
            }
            if (!showMine)
            {
                return;
            }
            SetText(_txtMineLabel, _tab == SocietiesRankTab.Personal ? SocietiesBossDefine.Msg(MsgMineLabelMember, MineLabelMemberText) : SocietiesBossDefine.Msg(MsgMineLabel, MineLabelText));
            // 評鑑分頁只顯示「本社評鑑 第 N 名／M 團」那行，其餘欄位隱藏
            SetActive(_txtMyEvaluationRank != null ? _txtMyEvaluationRank.gameObject : null, isAssess);
            SetActive(_txtMineRank != null ? _txtMineRank.gameObject : null, !isAssess);
            SetActive(_txtMineName != null ? _txtMineName.gameObject : null, !isAssess);
            SetActive(_txtMineValue != null ? _txtMineValue.gameObject : null, !isAssess);
            SetActive(_imgMineFlag != null ? _imgMineFlag.gameObject : null, !isAssess);
            SetActive(_objMineDivider, !isAssess);
            // Invalidated before any rebinding, so an avatar still loading from an earlier draw
            // cannot land in this row.
            _mineBoundID = InvalidBoundID;
            var isPlayer = _tab == SocietiesRankTab.Personal;
            // The avatar frame is used only for the member tab's own row.
            SetActive(_objMineFlagFrame, !isAssess && isPlayer);
            if (isAssess)
            {
                SetText(_txtMyEvaluationRank, standing);
                return;
            }
            SetText(_txtMineRank, rankText);
            // Long names go through LegacyTextSingleLine so they stay on one line.
            LegacyTextSingleLine.Set(_txtMineName, name, 22);
            SetText(_txtMineValue, value);
            ApplyMineIcon(isPlayer);
        }

        /// <summary>
        /// Members get an avatar loaded by icon ID, and the callback checks both the bound ID and
        /// that the member tab is still open. Clubs get the flag for their badge ID, drawn at once.
        /// </summary>
        private void ApplyMineIcon(bool player)
        {
            if (_imgMineFlag == null)
            {
                return;
            }
            if (player)
            {
                var boundID = MyPlayerID;
                _mineBoundID = boundID;
                var icon = Singleton<CacheData>.Inst?.SelfInfo != null ? Singleton<CacheData>.Inst.SelfInfo.Icon : 0;
                SocietiesRankAvatar.Apply(_mineFlag, _imgMineFlag, icon, () => (_mineBoundID == boundID) && (_tab == SocietiesRankTab.Personal));
                return;
            }
            var mine = SocietiesCache.MyInfo;
            _mineFlag.Apply(SocietiesFlagDefine.IndexOf(mine != null ? mine.BadgeID : 0));
        }

        /// <summary>「本社評鑑 第 N 名／M 團」的文字；沒有名次時回空字串</summary>
        private string MyEvaluationRankText()
        {
            var info = _evaluationSnapshot;
            // Missing data or a rank of 0 or below gives an empty string, which ApplyMineRow
            // treats as no row.
            if (info == null || info.MyRank <= 0)
            {
                // 隱藏交給呼叫端
                return string.Empty;
            }
            // For example, MyRank 5 and ClubTotal 120 give 本社評鑑 第 5 名／120 團 with the fallback
            // format.
            return string.Format(SocietiesBossDefine.Msg(MsgMyEvaluationRank, MyEvaluationRankFormat), info.MyRank, info.ClubTotal);
        }

        /// <summary>
        /// 討伐分數兩個分頁共用同一組欄位：社團分頁取本社名稱，個人分頁取自己的 NickName。
        /// 沒名次時顯示 SocietiesWeekBossRankDefine 的未上榜文字
        /// </summary>
        private bool TryGetMineWeekBossColumns(out string rank, out string name, out string value)
        {
            // Every out value is empty when the method returns false.
            rank = name = value = string.Empty;
            var snap = _weekBossSnapshots[_week];
            var passedWeek = _week == 1;
            // A previous-week snapshot whose WeekID is 0 or below counts as having no data.
            if (snap == null || (passedWeek && (snap.WeekID <= 0)))
            {
                return false;
            }
            var clubTab = _tab == SocietiesRankTab.WeekBoss;
            name = (clubTab ? SocietiesCache.MyInfo?.Name : Singleton<CacheData>.Inst?.SelfInfo?.NickName) ?? string.Empty;
            // Unranked still returns true, so the row appears with the unranked text and a value
            // built from the tab, the week and the week's end time.
            if (snap.MyRank <= 0)
            {
                rank = SocietiesWeekBossRankDefine.NoRankText;
                value = SocietiesWeekBossRankDefine.MineUnrankedText(clubTab, passedWeek, snap.WeekEndTime);
                return true;
            }
            rank = snap.MyRank.ToString();
            // The damage value is formatted by SocietiesWeekBossRankDefine.
            value = SocietiesWeekBossRankDefine.DamageText(snap.MyDamage);
            return true;
        }

        // ---------------------------------------------------------- 前三名

        private void ApplyPodium(List<SocietiesRankRow> rows)
        {
            // Indexes the podium lists up to PodiumCount, so InitializeUI must have filled them
            // first.
            for (int i = 0; i < PodiumCount; i++)
            {
                var hasRow = i < rows.Count;
                // Reset for every slot, including hidden ones, so no earlier avatar load can draw
                // into a slot that now shows something else.
                _podiumBoundIDs[i] = InvalidBoundID;
                SetActive(_podiumSlots[i], hasRow);
                if (!hasRow)
                {
                    continue;
                }
                var row = rows[i];
                LegacyTextSingleLine.Set(_podiumNames[i], row.Name, 22);
                SetText(_podiumValues[i], row.Value);
                // Player rows load their avatar asynchronously. The callback draws only while the
                // slot still holds this row's ID.
                if (row.IsPlayer)
                {
                    var slot = i;
                    var boundID = row.ID;
                    _podiumBoundIDs[slot] = boundID;
                    SocietiesRankAvatar.Apply(_podiumFlags[slot], _podiumIcons[slot], row.Icon, () => _podiumBoundIDs[slot] == boundID);
                }
                else
                {
                    // Club rows draw the badge flag at once.
                    _podiumFlags[i].Apply(SocietiesFlagDefine.IndexOf(row.BadgeID));
                }
            }
        }

        /// <summary>
        /// Loops run over the cached list counts, so lists that have not been filled yet just leave
        /// those labels unset.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtRanking);
            SetText(SelectText("txt_EmptyTip"), EmptyTipText());
            SetText(SelectText(NodeCloseHint), SocietiesBossDefine.Msg(MsgCloseHint, CloseHintText));
            SetText(_txtRewardLabel, SocietiesBossDefine.Msg(MsgReward, RewardText));
            SetText(SelectText("txt_ColRank"), SocietiesBossDefine.Msg(MsgColRank, ColRankText));
            for (int i = 0; i < _tabLabels.Count; i++)
            {
                SetText(_tabLabels[i], SocietiesBossDefine.Msg(MsgTabNames[i], TabNames[i]));
            }
            var rankFormat = SocietiesBossDefine.Msg(MsgPodiumRank, PodiumRankFormat);
            for (int i = 0; i < _podiumRanks.Count; i++)
            {
                // Slot i shows rank i + 1.
                SetText(_podiumRanks[i], string.Format(rankFormat, i + 1));
            }
        }

        // ---------------------------------------------------------- 工具

        private GameObject Select(string node)
        {
            // Node lookup runs from the root transform cache and this transform.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>
        /// A missing node is skipped. GetOrAddComponent reuses an existing component, so binding
        /// again replaces the callback and the sound.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var target = Select(node);
            if (target == null)
            {
                return;
            }
            var click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Null targets are ignored, so missing nodes do not throw.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// Null targets are ignored, so missing nodes do not throw.
        /// </summary>
        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        /// <summary>
        /// Panel title from the localization manager.
        /// </summary>
        private static string TxtRanking => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("745");

        /// <summary>
        /// Empty-state text used by the evaluation tab.
        /// </summary>
        private static string TxtNoResult => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("641");

        /// <summary>
        /// The evaluation tab uses the generic no-result text. Week 0 and week 1 each get their own
        /// empty-week message.
        /// </summary>
        private string EmptyTipText()
        {
            if (_tab == SocietiesRankTab.Assess)
            {
                return TxtNoResult;
            }
            if (_week != 1)
            {
                return SocietiesBossDefine.Msg(31540, "本週尚無上榜資料");
            }
            return SocietiesBossDefine.Msg(31541, "上週尚無上榜資料");
        }
    }
}
