/*
 * Builds the red/white team season page and keeps it in step with TeamVsCache. Open plays the
 * first-time story through ThemeSeasonPlatform, and the page opens from that callback. On show the
 * page subscribes to the cache and asks for team info, either from the server or from
 * TeamVsFakeServer when that is enabled. Cache change and failure events update the _joining,
 * _requestingInfo and _infoFailed flags and then reload the page. Render draws from the cached
 * TeamVsInfo plus the season event and mission tables. Join and extra-match clicks set their flag
 * before sending, because the fake server answers synchronously through the same cache events.
 */
using System;
using Utility.Event;
using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 紅白 (TeamVs)：選邊設施的季版面。玩家選紅/白隊。
    ///
    /// 開啟前先播首次劇情 (已讀過則略過)，之後才開頁。
    ///
    /// 記分是伺服器端事件；本頁只顯示 TeamVsInfo 投影。
    /// </summary>
    public class CanvasSeasonTeamVs : ThemeSeasonPageBase, IEventListener<BaseService.BaseServiceEvent>
    {
        public const string ADDRESS = "Cav_SeasonTeamVs.prefab";

        /// <summary>
        /// Full-width space that joins the score, today-count and week-line pieces into one header
        /// string.
        /// </summary>
        private const string TEXT_GAP = "　";
        private const string WEEK_SEPARATOR = "／";

        private const int RULE_FONT_SIZE = 30;

        /// <summary>
        /// True while the three handlers are attached to TeamVsCache. SubscribeCache checks it and
        /// skips repeated adds or removes, so OnPageShow can run more than once without stacking
        /// handlers.
        /// </summary>
        private bool _subscribedCache;

        /// <summary>送過入隊、還沒收到記錄回覆。記分反映由 Info 包觸發的 OnChanged 做。</summary>
        private bool _joining;
        /// <summary>送出過 teamvsinfo；收到該活動的快取更新就清掉。</summary>
        private bool _requestingInfo;
        /// <summary>
        /// teamvsinfo 失敗且快取沒資料 → 只顯示載入失敗文案，不塞我的隊伍/週積分區塊。
        /// Cache 有資料就不受影響。
        /// </summary>
        private bool _infoFailed;

        #region 入口 / 事件

        public static void Open(int eventID, Action onClose = null)
        {
            // A missing event row gives a null story key.
            string key = Singleton<SeasonEventTable>.Inst.FindByID(eventID)?.STORY_KEY;
            ThemeSeasonPlatform.PlayStoryIfFirst(key,
                () => OpenPage<CanvasSeasonTeamVs>(ADDRESS, eventID, onClose));
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;
            // this == null is Unity's destroyed-object check. A hidden page ignores reconnects,
            // because its next OnPageShow requests info again anyway.
            if (this == null || !IsShow) return;

            // 斷線中送出的入隊請求不會有回覆；重連後清掉，讓玩家可以重按。
            _joining = false;
            // 斷線中的 teamvsinfo 回覆可能遺失，重連後主動補一次。
            bool wasFailed = _infoFailed;
            // Cleared before RequestInfo so that a new failure can set it again, and so that
            // Render shows the loading header while the retry is out.
            _infoFailed = false;
            RequestInfo();

            // Only a page that was showing the failure text with no cached data needs an immediate
            // reload to bring the loading header back. With cached data, the reply's OnChanged
            // reloads anyway.
            if (wasFailed && Singleton<TeamVsCache>.Inst.Get(EventId) == null)
                Reload();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
        }

        #endregion

        #region 生命週期

        protected override void OnPageShow()
        {
            base.OnPageShow();
            // Resets flags left from an earlier showing. It subscribes before requesting, so a
            // synchronous fake reply still reaches OnCacheChanged.
            _joining = false;
            _infoFailed = false;
            SubscribeCache(true);
            RequestInfo();
        }

        protected override void OnDayChanged()
        {
            base.OnDayChanged();
            // A new day can change TodayGames, TodayLimit and the extra-purchase state, so the
            // info is fetched again.
            RequestInfo();
        }

        protected override void OnDestroy()
        {
            // Handlers are removed only here and not when the page is hidden, so each handler
            // checks IsShow itself.
            SubscribeCache(false);
            base.OnDestroy();
        }

        #endregion

        #region 顯示

        protected override void Render()
        {
            SeasonEventClass evt = Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            string name = evt != null ? ThemeSeasonEvents.EventName(evt) : string.Empty;
            // Falls back to the fixed title when the event row is missing or its name is empty.
            SetHeader(string.IsNullOrEmpty(name) ? TeamVsText.Title : name,
                TeamVsText.Banner, string.Empty);

            TeamVsInfo info = Singleton<TeamVsCache>.Inst.Get(EventId);
            if (info == null)
            {
                // 送出但未回：出載入提示；送出失敗且無快取：只保留 Banner 與其餘區塊。
                if (!_infoFailed)
                    AddHeader(TeamVsText.Loading);
            }
            else
            {
                RenderMyTeam(info);
                RenderWeeks(info);
            }

            // Missions are drawn even when there is no info. RenderMissions then drops only the
            // season-result rows.
            RenderMissions(info);
            AddParagraph(TeamVsText.Rule, RULE_FONT_SIZE);
        }

        private void RenderMyTeam(TeamVsInfo info)
        {
            // For a player without a team, the entry label switches between the tag and the locked
            // text by TeamEligible. OnJoinClick repeats the eligibility and joined checks when it
            // is tapped.
            if (!info.IsJoined)
            {
                AddHeader(TeamVsText.NotJoined);
                AddEntry(TeamVsText.Join,
                    info.TeamEligible ? TeamVsText.JoinTag : TeamVsText.JoinLocked,
                    info.CanJoin, OnJoinClick);
                // 前置條件沒達成時，入隊按鈕視覺鎖色；校驗留在點擊 handler。
                SetLastEntryGray(!info.TeamEligible);
                return;
            }

            AddHeader(TeamVsText.MyTeam(info.MyTeam));
            string today = TeamVsText.Today(info.TodayGames, info.TodayLimit);
            // With TodayGames 5 and TodayLimit 5, IsTodayFull is true and the full tag is appended
            // after today's count. With TodayLimit 0 the count is never marked full.
            AddHeader(TeamVsText.MyScore(info.Score) + TEXT_GAP
                + (info.IsTodayFull ? today + TEXT_GAP + TeamVsText.TodayFull : today));
            RenderExtra(info);
        }

        private void RenderExtra(TeamVsInfo info)
        {
            // CanBuyExtra needs a joined team, a full day and no extra already bought on the
            // current DayID.
            if (!info.CanBuyExtra) return;

            if (TeamVsFakeServer.Enabled)
            {
                // The fake path uses the fixed price and BuyFakeExtra. BuyFakeExtra has the same
                // callback shape as TeamVsShop.Buy.
                AddEntry(TeamVsText.Extra(TeamVsFakeServer.FakeExtraPrice), TeamVsText.ExtraTag,
                    false, () => OnExtraClick(TeamVsFakeServer.FakeExtraPrice, BuyFakeExtra));
                return;
            }

            // 商品與價位皆取自 store 表；表上沒有可用商品時不出現額外場入口。
            StoreClass ticket = TeamVsShop.FindTicket();
            if (ticket == null) return;

            // The lambda captures this ticket, so the price shown and the item bought come from
            // the same store row.
            AddEntry(TeamVsText.Extra(ticket.ITEM_PRICE), TeamVsText.ExtraTag,
                false, () => OnExtraClick(ticket.ITEM_PRICE,
                    callback => TeamVsShop.Buy(ticket, callback)));
        }

        private void RenderWeeks(TeamVsInfo info)
        {
            TeamVsWeek current = info.CurrentWeek;
            // The average block covers only the running week and is hidden once the season is
            // over. CurrentWeek falls back to the last week when every week is finished.
            if (current != null && !info.SeasonFinished)
            {
                AddHeader(TeamVsText.WeekAverage);
                AddHeader(AverageLine(current));
            }

            if (info.Weeks.Count > 0)
            {
                AddHeader(TeamVsText.Weeks);
                foreach (TeamVsWeek week in info.Weeks)
                    AddHeader(WeekLine(info, week));
            }

            if (info.SeasonFinished)
                AddHeader(TeamVsText.SeasonResult(info.SeasonWinnerTeam));
        }

        private static string AverageLine(TeamVsWeek week)
        {
            // Both averages come from the same week snapshot. AverageOf divides by 100, so a
            // stored 5857 is passed on as 58.57.
            return TeamVsText.TeamAverage(TeamVsTeam.Red, week.AverageOf(TeamVsTeam.Red))
                + WEEK_SEPARATOR
                + TeamVsText.TeamAverage(TeamVsTeam.White, week.AverageOf(TeamVsTeam.White));
        }

        private static string WeekLine(TeamVsInfo info, TeamVsWeek week)
        {
            // An unfinished week is always shown as ongoing, whatever Winner holds. A finished
            // week whose winner maps to None, such as an empty or unknown string, shows as a tie.
            string state = !week.Finished
                ? TeamVsText.WeekOngoing
                : week.WinnerTeam == TeamVsTeam.None
                    ? TeamVsText.WeekTie
                    : TeamVsText.WeekWin(week.WinnerTeam);

            string line = TeamVsText.Week(week.Week) + TEXT_GAP + AverageLine(week) + TEXT_GAP + state;

            // The joined marker is added only when ParticipatedWeeks holds true for this week
            // number.
            return info.HasParticipated(week.Week)
                ? line + TEXT_GAP + TeamVsText.WeekJoined
                : line;
        }

        /// <summary>
        /// TEAM_VS 任務表列。「紅白季末結果」列只在有狀態且屬於自己隊伍與結果時顯示，
        /// 判定見 TeamVsDefine.IsMyResultRow。
        /// </summary>
        private void RenderMissions(TeamVsInfo info)
        {
            // && binds tighter than ||, so every non-result row passes. A result row passes only
            // when info exists and IsMyResultRow accepts it, so with info null all result rows are
            // dropped.
            System.Collections.Generic.List<SeasonMissionClass> missions
                = Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId).FindAll(
                    mission => mission.CONDITION != TeamVsDefine.ConditionResult
                        || info != null && TeamVsDefine.IsMyResultRow(mission.CONDITION_PARAM,
                            info.MyTeam, info.SeasonFinished, info.SeasonWinnerTeam));

            if (missions.Count == 0) return;

            AddHeader(TeamVsText.Rewards);
            foreach (SeasonMissionClass mission in missions)
                AddMission(mission);
        }

        #endregion

        #region 請求

        private void RequestInfo()
        {
            // The flag is set before sending because the fake Query publishes synchronously.
            // OnCacheChanged or OnInfoFailed runs inside this call and must see the flag. Setting
            // it afterwards would leave it stuck true after a reply had already arrived.
            _requestingInfo = true;
            if (TeamVsFakeServer.Enabled)
                TeamVsFakeServer.Query(EventId);
            else
                Singleton<ClientSend>.Inst.SeasonactivityTeamvsinfo(EventId);
        }

        private void OnJoinClick()
        {
            TeamVsInfo info = Singleton<TeamVsCache>.Inst.Get(EventId);
            // Reads the cache again instead of trusting the drawn entry, since the data may have
            // changed after Render.
            if (info == null || info.IsJoined) return;

            // 前置條件未達成：顯示原因，不送請求。
            if (!info.TeamEligible)
            {
                ShowToast(TeamVsText.JoinLocked);
                return;
            }

            // Blocks a second join while the first is unanswered. OnCacheChanged, OnJoinFailed or
            // a reconnect clears the flag.
            if (_joining) return;

            // Set before sending for the same reason as in RequestInfo: a fake join or its failure
            // is handled inside the call and must find _joining true.
            _joining = true;
            if (TeamVsFakeServer.Enabled)
                TeamVsFakeServer.Join(EventId);
            else
                Singleton<ClientSend>.Inst.SeasonactivityTeamvsjoin(EventId);
        }

        #endregion

        #region 額外場次

        private void OnExtraClick(int price, Action<Action<bool>> buy)
        {
            // Only one purchase may wait in TeamVsShop at a time, and taps during that window are
            // ignored.
            if (TeamVsShop.IsBuying) return;

            CanvasMessageBox box = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (box == null) return;

            // Forget starts the dialog without awaiting it, so the click handler returns at once.
            ConfirmExtraAsync(box, price, buy).Forget();
        }

        private async Cysharp.Threading.Tasks.UniTaskVoid ConfirmExtraAsync(
            CanvasMessageBox box, int price, Action<Action<bool>> buy)
        {
            MessageBox.BoxResult result = await box.ShowSubmitWindowResult(
                string.Empty, TeamVsText.ExtraConfirm(price),
                TeamVsText.Cancel, TeamVsText.Confirm,
                true, false, false);

            // After the await the page may have been destroyed or hidden, so its state is checked
            // again before buying.
            if (result != MessageBox.BoxResult.Confirm
                || this == null || !IsShow)
                return;

            // EventId is captured so that a purchase reply arriving after the page switched to
            // another event does nothing.
            int eventId = EventId;
            buy?.Invoke(ok =>
            {
                if (this == null || !IsShow || EventId != eventId) return;
                // A failed purchase shows no toast but still refreshes the info.
                if (ok) ShowToast(TeamVsText.ExtraDone);
                RequestInfo(); // 同步後端 TodayLimit / ExtraCount
            });
        }

        private void BuyFakeExtra(Action<bool> callback)
        {
            // BuyExtra returns false when the fake state fails CanBuyExtra. The callback runs
            // before this method returns.
            callback?.Invoke(TeamVsFakeServer.BuyExtra(EventId));
        }

        #endregion

        #region 快取事件

        private void SubscribeCache(bool subscribe)
        {
            if (subscribe == _subscribedCache) return;

            _subscribedCache = subscribe;
            if (subscribe)
            {
                Singleton<TeamVsCache>.Inst.OnChanged += OnCacheChanged;
                Singleton<TeamVsCache>.Inst.OnJoinFailed += OnJoinFailed;
                Singleton<TeamVsCache>.Inst.OnInfoFailed += OnInfoFailed;
            }
            else
            {
                Singleton<TeamVsCache>.Inst.OnChanged -= OnCacheChanged;
                Singleton<TeamVsCache>.Inst.OnJoinFailed -= OnJoinFailed;
                Singleton<TeamVsCache>.Inst.OnInfoFailed -= OnInfoFailed;
            }
        }

        private void OnCacheChanged(TeamVsInfo info)
        {
            // Updates for other events also pass through the shared cache and are ignored here.
            if (this == null || !IsShow || info.EventID != EventId) return;

            _requestingInfo = false;
            _infoFailed = false; // info 包成功到達
            // The join presentation plays only for a reply that follows this page's own join
            // request and shows a team. Other updates just reload.
            if (_joining && info.IsJoined)
            {
                _joining = false;
                PlayJoinPresentation(info.MyTeam);
            }

            Reload();
        }

        private void OnJoinFailed(string error)
        {
            // Failures that arrive when this page has no join in flight are ignored.
            if (this == null || !IsShow || !_joining) return;

            _joining = false;
            ShowToast(TeamVsText.JoinFailed);
        }

        private void OnInfoFailed(string error)
        {
            // A failure is shown only while this page's request is outstanding, so an unrelated
            // failure shows no toast.
            if (this == null || !IsShow || !_requestingInfo) return;

            _requestingInfo = false;
            ShowToast(TXT_LOAD_FAIL);

            // 有快取不蓋掉；_infoFailed 讓 Render 不出載入提示。
            if (Singleton<TeamVsCache>.Inst.Get(EventId) != null) return;
            _infoFailed = true;
            Reload();
        }

        /// <summary>入隊成功提示：顯示隊名與入隊標語。</summary>
        private void PlayJoinPresentation(TeamVsTeam team)
        {
            ShowHint(TeamVsText.TeamName(team), TeamVsText.Joined(team));
        }

        #endregion
    }
}
