/*
 * Festival task page with two modes chosen by EventId: 0 or below lists the current season's
 * festivals, and a positive id shows that festival's missions. When the page is opened on the
 * list, it loads each festival's claimable flag asynchronously, and Back from a festival returns
 * to the list. ThemeFestivalEntry.GetEntries decides which festivals appear and in what state:
 * preview, open, or ended but still claimable. Picking a listed festival calls SwitchEvent, which
 * moves to task mode. A developer button exists only in task mode.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 節慶任務頁：沒帶 EventId 時列出當季節慶，帶了就顯示該節慶的任務
    /// </summary>
    public class CanvasThemeFestival : ThemeSeasonPageBase
    {
        public const string ADDRESS = "Cav_ThemeFestival.prefab";

        /// <summary>
        /// Arguments: title, current count, target count, joined by full-width separators.
        /// </summary>
        private const string TXT_COUNTER = "{0}　{1}／{2}";
        /// <summary>
        /// Developer-only strings are literals and do not go through ThemeSeasonEvents.Msg.
        /// </summary>
        private const string TXT_DEV_ACTION = "DEV 做一次今天的";
        private const string TXT_DEV_ADDED = "已 +1";
        private const string TXT_DEV_NOT_ADDED = "今天已算過（或活動未開放）";

        /// <summary>從列表進來（沒帶 EventId）才有「回節慶列表」的那層</summary>
        private bool _fromList;
        /// <summary>
        /// EVENT_ID to claimable flag; an id with no key counts as not claimable, so the list
        /// renders without marks until loading finishes.
        /// </summary>
        private Dictionary<int, bool> _claimable = new Dictionary<int, bool>();

        private static string TXT_TITLE => ThemeSeasonEvents.Msg(41301, "節慶");
        private static string TXT_LIST_INFO => ThemeSeasonEvents.Msg(41304, "節慶開始前 3 天起預告（不預告下一季、彩蛋檔不預告）\n結束後還有獎沒領，入口留到季末");
        private static string TXT_NO_SEASON => ThemeSeasonEvents.Msg(41302, "目前沒有進行中的主題季");
        private static string TXT_NO_FESTIVAL => ThemeSeasonEvents.Msg(41303, "目前沒有節慶");
        private static string TXT_PREVIEW => ThemeSeasonEvents.Msg(41305, "{0} 天後開始");
        private static string TXT_PREVIEW_TOAST => ThemeSeasonEvents.Msg(41306, "{0} 天後開始，敬請期待");
        private static string TXT_OPEN => ThemeSeasonEvents.Msg(41307, "進行中・剩 {0} 天");
        private static string TXT_ENDED_CLAIMABLE => ThemeSeasonEvents.Msg(41308, "已結束・還有獎勵可領");
        private static string TXT_TASK_INFO => ThemeSeasonEvents.Msg(41309, "每天做一次就 +1（同一天只算一次）");
        private static string TXT_SINGLE_INFO => ThemeSeasonEvents.Msg(41310, "完成任務領取獎勵");

        public static void Open(int eventId, Action onClose = null)
        {
            OpenPage<CanvasThemeFestival>(ADDRESS, eventId, onClose);
        }

        protected override void OnPageShow()
        {
            // Decided once when the page is shown; SwitchEvent later changes EventId but not this
            // flag.
            _fromList = EventId <= 0;
            if (_fromList)
            {
                LoadClaimables();
            }
        }

        protected override void OnBackClick()
        {
            // Only a page that started on the list and is now inside a festival goes back to the
            // list; that path also refreshes the claimable flags. Any other case uses the base
            // behaviour.
            if (_fromList && EventId > 0)
            {
                SwitchEvent(0);
                LoadClaimables();
                return;
            }
            base.OnBackClick();
        }

        private void LoadClaimables()
        {
            // Cleared first so no stale marks show while the asynchronous load runs.
            _claimable = new Dictionary<int, bool>();
            ThemeSeasonPlatform.LoadEventRedDots(CurrentFestivals(), claimable =>
            {
                // Unity's null check on this: the callback does nothing once the page is
                // destroyed.
                if (this == null)
                {
                    return;
                }
                _claimable = claimable;
                // Reloads only while still in list mode, since task mode never reads this map.
                if (EventId <= 0)
                {
                    Reload();
                }
            });
        }

        /// <summary>本頁只看當期主題季的節慶檔</summary>
        private static List<SeasonEventClass> CurrentFestivals()
        {
            // With no current season the list is empty, so the load reports an empty map.
            SeasonClass season = Singleton<SeasonTable>.Inst.GetCurrent(SeasonTime.NowMs());
            return season == null
                ? new List<SeasonEventClass>()
                : Singleton<SeasonEventTable>.Inst.GetFestivals(season.SEASON_ID);
        }

        protected override void Render()
        {
            if (EventId <= 0)
            {
                RenderList();
                return;
            }
            RenderTasks();
        }

        private void RenderList()
        {
            // One timestamp serves both the season lookup and the entry states, so they agree.
            long now = SeasonTime.NowMs();
            SeasonClass season = Singleton<SeasonTable>.Inst.GetCurrent(now);
            if (season == null)
            {
                SetHeader(TXT_TITLE, TXT_NO_SEASON, "");
                return;
            }
            List<ThemeFestivalEntry> entries = ThemeFestivalEntry.GetEntries(season, now,
                eventId => _claimable.TryGetValue(eventId, out bool claimable) && claimable);
            SetHeader(TXT_TITLE, entries.Count > 0 ? TXT_LIST_INFO : TXT_NO_FESTIVAL, "");
            foreach (ThemeFestivalEntry entry in entries)
            {
                int eventId = entry.Event.EVENT_ID;
                // Preview entries never show the claimable mark, even if the map holds true for
                // them.
                bool claimable = entry.State != ThemeFestivalEntryState.Preview
                                 && _claimable.TryGetValue(eventId, out bool has) && has;
                int days = entry.Days;
                AddEntry(ThemeSeasonEvents.EventName(entry.Event), EntryTag(entry), claimable,
                    () =>
                    {
                        // A preview entry only shows a toast with its day count; other states
                        // switch the page to that festival's tasks.
                        if (entry.State == ThemeFestivalEntryState.Preview)
                        {
                            ShowToast(string.Format(TXT_PREVIEW_TOAST, days));
                            return;
                        }
                        SwitchEvent(eventId);
                    });
            }
        }

        private void RenderTasks()
        {
            // If the event row is missing, the generic festival title is used.
            SeasonEventClass row = Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            string title = row != null ? ThemeSeasonEvents.EventName(row) : TXT_TITLE;
            List<SeasonMissionClass> missions = Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId, false);
            // With several missions the shared counter uses the highest progress and the highest
            // target, e.g. targets 3, 5, 7 with progress 4, 4, 4 give 4／7, a bar at 0.571, and
            // briefs "3", "5", "7" joined by wide spaces.
            if (missions.Count > 1)
            {
                // 多任務：計數 = 各任務中最高者
                int current = 0;
                int target = 0;
                System.Text.StringBuilder targetBriefs = new System.Text.StringBuilder();
                foreach (SeasonMissionClass mission in missions)
                {
                    current = Math.Max(current, ThemeSeasonEvents.GetProgress(Reply, mission.EVENT_MISSION_ID).Progress);
                    target = Math.Max(target, mission.ACHIEVED_QUANTITY);
                    targetBriefs.Append(targetBriefs.Length > 0 ? "　　　　" : string.Empty).Append(mission.ACHIEVED_QUANTITY);
                }
                // Clamped so the counter never shows more than the target and the bar stays at or
                // below 1.
                current = Math.Min(current, target);
                SetHeader(title, TXT_TASK_INFO, string.Format("{0}／{1}", current, target));
                AddBar(string.Format(TXT_COUNTER, title, current, target),
                    target > 0 ? (float)current / target : 0f, targetBriefs.ToString());
            }
            else
            {
                // One mission, or none, gets a plain header with no counter bar.
                SetHeader(title, TXT_SINGLE_INFO, "");
            }
            // Every mission gets its own row in both branches.
            foreach (SeasonMissionClass mission in missions)
            {
                AddMission(mission);
            }
        }

        private static string EntryTag(ThemeFestivalEntry entry)
        {
            switch (entry.State)
            {
                case ThemeFestivalEntryState.Preview:
                    return string.Format(TXT_PREVIEW, entry.Days);
                case ThemeFestivalEntryState.Open:
                    return string.Format(TXT_OPEN, entry.Days);
                // Covers EndedClaimable, the only other state GetEntries produces.
                default:
                    return TXT_ENDED_CLAIMABLE;
            }
        }

        protected override void AddDevButtons(Action<string, Action> add)
        {
            // List mode has no single festival to simulate, so it adds no button.
            if (EventId <= 0)
            {
                return;
            }
            add(TXT_DEV_ACTION, () =>
            {
                // Toasts whether the simulated action counted, then reloads to show the new
                // progress.
                ShowToast(FakeService.SimulateFestivalAction(EventId) ? TXT_DEV_ADDED : TXT_DEV_NOT_ADDED);
                Reload();
            });
        }
    }

    /// <summary>節慶任務頁列表的一列</summary>
    public class ThemeFestivalEntry
    {
        /// <summary>
        /// A festival is previewed when it starts at most this many days from now.
        /// </summary>
        public const int PREVIEW_DAYS = 3;

        public SeasonEventClass Event;
        public ThemeFestivalEntryState State;
        /// <summary>
        /// Preview: days until opening; Open: days until the end; EndedClaimable: 0.
        /// </summary>
        public int Days;

        /// <summary>
        /// 列表：開始前 PREVIEW_DAYS 天內預告「x 天後開始」；開放中顯示剩餘天數；
        /// 結束後季還在進行且「有可領」才顯示。只列開始時間落在本季內的節慶。
        /// hasClaimable：依 EVENT_ID 查可領（沒給視為無）
        /// </summary>
        public static List<ThemeFestivalEntry> GetEntries(SeasonClass season, long now, Func<int, bool> hasClaimable)
        {
            List<ThemeFestivalEntry> result = new List<ThemeFestivalEntry>();
            if (season == null)
            {
                return result;
            }
            foreach (SeasonEventClass festival in Singleton<SeasonEventTable>.Inst.GetFestivals(season.SEASON_ID))
            {
                // Festivals whose start time falls outside the season window are skipped in every
                // state.
                if (!IsInSeason(festival, season))
                {
                    continue;
                }
                if (now < festival.OPEN_TIME)
                {
                    // Difference of the DateOf values, cast to int, which truncates toward zero,
                    // e.g. 2.6 days becomes 2. Festivals with a home override are never previewed.
                    int days = (int)(SeasonTime.DateOf(festival.OPEN_TIME) - SeasonTime.DateOf(now)).TotalDays;
                    // 有首頁覆寫的節慶不走預告
                    if (!festival.HasHomeOverride && days <= PREVIEW_DAYS)
                    {
                        result.Add(new ThemeFestivalEntry { Event = festival, State = ThemeFestivalEntryState.Preview, Days = days });
                    }
                }
                else if (festival.IsOpen(now))
                {
                    // An END_TIME of 0 or below means no end, which shows as 0 days left.
                    int days = festival.END_TIME > 0 ? (int)(SeasonTime.DateOf(festival.END_TIME) - SeasonTime.DateOf(now)).TotalDays : 0;
                    result.Add(new ThemeFestivalEntry { Event = festival, State = ThemeFestivalEntryState.Open, Days = days });
                }
                else if (season.IsActive(now) && hasClaimable != null && hasClaimable(festival.EVENT_ID))
                {
                    // Ended festivals appear only while the season is still active and
                    // hasClaimable is given and returns true; a null predicate hides them all.
                    result.Add(new ThemeFestivalEntry { Event = festival, State = ThemeFestivalEntryState.EndedClaimable });
                }
            }
            return result;
        }

        private static bool IsInSeason(SeasonEventClass festival, SeasonClass season)
        {
            // Rule: START_TIME <= OPEN_TIME < END_TIME, where an END_TIME of 0 or below leaves the
            // season open-ended.
            if (festival.OPEN_TIME < season.START_TIME)
            {
                return false;
            }
            return season.END_TIME <= 0 || festival.OPEN_TIME < season.END_TIME;
        }
    }
}
