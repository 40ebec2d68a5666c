/*
 * Runs the weekly club plan panel, which lets a manager activate one plan per week and raise the
 * plan level. An OpenPlan event shows the canvas and requests the plan list. Each SetPlanList
 * response goes through SetSnapshot, which redraws the fund text, the upgrade section, the active
 * block and the scroll list. Activation runs OnClickActivate, then the activate window or a
 * confirm dialog, then SendBuy. Upgrading runs OnClickUpLv, then the upgrade window, then
 * SendPlanUpLv. Both outcomes come back as events that request the list again. `_snapshot` is
 * shared by all of these, and this code corrects its fund and plan level locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Event;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;
using Utility.Extensions;

namespace Lobby
{
    /// <summary>
    /// Handles three event streams, all routed through the OnEventTrigger overloads. They are
    /// received only between RegisterEvent and UnregisterEvent, which subscribe and unsubscribe the
    /// same three types.
    /// </summary>
    public class CanvasSocietiesPlan
        : BaseUIController,
            IEventListener<SocietiesBuildEvent>,
            IEventListener<SocietiesEvent>,
            IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Static, so other code can check whether the panel is open without holding the instance.
        /// It is set true by ShowCanvas and false by HideCanvas.
        /// </summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// Colour for the normal activated-plan description. ActiveHintColor replaces it whenever
        /// ActiveHintText returns a personal hint.
        /// </summary>
        private static readonly Color ActiveDescColor = new Color32(82, 123, 109, 255);
        private static readonly Color ActiveHintColor = new Color32(177, 91, 74, 255);
        private Text _txtFund;
        private Text _txtUpgrade;
        private Text _txtUpgradeNext;
        private Text _txtQualify;
        private Text _txtUpLvButton;
        private GameObject _objUpLvButton;
        /// <summary>
        /// Serialized sprites for the upgrade window. They are handed to `_upgradeWindow.Bind`
        /// inside InitializeUI, so they must be assigned before that runs.
        /// </summary>
        [SerializeField] private Sprite _spriteUpgradeNormal;
        [SerializeField] private Sprite _spriteUpgradeDisabled;
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _frameAtlas;
        /// <summary>
        /// Used only when it holds exactly four sprites. Any other length, or null, sends null to
        /// both the record window and the activate window.
        /// </summary>
        [SerializeField] private Sprite[] _rarityFrames;
        private GameObject _imgUpLvGrey;
        private GameObject _imgUpLvRedPoint;
        private SocietiesPlanLoopScrollInitialize _scroll;
        private RectTransform _activeBlock;
        private Text _txtActiveTitle;
        private Text _txtActiveDesc;
        private GameObject _sectionHeader;
        private Text _txtUpgradeCost;

        private SocietiesMyInfo _myInfo;
        /// <summary>
        /// Last plan list response. It stays null until the first one arrives, and most refresh
        /// paths guard against that. SetMyInfo overwrites its ClubFund, and SetSnapshot and
        /// SendPlanUpLv may raise its PlanLevel, so it can differ from what the server sent.
        /// </summary>
        private SocietiesPlanListInfo _snapshot;
        /// <summary>
        /// The helper windows are created with the canvas and bound once in InitializeUI.
        /// HideCanvas closes all three, and Back closes them one at a time.
        /// </summary>
        private readonly SocietiesUpgradeWindow _upgradeWindow = new SocietiesUpgradeWindow();
        private readonly SocietiesPlanActivateWindow _activateWindow = new SocietiesPlanActivateWindow();
        private readonly SocietiesPlanUpgradeLayout _upgradeLayout = new SocietiesPlanUpgradeLayout();
        private readonly SocietiesPlanRecordWindow _recordWindow = new SocietiesPlanRecordWindow();
        /// <summary>
        /// Plan level of the last buy request sent, used to name the plan in the success toast. A
        /// value of 0 means no level is known. OnPlanBuyDone clears it.
        /// </summary>
        private long _pendingBuyLevel;
        /// <summary>
        /// Realtime of the last buy request. float.MinValue makes IsBuyInFlight false because the
        /// elapsed time becomes enormous. SetSnapshot resets it to that value on every list
        /// response.
        /// </summary>
        private float _buySentAt = float.MinValue;
        private const float BuyInFlightTimeout = 10f;
        /// <summary>
        /// Level the open upgrade window was built for, captured in ShowUpgradeWindow. SendPlanUpLv
        /// refuses to send when the current next level no longer matches it.
        /// </summary>
        private int _upgradeTargetLevel;
        /// <summary>
        /// The same tap-to-close text node is pushed on show and popped on hide through
        /// SocietiesCloseHintStack, so both calls must look it up by this name.
        /// </summary>
        private const string NodeTapClose = "txt_TapClose";
        private const string LabelLineBreak = "\n";
        private const string LocKeyCancel = "14";  // 表格 "取消" 的 key
        private const string LocKeyConfirm = "71";  // 表格 "確認" 的 key
        private const string NodeUpgradeLabel = "txt_PlanUpgradeLabel"; // 「升級計畫」標籤
        private const string NodeFundLabel = "txt_PlanFundLabel";       // 「社團經費」標籤
        private const string NodeRecordButton = "btn_PlanRecord";          // 紀錄按鈕
        private const string NodeUpLvRedPoint = "img_PlanUpgradeRedPoint"; // 升級按鈕紅點
        private const string NodeRecordButtonText = "txt_PlanRecordBtn";   // 紀錄按鈕上的字
        private const string NodeActiveBlock = "PlanActiveBlock";
        private const string NodeSectionHeader = "PlanSectionHeader";
        private const string NodeUpgradeCost = "txt_PlanUpgradeCost";
        private const string NodeFooterTitle = "txt_PlanFooterTitle";
        private const string NodeFooterClock = "img_PlanFooterClock";
        private const string NodeFootnote = "txt_PlanFootnote";

        /// <summary>
        /// These ID constants are localization keys. The Txt properties at the bottom of the class
        /// pass each one to Localized together with a default text.
        /// </summary>
        private const string IDTitle = "31401";
        private const string IDTapClose = "825";
        private const string IDSectionTitle = "31414"; // 區塊標題
        private const string IDBuyConfirm = "31415";
        private const string IDActivated = "31416";  // 啟用 toast
        private const string IDNextLevel = "31460";        // 下一級解鎖：{0}
        private const string IDPlanLevelFormat = "31407";  // 計畫等級：Lv{0}/{1}
        private const string IDPlanInfo = "31461";         // 計畫說明
        private const string IDFooterGrant = "31462";      // 「週一結算後發放」
        private const string IDPlanMaxed = "31422";        // 已達上限
        private const string IDFundLack = "31424";
        private const string IDPlanLocked = "31425";       // 計畫未解鎖
        private const string IDAlreadySelected = "31426";   // 本週已選過計畫
        private const string IDFootnote = "31427";         // 計畫腳註
        private const string IDNeedClubLevel = "31413";    // 需社團 Lv{0}
        private const string IDActivatedThisWeek = "31435"; // 本週已啟用：{0}
        private const string IDActiveDesc = "31436";       // 區塊說明「{0} 啟用・每位社員可得 {1}」
        private const string IDActiveStatus = "31428";     // 啟用區下方的狀態
        private const string IDEachMemberGet = "31432";    // 每位社員獲得 {0}
        private const string IDNoActiveDay = "31625";      // 本週尚未活躍
        private const string IDJoinedAfterActivate = "31433"; // 啟用時不在社團
        private const string IDRecordButton = "31217";     // 「紀錄」按鈕
        private const string IDUpgradeLabel = "31417";     // 「升級計畫」標籤
        private const string IDFundLabel = "31307";        // 「社團經費」標籤
        private const string IDUpgradeButton = "67";      // 「升級」按鈕

        /// <summary>
        /// Caches text and node references and binds the helper windows. The upgrade window gets a
        /// title provider, and a label provider whose three labels line up with the three values
        /// built in ShowUpgradeWindow. It also gets SendPlanUpLv as its submit action, a plan list
        /// refresh as its timeout action, the sprites and `_upgradeLayout`. The scroll's
        /// OnClickActivate is assigned before Initialize so rows are wired from the start.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtFund = SelectText("txt_PlanFund");
            _txtUpgrade = SelectText("txt_PlanUpgrade");
            _txtUpgradeNext = SelectText("txt_PlanUpgradeNext");
            _txtQualify = SelectText("txt_PlanQualify");
            // FindDescendant is used for nodes that may be inactive or nested deeply. A missing
            // node simply leaves the reference null, and the Set helpers ignore null.
            _txtUpgradeCost = FindDescendant(NodeUpgradeCost)?.GetComponent<Text>();
            _sectionHeader = FindDescendant(NodeSectionHeader);

            // 升級不在詳情框裡做，開一個提示框浮在上面
            _upgradeWindow.Bind(transform,
                () => SocietiesUpgradeDefine.PlanWindowTitle,
                () => new[]
                {
                    SocietiesReviewDefine.Localized("31441", "計畫等級"),
                    SocietiesReviewDefine.Localized(IDFundLabel, "社團經費"),
                    SocietiesReviewDefine.Localized("658", "社團等級"),
                },
                SendPlanUpLv,
                () => SocietiesRefresh.PlanList("SocietiesPlanUpLvTimeout"),
                _spriteUpgradeNormal, _spriteUpgradeDisabled,
                _upgradeLayout);
            _objUpLvButton = FindDescendant("btn_PlanUpgrade");
            _txtUpLvButton = FindDescendant("txt_PlanUpgradeBtn")?.GetComponent<Text>();
            _imgUpLvGrey = FindDescendant("img_PlanUpgradeGrey");
            _imgUpLvRedPoint = FindDescendant(NodeUpLvRedPoint);

            // Validates the rarity frames once, so both windows receive either all four frames or
            // none.
            var frames = _rarityFrames != null && _rarityFrames.Length == 4 ? _rarityFrames : null;
            _recordWindow.Bind(transform, _frameAtlas, frames);
            _activateWindow.Bind(transform, _frameAtlas, frames, ConfirmBuy);

            BindActiveBlock();

            // Without the scroll component there is no plan list, and activation clicks never
            // reach OnClickActivate.
            _scroll = Select("LoopVerticalScroll")?.GetComponent<SocietiesPlanLoopScrollInitialize>();
            if (_scroll != null)
            {
                _scroll.OnClickActivate = OnClickActivate;
                _scroll.Initialize();
            }
        }

        /// <summary>
        /// The close button and the background mask both hide the panel with the cancel sound.
        /// Optional nodes are bound only if found, and they keep whatever sound their
        /// ClickEventWithSound already has, because BindClickIfExists sets only the callback.
        /// </summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            BindClick("btn_CloseView", () => HideCanvas(), SoundType.Cancel);
            BindClick("img_Mask", () => HideCanvas(), SoundType.Cancel);
            BindClickIfExists("btn_PlanUpgrade", OnClickUpLv);
            BindClickIfExists(NodeRecordButton, _recordWindow.Open);
            BindClickIfExists(NodeFootnote, OpenPlanInfo);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<SocietiesBuildEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesBuildEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Static texts are applied once, and then the canvas is hidden so the panel starts closed
        /// until an OpenPlan event arrives.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            HideCanvas();
        }

        /// <summary>
        /// SetPlanList is processed even while hidden, so the snapshot stays current. Buy and
        /// upgrade results each have their own handler. UpLvFailed only tells the upgrade window
        /// that its submit failed, and record data goes straight to the record window.
        /// </summary>
        public void OnEventTrigger(SocietiesBuildEvent events)
        {
            switch (events.Type)
            {
                case SocietiesBuildEventType.OpenPlan:
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesBuildEventType.ClosePlan:
                    HideCanvas();
                    break;
                case SocietiesBuildEventType.BackPlan:
                    Back();
                    break;
                case SocietiesBuildEventType.SetPlanList:
                    SetSnapshot(events.PlanList);
                    break;
                case SocietiesBuildEventType.SetPlanBuy:
                    OnPlanBuyDone(events.PlanBuy);
                    break;
                case SocietiesBuildEventType.SetPlanUpLv:
                    OnPlanUpLvDone(events.PlanUpLv);
                    break;
                case SocietiesBuildEventType.UpLvFailed:
                    _upgradeWindow.OnSubmitFailed();
                    break;
                case SocietiesBuildEventType.SetPlanRecord:
                    _recordWindow.SetData(events.PlanRecord);
                    break;
            }
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                // A null MyInfo keeps the previous `_myInfo`. While the panel is hidden, only that
                // stored copy is updated.
                case SocietiesEventType.SetMyInfo:
                    if (events.MyInfo != null)
                        _myInfo = events.MyInfo;
                    if (!IsShow)
                        break;
                    // 社團計畫快取的經費可能滯後，以回傳情報為準
                    if (_snapshot != null && events.MyInfo != null && _snapshot.ClubFund != events.MyInfo.ClubFund)
                    {
                        // The fund from MyInfo wins over the snapshot's fund. For example, a
                        // snapshot showing 8,000 and a MyInfo reporting 7,500 updates both the
                        // snapshot and the label to 7,500.
                        _snapshot.ClubFund = events.MyInfo.ClubFund;
                        SetText(_txtFund, _snapshot.ClubFund.ToString("N0", CultureInfo.InvariantCulture));
                    }
                    // Plan level only moves upward. With a snapshot at 2 and MyInfo at 3 it
                    // becomes 3, while MyInfo at 1 leaves it at 2.
                    if (_snapshot != null && events.MyInfo != null && events.MyInfo.PlanLevel > _snapshot.PlanLevel)
                        _snapshot.PlanLevel = events.MyInfo.PlanLevel;

                    // Redraws the upgrade section and the scroll rows, then updates the upgrade
                    // window in place if it is open.
                    RefreshRedPoints();
                    RefreshUpgradeWindow();
                    break;
                case SocietiesEventType.CloseInfo:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Starting a local game closes the panel and all of its child windows.
            if (events.Type == LobbyEventType.StartLocal)
                HideCanvas();
        }

        /// <summary>
        /// Each ShowCanvas pushes the tap-close text and each HideCanvas pops it, so the two must
        /// stay paired.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
            SocietiesCloseHintStack.Push(FindDescendant(NodeTapClose)?.GetComponent<Text>());
        }

        /// <summary>
        /// Child windows are closed before the base hide, so none stays visible after the canvas
        /// disappears.
        /// </summary>
        public override void HideCanvas()
        {
            _upgradeWindow.Close();
            _recordWindow.Close();
            _activateWindow.Close();
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(FindDescendant(NodeTapClose)?.GetComponent<Text>());
        }

        /// <summary>
        /// Closes exactly one layer per call, checking activate, then record, then upgrade. Only
        /// when none of them is open does it hide the whole panel.
        /// </summary>
        private void Back()
        {
            if (_activateWindow.IsOpen)
            {
                _activateWindow.Close();
                return;
            }
            if (_recordWindow.IsOpen)
            {
                _recordWindow.Close();
                return;
            }
            if (_upgradeWindow.IsOpen)
            {
                _upgradeWindow.Close();
                return;
            }

            HideCanvas();
        }

        /// <summary>
        /// The canvas is shown before data is requested because SetSnapshot redraws only while
        /// IsShow is true. The response fills in the view when it arrives. A null info keeps the
        /// previous `_myInfo`.
        /// </summary>
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            // 先開畫面再請求資料
            if (info != null)
                _myInfo = info;

            ApplyStaticTexts();
            ShowCanvas();
            SocietiesRefresh.PlanList();
        }

        /// <summary>
        /// The footer shows the grant title and hides the clock. The footnote line is built as "ⓘ
        /// title ›", and InitializeUIClickEvent binds that same node to OpenPlanInfo.
        /// </summary>
        private void ApplyFooter()
        {
            SetActive(FindDescendant(NodeFooterTitle), true);
            SetActive(FindDescendant(NodeFooterClock), false);
            SetText(FindDescendant(NodeFooterTitle)?.GetComponent<Text>(), TxtFooterGrant);
            SetText(SelectText(NodeFootnote), "ⓘ " + TxtPlanInfoTitle + " ›");
        }

        private void OpenPlanInfo()
        {
            CanvasSocietiesTip.ShowInfo(TxtPlanInfoTitle, TxtFootnote, true);
        }

        /// <summary>
        /// Runs at initialization and again on every open, so labels pick up the current
        /// localization each time. The fund sub-label is always hidden.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), TxtTitle);
            SetText(SelectText("txt_PlanSectionTitle"), TxtSectionTitle);
            ApplyFooter();
            SetText(SelectText(NodeUpgradeLabel), TxtUpgradeLabel);
            SetText(SelectText(NodeFundLabel), TxtFundLabel);
            SetText(FindDescendant(NodeRecordButtonText)?.GetComponent<Text>(), TxtRecordButton);
            SetActive(FindDescendant("txt_PlanFundSub"), false);

            // The section tab prefers a SocietiesSectionHeader component and falls back to a plain
            // Text on the same node.
            var header = FindDescendant("txt_PlanSectionTab");
            var sectionHeader = header != null ? header.GetComponent<SocietiesSectionHeader>() : null;
            if (sectionHeader != null)
                sectionHeader.SetText(TxtSectionTab);
            else
                SetText(header?.GetComponent<Text>(), TxtSectionTab);
            SetText(FindDescendant(NodeTapClose)?.GetComponent<Text>(), TxtTapClose);
            SetText(FindDescendant("txt_UpgradeTapClose")?.GetComponent<Text>(), TxtTapClose);
        }

        private void SetSnapshot(SocietiesPlanListInfo snapshot)
        {
            // A null response is ignored, so the previous snapshot stays in use.
            if (snapshot == null)
                return;

            _snapshot = snapshot;
            // 回應可能是舊資料，不把既有進度往回拉
            var cachedLevel = SocietiesCache.MyInfo?.PlanLevel ?? 0;
            // Guards against a lagging response. With the cache at plan level 4 and the response
            // saying 3, the snapshot is raised to 4.
            if (cachedLevel > _snapshot.PlanLevel)
                _snapshot.PlanLevel = cachedLevel;

            // Any list response releases the buy lock, not only the response to a buy.
            _buySentAt = float.MinValue; // 回應到了，放開按鈕
            // The upgrade window is notified even while the canvas is hidden. The redraw below
            // runs only when the panel is visible.
            _upgradeWindow.OnDataRefreshed();
            if (!IsShow)
                return;

            SetText(_txtFund, snapshot.ClubFund.ToString("N0", CultureInfo.InvariantCulture));
            RefreshUpgradeInfo();
            RefreshUpgradeWindow();
            RefreshQualify();
            RefreshActiveBlock();
            RefreshList();
        }

        private void BindActiveBlock()
        {
            _activeBlock = FindDescendant(NodeActiveBlock)?.GetComponent<RectTransform>();
            _txtActiveTitle = FindDescendant("txt_PlanActiveTitle")?.GetComponent<Text>();
            _txtActiveDesc = FindDescendant("txt_PlanActiveDesc")?.GetComponent<Text>();
        }

        // 沒啟用顯示標題列，已啟用改顯示啟用區
        private void RefreshActiveBlock()
        {
            // A SelectedPlanLevel of 0 means nothing is activated this week. The section header
            // shows in that case even if the active block node is missing.
            var selected = _snapshot?.SelectedPlanLevel ?? 0;
            var isSelected = selected != 0;
            SetActive(_sectionHeader, !isSelected);
            if (_activeBlock == null)
                return;

            _activeBlock.gameObject.SetActive(isSelected);
            if (!isSelected)
                return;

            // The award comes from the row whose level matches the selected plan. If no row
            // matches, prize ID 0 is passed.
            var award = SocietiesPlanDefine.AwardText(SelectedPrizeID(selected));
            var teamName = _snapshot.ActivatorName;
            SetText(_txtActiveTitle, string.Format(TxtActivatedThisWeekFormat, PlanDisplayName(selected)));
            // A personal hint, such as having joined after activation or having no active day,
            // replaces the whole description and switches it to the hint colour.
            var hint = ActiveHintText();
            if (!string.IsNullOrEmpty(hint))
            {
                SetText(_txtActiveDesc, hint);
                if (_txtActiveDesc != null)
                    _txtActiveDesc.color = ActiveHintColor;
                return;
            }

            // With an activator name, the description uses the format that takes name and award.
            // Without a name but with an award, it uses the per-member format. With neither, it is
            // empty. The status line is appended after a line break, or shown alone when the body
            // is empty.
            var body = !string.IsNullOrEmpty(teamName)
                ? string.Format(TxtActiveDescFormat, teamName, award)
                : string.IsNullOrEmpty(award)
                    ? string.Empty
                    : string.Format(TxtEachMemberGetFormat, award);
            SetText(_txtActiveDesc, string.IsNullOrEmpty(body) ? TxtActiveStatus : body + LabelLineBreak + TxtActiveStatus);
            if (_txtActiveDesc != null)
                _txtActiveDesc.color = ActiveDescColor;
        }

        private string ActiveHintText()
        {
            // No hint is given while there is no snapshot or no activation time (0 or less), or
            // while the player's join time is unknown.
            if (_snapshot == null || _snapshot.ActivateTime <= 0)
                return string.Empty;
            if (SocietiesPlanDefine.MyJoinTime() <= 0)
                return string.Empty;
            // Joining after activation takes priority over having zero active days this week.
            if (SocietiesPlanDefine.JoinedAfterActivate(_snapshot))
                return TxtJoinedAfterActivate;
            return _snapshot.MyActiveDays == 0 ? TxtNoActiveDay : string.Empty;
        }

        // 本週的獎勵 = 對應計畫檔的等級選項
        private long SelectedPrizeID(long selectedLevel)
        {
            // Rows are rebuilt from the snapshot on every call. The first non-null row with a
            // matching PlanLevel wins, and 0 is returned when none matches.
            var rows = SocietiesPlanDefine.BuildRows(_snapshot);
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i] != null && rows[i].PlanLevel == selectedLevel)
                    return rows[i].PlanPrizeID;
            }

            return 0;
        }

        private void RefreshUpgradeInfo()
        {
            // Without a snapshot the upgrade texts are cleared and the upgrade button is hidden.
            if (_snapshot == null)
            {
                SetText(_txtUpgrade, string.Empty);
                SetText(_txtUpgradeNext, string.Empty);
                SetActive(_objUpLvButton, false);
                return;
            }

            var level = _snapshot.PlanLevel;
            // For example, level 3 with a table maximum of 5 fills the format as Lv3/5.
            SetText(_txtUpgrade, string.Format(PlanLevelFormat, level, MaxPlanLevel));

            var isMaxLevel = level >= MaxPlanLevel;
            // The next level comes from the possibly corrected PlanLevel. Its cost and club-level
            // requirement fall back to 0 when the table instance is missing.
            var nextLevel = (int)level + 1;
            var hasNextRow = HasUpLvRow(nextLevel);
            var nextCost = ClubPlanUpLvTable.Inst?.GetUpgradeCost(nextLevel) ?? 0;
            var nextClubLevel = ClubPlanUpLvTable.Inst?.GetClubLevel(nextLevel) ?? 0;
            // At or above the maximum, the maxed text is shown. Without a table row for the next
            // level the line is blank. Otherwise it names the plan that the next level unlocks.
            SetText(_txtUpgradeNext, isMaxLevel ? UpgradeDoneText : !hasNextRow ? string.Empty : string.Format(UpgradeNextFormat, PlanDisplayName(nextLevel)));
            SetText(_txtUpgradeCost, isMaxLevel || !hasNextRow ? string.Empty : NextLevelCostLabel(nextCost, nextClubLevel));

            // The button is shown only to managers below the maximum level. In every other case
            // the grey overlay is hidden too.
            SetActive(_objUpLvButton, _snapshot.CanManage && !isMaxLevel);
            if (!_snapshot.CanManage || isMaxLevel)
                SetActive(_imgUpLvGrey, false);
            if (_snapshot.CanManage && !isMaxLevel)
            {
                SetText(_txtUpLvButton, UpLvButtonText);
                // 灰階條件：等級表有下一級、社團等級足夠、經費足夠都滿足才算可升級
                var unlockable = hasNextRow && IsClubLevelEnough(nextClubLevel) && !(_snapshot.ClubFund < nextCost);
                // Grey when any condition fails. For example, a next cost of 500 with a fund of
                // 400 shows the overlay even though the button is still clickable.
                SetActive(_imgUpLvGrey, !unlockable);
            }

            // The red point additionally needs SocietiesPlanRedDot.HasUpgradeDot.
            SetActive(_imgUpLvRedPoint, _snapshot.CanManage && !isMaxLevel && SocietiesPlanRedDot.HasUpgradeDot);
        }

        private void RefreshRedPoints()
        {
            // Redraws the upgrade section and the scroll's current data after a seen flag changes,
            // without rebuilding the list rows.
            RefreshUpgradeInfo();
            _scroll?.RefreshData();
        }

        private void RefreshQualify()
        {
            // The qualify line is always left empty.
            SetText(_txtQualify, string.Empty);
        }

        private void RefreshList()
        {
            if (_scroll == null)
                return;

            // Selection and manager flag are set before SetListBank hands over the rows. A null
            // snapshot gives selection 0 and CanManage false.
            _scroll.SelectedPlanLevel = _snapshot?.SelectedPlanLevel ?? 0;
            _scroll.CanManage = _snapshot != null && _snapshot.CanManage;
            _scroll.SetListBank(SocietiesPlanDefine.BuildRows(_snapshot));
        }

        private void OnClickActivate(SocietiesPlanInfo plan)
        {
            // The checks run in this order: missing data, a buy still in flight, a plan already
            // chosen this week, a locked plan, then fund.
            if (plan == null || _snapshot == null)
                return;
            if (IsBuyInFlight)
                return;

            if (_snapshot.SelectedPlanLevel != 0)
            {
                ShowTipText(TxtAlreadySelected);
                return;
            }

            if (!plan.Unlocked)
            {
                ShowTipText(TxtPlanLocked);
                return;
            }

            // On insufficient fund the activate window shows its fund-lack view. A toast is used
            // only when that window reports it could not open. The red dot is deliberately left
            // untouched in this case.
            if (_snapshot.ClubFund < plan.PlanCost)
            {
                if (!_activateWindow.OpenFundLack(plan, _snapshot.ClubFund))
                    ShowTipText(TxtFundLack);
                return;
            }

            // 會長真的按下「啟用」才消掉紅點 — 經費不足不算看過
            if (!SocietiesPlanRedDot.ActivateSeen)
            {
                // Marks the activation as seen, then redraws locally and asks SocietiesRoom to
                // refresh the lobby red dot as well.
                SocietiesPlanRedDot.MarkActivateSeen();
                RefreshRedPoints();
                SocietiesRoom.RefreshLobbyRedDot();
            }

            // 經費夠 → 開詳情框，在框內再按一次「啟用」才送出
            if (_activateWindow.OpenConfirm(plan, _snapshot.ClubFund))
                return;

            // 沒有詳情框時改用確認框
            BuyFlowAsync(plan).Forget();
        }

        /// <summary>
        /// Submit callback of the activate window. It is ignored once the panel is hidden, and
        /// SendBuy repeats every check against the current snapshot.
        /// </summary>
        private void ConfirmBuy(SocietiesPlanInfo plan)
        {
            if (!IsShow)
                return;
            SendBuy(plan);
        }

        private async UniTaskVoid BuyFlowAsync(SocietiesPlanInfo plan)
        {
            // Without a CanvasMessageBox service the buy is dropped silently.
            var boxMessage = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (boxMessage == null)
                return;

            var itemName = PlanDisplayName(plan.PlanLevel);
            // Only a Confirm result continues. The cost is formatted with N0 under the invariant
            // culture, so 12500 shows as 12,500.
            if (await boxMessage.ShowSubmitWindowResult("",
                    string.Format(ConfirmFormat, plan.PlanCost.ToString("N0", CultureInfo.InvariantCulture), itemName),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyCancel),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyConfirm)) != MessageBox.BoxResult.Confirm)
                return;

            // 等待對話框期間畫面可能已關閉
            if (!IsShow)
                return;
            // Goes through SendBuy, so the fund and the weekly selection are checked again after
            // the dialog closes.
            SendBuy(plan);
        }

        private void SendBuy(SocietiesPlanInfo plan)
        {
            // CanManage is enforced here rather than on click, so every buy path is covered.
            if (_snapshot == null || !_snapshot.CanManage || IsBuyInFlight)
                return;
            if (_snapshot.SelectedPlanLevel != 0)
            {
                ShowTipText(TxtAlreadySelected);
                return;
            }
            if (_snapshot.ClubFund < plan.PlanCost)
            {
                ShowTipText(TxtFundLack);
                return;
            }

            // 只記下這次要買的那個計畫，收到回應才刷新
            _pendingBuyLevel = plan.PlanLevel;
            // The timestamp starts the ten-second lock in IsBuyInFlight. The level and timestamp
            // are stored before the send, so a fast response finds them set.
            _buySentAt = Time.realtimeSinceStartup;
            // Nothing is refreshed on send. OnPlanBuyDone and the following list response update
            // the view.
            ClientSend.Inst.ClubPlanBuy(plan.PlanLevel);
        }

        // 回應有可能不來，別讓按鈕永久無法再買
        private bool IsBuyInFlight
        {
            // If a buy was sent at 42.0 s, the lock holds at 47.5 s (5.5 < 10) and releases at
            // 52.1 s even if no response ever came.
            get { return Time.realtimeSinceStartup - _buySentAt < BuyInFlightTimeout; }
        }

        /// <summary>
        /// Searches every Transform under this object, including inactive ones and the root itself,
        /// and returns the first exact name match. A new array is built on each call.
        /// </summary>
        private GameObject FindDescendant(string name)
        {
            var transforms = GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == name)
                    return transforms[i].gameObject;
            }

            return null;
        }

        /// <summary>
        /// A missing node is skipped without error. An existing node's previous click callback is
        /// replaced.
        /// </summary>
        private void BindClickIfExists(string node, Action call)
        {
            var go = FindDescendant(node);
            if (go != null)
                go.GetOrAddComponent<ClickEventWithSound>().OnClickCall = call;
        }

        /// <summary>
        /// The first click clears the upgrade red dot locally and in the lobby. Every click opens
        /// the window fresh rather than refreshing it.
        /// </summary>
        private void OnClickUpLv()
        {
            if (_snapshot == null)
                return;
            if (!SocietiesPlanRedDot.UpgradeSeen)
            {
                SocietiesPlanRedDot.MarkUpgradeSeen();
                RefreshUpgradeInfo();
                SocietiesRoom.RefreshLobbyRedDot();
            }
            ShowUpgradeWindow(false);
        }

        // 提示框開著時再來一筆回應（來自別處的重新整理）要跟著更新
        private void RefreshUpgradeWindow()
        {
            // Does nothing unless the window is open and a snapshot exists. If the player lost
            // manager rights, the window is closed instead of redrawn.
            if (!_upgradeWindow.IsOpen || _snapshot == null)
                return;
            if (!_snapshot.CanManage)
            {
                _upgradeWindow.Close();
                return;
            }
            ShowUpgradeWindow(true);
        }

        private void ShowUpgradeWindow(bool refresh)
        {
            // Club level here is read from SocietiesCache.MyInfo, while IsClubLevelEnough reads
            // `_myInfo`. Callers must ensure `_snapshot` is non-null before calling.
            var myClubLevel = SocietiesCache.MyInfo?.Level ?? 0;
            _upgradeLayout.SetContext(_snapshot.ClubFund, myClubLevel);
            var plan = SocietiesUpgradeDefine.BuildPlan(_snapshot.PlanLevel, myClubLevel, _snapshot.ClubFund);
            // The value order must match the label order given to `_upgradeWindow.Bind`: plan
            // level, club fund, club level. A fund of 12500 is formatted as 12,500.
            var values = new[]
            {
                _snapshot.PlanLevel.ToString(),
                _snapshot.ClubFund.ToString("#,0", CultureInfo.InvariantCulture),
                myClubLevel.ToString(),
            };
            if (refresh)
                _upgradeWindow.Refresh(plan, values);
            else
                _upgradeWindow.Open(plan, values);
            // Captured after opening or refreshing. For example, PlanLevel 3 sets the target to 4,
            // which SendPlanUpLv checks before sending.
            _upgradeTargetLevel = (int)_snapshot.PlanLevel + 1;
        }

        private void SendPlanUpLv()
        {
            // Each early exit reports a failed submit to the window.
            if (!IsShow)
            {
                _upgradeWindow.OnSubmitFailed();
                return;
            }
            if (_snapshot == null || !_snapshot.CanManage)
            {
                _upgradeWindow.OnSubmitFailed();
                return;
            }

            // 送出前先用情報上的等級校正一次
            var cachedLevel = SocietiesCache.MyInfo?.PlanLevel ?? 0;
            // Applies the same upward-only correction as SetSnapshot, using the cached info.
            if (cachedLevel > _snapshot.PlanLevel)
                _snapshot.PlanLevel = cachedLevel;

            var nextLevel = (int)_snapshot.PlanLevel + 1;
            // If the window was built for target 4 but the cache has since raised the level to 4,
            // the next level is 5. The view is redrawn, a data-updated toast is shown, and the
            // refreshed window recaptures the target.
            if (nextLevel != _upgradeTargetLevel)
            {
                RefreshUpgradeInfo();
                ShowTipText(TxtDataUpdated);
                _upgradeWindow.OnSubmitFailed();
                RefreshUpgradeWindow();
                return;
            }

            // Without a table row for the next level there is nothing to buy.
            if (!HasUpLvRow(nextLevel))
            {
                ShowTipText(SocietiesUpgradeDefine.NotReadyText);
                _upgradeWindow.OnSubmitFailed();
                return;
            }
            var nextCost = ClubPlanUpLvTable.Inst?.GetUpgradeCost(nextLevel) ?? 0;
            // Only the fund is checked before sending. The club level requirement is not checked
            // at this point.
            if (_snapshot.ClubFund < nextCost)
            {
                ShowTipText(TxtFundLack);
                _upgradeWindow.OnSubmitFailed();
                return;
            }
            // The request carries no level, so the target check above is the only guard against
            // upgrading past what the window showed.
            ClientSend.Inst.ClubPlanUpLv();
        }

        private void OnPlanBuyDone(SocietiesPlanBuyInfo info)
        {
            if (info == null)
                return;

            // Names the plan recorded by SendBuy. When no level was recorded, the generic text is
            // built from the snapshot's selection instead.
            ShowTipText(_pendingBuyLevel == 0 ? ActivatedNoNameText() : string.Format(TxtActivatedFormat, PlanDisplayName(_pendingBuyLevel)));
            _pendingBuyLevel = 0;
            // The following list response also resets `_buySentAt`, which unlocks buying again.
            SocietiesRefresh.PlanList();
        }

        private void OnPlanUpLvDone(SocietiesPlanUpLvInfo info)
        {
            if (info == null)
                return;

            // The toast uses the level reported in the response, and the window is told the submit
            // succeeded before the list is requested again.
            ShowTipText(SocietiesUpgradeDefine.PlanDoneText(info.PlanLevel));
            _upgradeWindow.OnSubmitSucceeded();
            SocietiesRefresh.PlanList();
        }

        private static string NextLevelCostLabel(int cost, int needClubLevel)
        {
            // Builds up to two lines and omits any part that is 0. Cost 2000 with club level 5
            // gives two lines, while both at 0 gives an empty string.
            var lines = new List<string>(2);
            if (cost > 0)
                lines.Add(string.Format(TxtFundAmountFormat, cost.ToString("N0", CultureInfo.InvariantCulture)));
            if (needClubLevel > 0)
                lines.Add(string.Format(NeedClubLevelFormat, needClubLevel));

            return string.Join("\n", lines);
        }

        private static string PlanDisplayName(long planLevel)
        {
            return SocietiesPlanDefine.DisplayName(planLevel);
        }

        private string ActivatedNoNameText()
        {
            // Without a selected plan the name is empty, and trailing spaces and colons are
            // trimmed so the toast does not end with a bare separator.
            var selectedLevel = _snapshot != null ? _snapshot.SelectedPlanLevel : 0;
            var selectedPlanName = selectedLevel != 0 ? PlanDisplayName(selectedLevel) : string.Empty;
            var text = string.Format(TxtActivatedThisWeekFormat, selectedPlanName);
            return string.IsNullOrEmpty(selectedPlanName) ? text.TrimEnd(' ', ':', '：') : text;
        }

        private bool IsClubLevelEnough(int needClubLevel)
        {
            // 社團等級未知時先放行（由伺服器最終把關）
            return needClubLevel <= 0 || _myInfo == null || _myInfo.Level >= needClubLevel;
        }

        private static bool HasUpLvRow(int planLevel)
        {
            // Returns false whenever the table instance is missing.
            return ClubPlanUpLvTable.Inst?.FindByPlanLevel(planLevel) != null;
        }

        private static int MaxPlanLevel
        {
            get
            {
                // Falls back to 5 when the table is missing or reports a maximum of 0 or less.
                var maxLevel = ClubPlanUpLvTable.Inst?.MaxPlanLevel ?? 0;
                return maxLevel > 0 ? maxLevel : 5;
            }
        }

        private GameObject Select(string node)
        {
            // Lookups go through Utilities.Select with the base class's RootTransformCache.
            // FindDescendant covers the other lookups.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private Text SelectText(string node)
        {
            return Select(node)?.GetComponent<Text>();
        }

        /// <summary>
        /// Missing nodes are ignored. The sound defaults to ButtonClick unless the caller passes
        /// another.
        /// </summary>
        private void BindClick(string node, Action call, SoundType soundType = SoundType.ButtonClick)
        {
            var go = Select(node);
            if (go == null)
                return;

            var click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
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

        // 提示走共用的淡出提示 TipEventType.Fade
        private static void ShowTipText(string content)
        {
            // The text is handed to TipEvent with the fade type, and no other tip style is used
            // here.
            TipEvent.Trigger(TipEventType.Fade, content);
        }

        /// <summary>
        /// These text properties call Localized again on each access and cache nothing, so each use
        /// reflects the current localization.
        /// </summary>
        private static string TxtActivatedFormat { get { return SocietiesPlanDefine.Localized(IDActivated, "已啟用「{0}」"); } }
        private static string TxtActivatedThisWeekFormat { get { return SocietiesPlanDefine.Localized(IDActivatedThisWeek, "本週已啟用：{0}"); } }
        private static string TxtAlreadySelected { get { return SocietiesPlanDefine.Localized(IDAlreadySelected, "本週已啟用計畫，下週才能再次選擇"); } }
        private static string TxtPlanLocked { get { return SocietiesPlanDefine.Localized(IDPlanLocked, "此計畫尚未解鎖"); } }
        private static string TxtFundLack { get { return SocietiesPlanDefine.Localized(IDFundLack, "社團經費不足"); } }
        private static string TxtDataUpdated { get { return SocietiesPlanDefine.Localized("750", "已更新"); } }

        private static string TxtTitle { get { return SocietiesPlanDefine.Localized(IDTitle, "社團計畫"); } }
        private static string TxtUpgradeLabel { get { return SocietiesPlanDefine.Localized(IDUpgradeLabel, "升級計畫"); } }
        private static string TxtFundLabel { get { return SocietiesPlanDefine.Localized(IDFundLabel, "社團經費"); } }
        private static string TxtSectionTitle { get { return SocietiesPlanDefine.Localized(IDSectionTitle, "每週可啟用一項計畫，啟用後本週無法更換。"); } }
        private static string TxtActiveDescFormat { get { return SocietiesPlanDefine.Localized(IDActiveDesc, "{0} 啟用・每位社員可得 {1}"); } }
        private static string TxtEachMemberGetFormat { get { return SocietiesPlanDefine.Localized(IDEachMemberGet, "每位社員獲得 {0}"); } }
        private static string TxtActiveStatus { get { return SocietiesPlanDefine.Localized(IDActiveStatus, "已啟用，週一結算後發放"); } }
        private static string TxtNoActiveDay { get { return SocietiesPlanDefine.Localized(IDNoActiveDay, "你本週還沒活躍，做任一件社團活動就有資格"); } }
        private static string TxtJoinedAfterActivate { get { return SocietiesPlanDefine.Localized(IDJoinedAfterActivate, "啟用時尚未加入社團"); } }
        /// <summary>
        /// The record button text, like the upgrade window labels, is looked up through
        /// SocietiesReviewDefine instead of SocietiesPlanDefine.
        /// </summary>
        private static string TxtRecordButton { get { return SocietiesReviewDefine.Localized(IDRecordButton, "紀錄"); } }
        private static string PlanLevelFormat { get { return SocietiesPlanDefine.Localized(IDPlanLevelFormat, "計畫等級 Lv{0}/{1}"); } }
        private static string TxtTapClose { get { return SocietiesPlanDefine.Localized(IDTapClose, "點擊空白處關閉"); } }
        private static string TxtSectionTab { get { return SocietiesPlanDefine.Localized("31446", "每週計畫"); } }
        private static string TxtFundAmountFormat { get { return SocietiesPlanDefine.Localized("31447", "{0} 經費");  } }
        private static string UpgradeNextFormat { get { return SocietiesPlanDefine.Localized(IDNextLevel, "下一級解鎖：{0}"); } }
        private static string NeedClubLevelFormat { get { return SocietiesPlanDefine.Localized(IDNeedClubLevel, "需社團 Lv{0}"); } }
        private static string UpgradeDoneText { get { return SocietiesPlanDefine.Localized(IDPlanMaxed, "計畫等級已達上限"); } }
        private static string UpLvButtonText { get { return SocietiesPlanDefine.Localized(IDUpgradeButton, "升級"); } }
        private static string ConfirmFormat { get { return SocietiesPlanDefine.Localized(IDBuyConfirm, "確定花費社團經費 {0} 啟用「{1}」？\n啟用後本週無法更換。"); } }

        /// <summary>
        /// The footnote appears only in the info tip opened from the footer, while the grant text
        /// is shown in the footer title itself.
        /// </summary>
        private static string TxtFootnote { get { return SocietiesPlanDefine.Localized(IDFootnote, "週一結算後發放。啟用時與結算時都在社團、當週有活躍日的社員才拿得到"); } }
        private static string TxtFooterGrant { get { return SocietiesPlanDefine.Localized(IDFooterGrant, "週一結算後發放"); } }
        private static string TxtPlanInfoTitle { get { return SocietiesPlanDefine.Localized(IDPlanInfo, "計畫說明"); } }
    }
}
