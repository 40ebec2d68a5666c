/*
 * Shows one season's leaderboard in the lobby, filled from the sorted list carried by a
 * RankingListEvent. Each ShowCanvas event records where the panel was opened from (first open
 * only), picks the tab by comparing the season with CacheData's season minus one, and passes the
 * list to SetData. SetData puts the first three entries on the podium, the rest in the loop scroll
 * list, and sets the player's own row and the season dates separately. Tab clicks send a request
 * through ClientSend, and the reply comes back as another ShowCanvas event, so it is drawn by the
 * same path. Escape, the back event, the background tap and the close and back buttons all go
 * through OnCloseRanking, which restores the screen position and may reopen the current-rank
 * panel.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using static Utility.Other.Utilities;
using LoopScrollRect = UnityEngine.UI.LoopScrollRect;

namespace Lobby
{
    /// <summary>
    /// Subscribes to the same three event types in RegisterEvent that it removes in
    /// UnregisterEvent.
    /// </summary>
    public class CanvasRanking : BaseUIController, IEventListener<RankingListEvent>, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        // ============================
        // UI鍵値常量
        // ============================
        private const string UI_BG_CLOSE = "BackgroundCloseFullScreenScaler";
        /// <summary>
        /// Child object names passed to Select under RootTransformCache in InitializeUI and
        /// InitializeUIClickEvent.
        /// </summary>
        private const string UI_LOOP_SCROLL = "LoopScroll";
        private const string UI_TXT_NO_DATA = "txt_NoData";
        private const string UI_SELF_RANKING_ITEM = "SelfRankingItem";
        private const string UI_BTN_NOW_RANKING = "btn_NowRanking";
        private const string UI_BTN_BEFORE_RANKING = "btn_BeforeRanking";

        /// <summary>懸賞區子標題圖，換季時換成上一季子標題</summary>
        private const string UI_IMG_PODIUM_SUBTITLE = "img_PodiumSubtitle";

        /// <summary>
        /// Text keys go through ApplyLoc, so a key that returns an empty string leaves the scene's
        /// own text in place.
        /// </summary>
        private const string LOC_KEY_TITLE = "785";               // 排名
        private const string LOC_KEY_PODIUM_HEADING = "8235";     // 排名前三（懸賞區顯示）
        private const string LOC_KEY_NOW_SEASON = "8236";         // 本季排名
        private const string LOC_KEY_BEFORE_SEASON = "8237";      // 上一季排名
        private const string LOC_KEY_MINE_TITLE = "8171";         // 我的排名
        private const string LOC_KEY_HEADER_RANK = "31537";       // 排名 表頭
        private const string LOC_KEY_HEADER_PLAYER = "8234";      // 玩家 表頭
        private const string LOC_KEY_HEADER_POINT = "182";        // 分數 表頭
        private const string LOC_KEY_BACK = "211";                // 返回
        private const string LOC_KEY_TAP_OUTSIDE = "825";         // 輕觸空白處可離開
        /// <summary>
        /// These two are sprite keys, not text keys: ApplySeasonLabel swaps the podium subtitle
        /// image between them.
        /// </summary>
        private const string CARD_KEY_PODIUM_NOW = "03_ui_home_txt_ranked_rank_podium_subtitle_0322";
        private const string CARD_KEY_PODIUM_BEFORE = "03_ui_home_txt_ranked_rank_podium_subtitle_0442";
        /// <summary>
        /// SetData picks one of these two by _isNowSeason when the season list is empty.
        /// </summary>
        private const string LOC_KEY_NO_DATA = "800";             // 本季無資料
        private const string LOC_KEY_NO_DATA_PREVIOUS = "32187";  // 上一季無資料

        // ============================
        // 預製體關聯組件
        // ============================
        private LoopScrollRect _scrollView;
        /// <summary>
        /// Receives the entries from rank 4 down through SetListBank; an empty list clears the
        /// rows.
        /// </summary>
        private RankingLoopScrollInitialize _scrollInit;
        /// <summary>
        /// The player's own row, shown apart from the list and hidden when there is no account
        /// data.
        /// </summary>
        private RankingItemActor _selfRankingItem;
        private BackgroundCloseActor _backgroundCloseActor;
        /// <summary>
        /// Shown only when the season list is empty; _txtNoData is the Text on this same object.
        /// </summary>
        private GameObject _noData;
        private Text _txtNoData;
        private Text _txtSeasonLabel;
        private Text _txtSeasonDate;
        private Text _txtPodiumHeading;
        private Text _txtHeaderRank;
        private Text _txtHeaderPlayer;
        private Text _txtHeaderPoint;
        private Text _txtBack;
        private Text _txtOutsideHint;
        /// <summary>
        /// Its alpha is looped by StartOutsideHintFlash; null when the hint text or its CanvasGroup
        /// is absent, and then no flash runs.
        /// </summary>
        private CanvasGroup _outsideHintGroup;
        private Text txt_RankingTitle;
        private Text txt_NowRanking;
        private Text txt_BeforeRanking;
        private Text txt_MineTitle;
        /// <summary>
        /// Highlight images on the two tabs; SelectTab enables one and disables the other.
        /// </summary>
        private Image _nowRankingOpen;
        private Image _beforeRankingOpen;
        /// <summary>
        /// One slot per name in UI_PODIUM_SLOTS; a slot stays null if its object or
        /// RankingPodiumActor is missing, and SetPodium skips it.
        /// </summary>
        private RankingPodiumActor[] _podiumSlots;
        /// <summary>
        /// True while the current-season tab is selected; the tab click handlers use it to ignore
        /// clicks on the active tab, and SetData uses it to pick the no-data message.
        /// </summary>
        private bool _isNowSeason = true;

        /// <summary>進入排行榜當下的畫面，從目前排名開啟時關閉後還原</summary>
        private NowPosition _positionBeforeOpen = NowPosition.Lobby;

        /// <summary>
        /// Season of the data on screen: taken from the event, or set to the previous ID when no
        /// request is sent.
        /// </summary>
        private int _currentSeasonID;

        /// <summary>記錄開啟時是否是從目前排名打開的（用於關閉時返回）</summary>
        private bool _isOpenFromCurrentRank;

        /// <summary>
        /// Order matters: index 0 takes the first entry of the sorted list, index 1 the second, and
        /// so on.
        /// </summary>
        private static readonly string[] UI_PODIUM_SLOTS = { "Podium_1", "Podium_2", "Podium_3" };

        /// <summary>
        /// Polls for Escape every frame, but acts only while the panel is shown and CacheData still
        /// reports Ranking, so Escape is left alone once another screen has taken the position.
        /// </summary>
        private void Update()
        {
            // 只有在顯示狀態下才處理熱鍵
            if (!IsShow) return;

            // ESC鍵處理
            if (Input.GetKeyDown(KeyCode.Escape) &&
                CacheData.Inst.GetNowPosition() == NowPosition.Ranking)
            {
                OnCloseRanking();
            }
        }

        /// <summary>
        /// 返回事件處理：關閉排行榜
        /// </summary>
        public void OnEventTrigger(BackEvent events)
        {
            // Other back event types are ignored here.
            if (events.Type == BackEventType.CloseRanking)
            {
                OnCloseRanking();
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Hides directly, not through OnCloseRanking, so NowPosition and the opened-from flag
            // are left as they are.
            if (events.Type == LobbyEventType.HideCanvas)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(RankingListEvent events)
        {
            switch (events.Type)
            {
                // Handles both the first open and the reply to a tab request, which is why the
                // source is recorded only when the panel is hidden.
                case RankingListEventType.ShowCanvas:
                {
                    // 只有在非顯示狀態下才記錄來源（避免重複開啟時覆蓋）
                    if (!IsShow)
                    {
                        // On a repeat open the panel is already showing, and recording again would
                        // store Ranking as the screen to go back to.
                        RecordOpenFrom();
                    }

                    // Set after RecordOpenFrom so that the recorded position is the earlier
                    // screen, not Ranking.
                    CacheData.Inst.SetNowPosition(NowPosition.Ranking);
                    var group = events.GroupRankSortListInfo;
                    _currentSeasonID = group.SeasonID;
                    // Any season other than CacheData's season minus one counts as current. With
                    // SeasonID 12, season 11 selects the previous tab and season 12 selects the
                    // current tab.
                    ApplyTabState(_currentSeasonID != GetPreviousSeasonID());
                    // ApplyTabState must run first because SetData reads _isNowSeason to choose
                    // the no-data text.
                    SetData(group.SeasonID, group.List, group.My);
                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                }
                    break;
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            // Resets to the current tab and empties the list and podium, so the next open does not
            // briefly show stale rows.
            ApplyTabState(true);
            _scrollInit.SetListBank(new List<RankingItemInfo>());
            SetPodium(null);
        }

        public override void ShowCanvas()
        {
            // Localized text is applied again on every show, so a language change takes effect the
            // next time the panel opens.
            ApplyLoc(txt_RankingTitle, LOC_KEY_TITLE);
            ApplyLoc(txt_NowRanking, LOC_KEY_NOW_SEASON);
            ApplyLoc(txt_BeforeRanking, LOC_KEY_BEFORE_SEASON);
            ApplyLoc(txt_MineTitle, LOC_KEY_MINE_TITLE);
            ApplyLoc(_txtPodiumHeading, LOC_KEY_PODIUM_HEADING);
            ApplyLoc(_txtHeaderRank, LOC_KEY_HEADER_RANK);
            ApplyLoc(_txtHeaderPlayer, LOC_KEY_HEADER_PLAYER);
            ApplyLoc(_txtHeaderPoint, LOC_KEY_HEADER_POINT);
            ApplyLoc(_txtBack, LOC_KEY_BACK);
            ApplyLoc(_txtOutsideHint, LOC_KEY_TAP_OUTSIDE);
            // Uses the _isNowSeason value that ApplyTabState has just set.
            ApplySeasonLabel(_isNowSeason);
            base.ShowCanvas();
            // Restarted on each show after the base class has made the canvas visible.
            StartOutsideHintFlash();
        }

        /// <summary>
        /// 套用本地化文字（找不到 key 時保留場景原始文字作為 fallback）
        /// </summary>
        private static void ApplyLoc(Text text, string key)
        {
            // Several Text references are optional and may be null, so they are skipped here.
            if (text == null) return;
            var localized = LocalizationMGR.Inst.GetLocalizedString(key);
            // An empty result keeps the scene's text as a fallback.
            if (!string.IsNullOrEmpty(localized)) text.text = localized;
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // These four use GetOrAddComponent; the texts below use ?. so they can stay null,
            // which ApplyLoc, SetSeasonDate and StartOutsideHintFlash all allow.
            txt_RankingTitle = Select(RootTransformCache, transform, "txt_RankingTitle").GetOrAddComponent<Text>();
            txt_NowRanking = Select(RootTransformCache, transform, "txt_NowRanking").GetOrAddComponent<Text>();
            txt_BeforeRanking = Select(RootTransformCache, transform, "txt_BeforeRanking").GetOrAddComponent<Text>();
            txt_MineTitle = Select(RootTransformCache, transform, "txt_MineTitle").GetOrAddComponent<Text>();
            _txtSeasonLabel = Select(RootTransformCache, transform, "txt_SeasonLabel")?.GetComponent<Text>();
            _txtSeasonDate = Select(RootTransformCache, transform, "txt_SeasonDate")?.GetComponent<Text>();
            _txtPodiumHeading = Select(RootTransformCache, transform, "txt_PodiumHeading")?.GetComponent<Text>();
            _txtHeaderRank = Select(RootTransformCache, transform, "txt_HeaderRank")?.GetComponent<Text>();
            _txtHeaderPlayer = Select(RootTransformCache, transform, "txt_HeaderPlayer")?.GetComponent<Text>();
            _txtHeaderPoint = Select(RootTransformCache, transform, "txt_HeaderPoint")?.GetComponent<Text>();
            _txtBack = Select(RootTransformCache, transform, "txt_Back")?.GetComponent<Text>();
            _txtOutsideHint = Select(RootTransformCache, transform, "txt_OutsideHint")?.GetComponent<Text>();
            _outsideHintGroup = _txtOutsideHint != null ? _txtOutsideHint.GetComponent<CanvasGroup>() : null;

            // Array length follows the slot name list, so adding a name adds a podium slot.
            _podiumSlots = new RankingPodiumActor[UI_PODIUM_SLOTS.Length];
            for (int i = 0; i < UI_PODIUM_SLOTS.Length; i++)
            {
                _podiumSlots[i] = Select(RootTransformCache, transform, UI_PODIUM_SLOTS[i])?.GetComponent<RankingPodiumActor>();
            }

            _backgroundCloseActor = Select(RootTransformCache, transform, UI_BG_CLOSE).GetOrAddComponent<BackgroundCloseActor>();
            // Initialized before the callback is set, so a background tap closes through
            // OnCloseRanking like the other close paths.
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnCloseRanking;
            _scrollView = Select(RootTransformCache, transform, UI_LOOP_SCROLL).GetOrAddComponent<LoopScrollRect>();
            // RankingLoopScrollInitialize is read from the same object as the LoopScrollRect.
            _scrollInit = _scrollView.GetComponent<RankingLoopScrollInitialize>();
            // A value of 1 puts the vertical scroll at the top.
            _scrollView.verticalNormalizedPosition = 1f;
            _scrollInit.Initialize();
            _noData = Select(RootTransformCache, transform, UI_TXT_NO_DATA).gameObject;
            _txtNoData = _noData.GetComponent<Text>();
            _selfRankingItem = Select(RootTransformCache, transform, UI_SELF_RANKING_ITEM).GetOrAddComponent<RankingItemActor>();
            
            var nowRankingButton = Select(RootTransformCache, transform, UI_BTN_NOW_RANKING).transform;
            _nowRankingOpen = nowRankingButton.Find("Open")?.GetComponent<Image>();
            
            var beforeRankingButton = Select(RootTransformCache, transform, UI_BTN_BEFORE_RANKING).transform;
            _beforeRankingOpen = beforeRankingButton.Find("Open")?.GetComponent<Image>();

            // Starts hidden; only SetData's empty branch shows it.
            _noData.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Select(RootTransformCache, transform, UI_BTN_NOW_RANKING).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickNowRanking;
            Select(RootTransformCache, transform, UI_BTN_BEFORE_RANKING).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickBeforeRanking;
            Select(RootTransformCache, transform, "btn_CloseView").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCloseRanking;
            // 返回按鈕（可選），與背景點擊同樣關閉排行榜
            var btnBack = Select(RootTransformCache, transform, "btn_Back");
            // btn_Back is optional and is wired only when it exists.
            if (btnBack != null)
            {
                btnBack.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCloseRanking;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<RankingListEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<RankingListEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // Hiding here runs HideCanvas's resets, so the panel starts hidden on the current tab
            // with an empty list.
            HideCanvas();
        }

        private void OnClickNowRanking()
        {
            // The current tab is already shown, so nothing happens.
            if (_isNowSeason) return;

            // Only sends the request; the tab and the data change when the reply's ShowCanvas
            // event arrives.
            RequestRankingList(CacheData.Inst.SeasonID);
        }

        private void OnClickBeforeRanking()
        {
            // 上一季分頁只在本季有效；本季分頁上不可點
            if (!_isNowSeason) return;

            // When there is no earlier season (for example SeasonID 1 gives 0), nothing is
            // requested: the previous tab is shown at once with null data, which hides the own row
            // and date and shows the previous-season no-data message.
            if (GetPreviousSeasonID() <= 0)
            {
                _currentSeasonID = GetPreviousSeasonID();
                ApplyTabState(false);
                SetData(_currentSeasonID, null, null);
                return;
            }

            RequestRankingList(GetPreviousSeasonID());
        }

        private void ApplyTabState(bool isNow)
        {
            // Set first because ApplySeasonLabel and later SetData calls depend on it.
            _isNowSeason = isNow;
            SelectTab(isNow);
            ApplySeasonLabel(isNow);
        }

        /// <summary>
        /// 本季 / 上一季：標題（如：本季排名），換季時連懸賞區牌面一起換
        /// </summary>
        private void ApplySeasonLabel(bool isNow)
        {
            // Changes both the season label text and the podium subtitle sprite to match the
            // selected tab.
            ApplyLoc(_txtSeasonLabel, isNow ? LOC_KEY_NOW_SEASON : LOC_KEY_BEFORE_SEASON);
            ApplyLocalizedSpriteNativeSize(
                UI_IMG_PODIUM_SUBTITLE,
                isNow ? CARD_KEY_PODIUM_NOW : CARD_KEY_PODIUM_BEFORE);
        }

        /// <summary>
        /// 自 RankTable 的 START_TIME / END_TIME 組出賽季區間顯示，缺少時間時隱藏
        /// </summary>
        private void SetSeasonDate(int seasonID)
        {
            if (_txtSeasonDate == null) return;

            // A season ID of zero or less skips the table lookup and is treated as having no
            // dates.
            var season = seasonID > 0
                ? RankTable.Inst.FindDataBySeason(seasonID)
                : null;
            // Both times must be positive, otherwise the date text is hidden.
            var valid = season != null && season.START_TIME > 0 && season.END_TIME > 0;
            _txtSeasonDate.gameObject.SetActive(valid);
            if (!valid) return;

            // The table times are Unix milliseconds, converted to the device's local time.
            var start = System.DateTimeOffset.FromUnixTimeMilliseconds(season.START_TIME).LocalDateTime;
            var end = System.DateTimeOffset.FromUnixTimeMilliseconds(season.END_TIME).LocalDateTime;
            // The year on the end date is dropped when both dates fall in the same year, giving
            // "yyyy.MM.dd — MM.dd"; across a year boundary both dates show the full year.
            var endText = end.Year == start.Year
                ? end.ToString("MM.dd")
                : end.ToString("yyyy.MM.dd");
            _txtSeasonDate.text = $"{start:yyyy.MM.dd} — {endText}";
        }

        /// <summary>提示「輕觸空白處可離開」循環淡入淡出</summary>
        private void StartOutsideHintFlash()
        {
            if (_outsideHintGroup == null) return;

            // Kills any earlier fade on the group so repeated shows do not stack looping tweens.
            _outsideHintGroup.DOKill();
            _outsideHintGroup.alpha = 1f;
            // Loops of -1 repeat forever, and Yoyo fades 1 → 0 → 1 over one second each way.
            RegisterManagedTween(_outsideHintGroup.DOFade(0f, 1f).SetLoops(-1, LoopType.Yoyo));
        }

        /// <summary>前三名顯示於頒獎台，沒有資料的格子清空</summary>
        private void SetPodium(List<RankingItemInfo> top)
        {
            // Null before InitializeUI has built the slots.
            if (_podiumSlots == null) return;
            for (int i = 0; i < _podiumSlots.Length; i++)
            {
                var actor = _podiumSlots[i];
                if (actor == null) continue;
                // Slots with no entry get null to clear them; with two entries, slot three is
                // cleared.
                actor.ConfigureCell(top != null && i < top.Count ? top[i] : null);
            }
        }

        private void SelectTab(bool isNow)
        {
            _nowRankingOpen.enabled = isNow;
            _beforeRankingOpen.enabled = !isNow;
        }

        private void RequestRankingList(int seasonID)
        {
            // Hides the no-data message while waiting, so the previous tab's message does not stay
            // on screen.
            _noData.SetActive(false);
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.GroupRankSortList(seasonID);
        }

        private int GetPreviousSeasonID()
        {
            // Can be zero or negative; OnClickBeforeRanking checks for this before sending a
            // request.
            return CacheData.Inst.SeasonID - 1;
        }

        private void SetData(int seasonID, List<GroupRankSortList> rankingList, GroupRankSortList myInfo)
        {
            // The own row and the dates are set before the empty check, so they update even when
            // the list is empty.
            SetSelfRankingItem(BuildSelfInfo(seasonID, myInfo));
            SetSeasonDate(seasonID);

            if (rankingList == null || rankingList.Count == 0)
            {
                // 無資料：依本季 / 上一季顯示對應提示，並清空列表與頒獎台
                _txtNoData.text = LocalizationMGR.Inst.GetLocalizedString(
                    _isNowSeason ? LOC_KEY_NO_DATA : LOC_KEY_NO_DATA_PREVIOUS);
                _txtNoData.enabled = true;
                _noData.SetActive(true);
                _scrollInit.SetListBank(new List<RankingItemInfo>());
                SetPodium(null);
                return;
            }

            _noData.SetActive(false);
            // podiumCount never exceeds the list size. Five entries give 3 on the podium and 2 in
            // the list; two entries give 2 on the podium and an empty list.
            int podiumCount = Mathf.Min(UI_PODIUM_SLOTS.Length, rankingList.Count);
            var dataList = new List<RankingItemInfo>(podiumCount);
            // This capacity cannot be negative because podiumCount is at most rankingList.Count.
            var listInfos = new List<RankingItemInfo>(rankingList.Count - podiumCount);
            for (int i = 0; i < rankingList.Count; i++)
            {
                var info = BuildInfo(seasonID, rankingList[i]);
                // 前三名上台展示（依列表順序）；第 4 名起進列表
                if (i < podiumCount) dataList.Add(info);
                else listInfos.Add(info);
            }
            SetPodium(dataList);
            _scrollInit.SetListBank(listInfos);
        }

        private static RankingItemInfo BuildInfo(int seasonID, GroupRankSortList src)
        {
            // The rank tier is looked up from the season and score; with no match, RankIcon is
            // empty and RankName is 0.
            var rankData = RankTable.Inst.FindDataByScore(seasonID, src.RankScore);
            return new RankingItemInfo
            {
                SeasonID = seasonID,
                Ranking = src.SortID,
                Account = src.Account,
                NickName = src.Nickname,
                Icon = src.Icon,
                Score = src.RankScore,
                RankIcon = rankData != null ? rankData.RANK_ICON.ToString() : string.Empty,
                RankName = rankData != null ? rankData.RANK_NAME : 0,
            };
        }

        /// <summary>自己的列：沒有帳號資料時不顯示</summary>
        private RankingItemInfo BuildSelfInfo(int seasonID, GroupRankSortList myInfo)
        {
            // A missing record or an empty account gives null, which SetSelfRankingItem turns into
            // a hidden row.
            if (myInfo == null || string.IsNullOrEmpty(myInfo.Account)) return null;
            return BuildInfo(seasonID, myInfo);
        }

        /// <summary>
        /// 設定自己那列，沒有資料時隱藏
        /// </summary>
        private void SetSelfRankingItem(RankingItemInfo selfInfo)
        {
            if (selfInfo != null)
            {
                _selfRankingItem.gameObject.SetActive(true);
                // The row's own ranking is passed as the second argument.
                _selfRankingItem.ConfigureCell(selfInfo, selfInfo.Ranking);
                return;
            }
            _selfRankingItem.gameObject.SetActive(false);
        }

        /// <summary>
        /// 記錄開啟時是否是從目前排名界面打開的（關閉時用來判斷是否要返回）
        /// </summary>
        private void RecordOpenFrom()
        {
            // 目前排名畫面是否正在顯示
            _isOpenFromCurrentRank =
                LobbyServiceLocator.Inst.TryGetService(out CanvasCurrentRank currentRank) &&
                currentRank.IsCanvasShown;
            // 記錄開啟前的畫面
            _positionBeforeOpen = CacheData.Inst.GetNowPosition();
        }

        /// <summary>
        /// 關閉排行榜時的統一處理
        /// </summary>
        private void OnCloseRanking()
        {
            // 保存當前的 _isOpenFromCurrentRank 狀態
            bool isOpenFromCurrentRank = _isOpenFromCurrentRank;
            // Cleared before hiding so that a later open defaults to returning to Lobby unless
            // RecordOpenFrom sets it again.
            _isOpenFromCurrentRank = false;
            
            // 從目前排名打開時還原為開啟前的畫面，其餘設置為 Lobby
            CacheData.Inst.SetNowPosition(isOpenFromCurrentRank ? _positionBeforeOpen : NowPosition.Lobby);
            
            // 關閉當前畫面
            HideCanvas();
            
            // 如果是從目前排名打開的，觸發顯示目前排名畫面
            if (isOpenFromCurrentRank)
            {
                // Raised after hiding so the current-rank panel is shown again over the lobby.
                CurrentRankEvent.Trigger(CurrentRankEventType.ShowCurrentRank);
            }
        }
    }
}
