/*
 * Shared theme-season logic used by several pages. It counts calendar days to a deadline, builds
 * the main-event schedule rows with their states, and picks which event "play now" targets. It
 * also loads each event's claimable flag, either from server state or by evaluating a loaded
 * reply, and decides the pass red dot. OpenEvent checks that the event is supported, plays a
 * first-time story through Service, then opens the page matching TEMPLATE_TYPE. Service is a
 * static, replaceable dependency. The local default keeps story-read flags in PlayerPrefs and
 * returns a fixed pass.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>主題季的常用工具：活動入口（首見劇情、打開對應活動頁）實作只寫一份。
    /// Service 未被覆寫時走 FakeService</summary>
    public static class ThemeSeasonPlatform
    {
        /// <summary>
        /// BuildSchedule and PlayStoryIfFirst both read IsStoryRead from here, so replacing it
        /// changes both the New state and story playback.
        /// </summary>
        public static IThemeSeasonPlatformService Service { get; set; } = new ThemeSeasonPlatformFakeService();

        public const int COIN_VOID_NOTICE_DAYS = 7;

        public static string TXT_NEED_UPDATE => ThemeSeasonEvents.Msg(7051, "請更新版本");

        public static int DaysUntil(long endMs, long nowMs)
        {
            // No end time, or an end already reached, counts as 0 days.
            if (endMs <= 0L || nowMs >= endMs)
            {
                return 0;
            }
            // Compares calendar dates, not elapsed time, and returns at least 1 while the end is
            // still ahead, e.g. now 23:00 and end 00:30 the next day gives 1; an end later the
            // same day also gives 1.
            return Math.Max(1, (SeasonTime.DateOf(endMs).Date - SeasonTime.DateOf(nowMs).Date).Days);
        }

        /// <summary>季結束前幾天要顯示通知。已結束時不算</summary>
        public static int CoinVoidDays(SeasonClass season, long nowMs)
        {
            if (season == null)
            {
                return 0;
            }
            int days = DaysUntil(season.END_TIME, nowMs);
            // Only the last seven days before the end produce a notice, e.g. 8 days left gives 0
            // and 7 gives 7.
            return days > 0 && days <= COIN_VOID_NOTICE_DAYS ? days : 0;
        }

        /// <summary>主線活動一列一列；HasRedDot 由 hasRedDot 標（沒給就是無）</summary>
        public static List<ThemeScheduleEntry> BuildSchedule(SeasonClass season, long nowMs, Func<int, bool> hasRedDot)
        {
            List<ThemeScheduleEntry> entries = new List<ThemeScheduleEntry>();
            if (season == null)
            {
                return entries;
            }
            foreach (SeasonEventClass row in Singleton<SeasonEventTable>.Inst.GetMainEvents(season.SEASON_ID))
            {
                // A null hasRedDot leaves every row without a red dot.
                ThemeScheduleEntry entry = new ThemeScheduleEntry
                {
                    Event = row,
                    HasRedDot = hasRedDot != null && hasRedDot(row.EVENT_ID)
                };
                // States are tested in this order and the first match wins: Locked, then Ended,
                // New (story unread), Featured, Open.
                if (nowMs < row.OPEN_TIME)
                {
                    entry.State = ThemeScheduleState.Locked;
                    // Days until opening; a locked row with a future OPEN_TIME gets at least 1.
                    entry.Days = DaysUntil(row.OPEN_TIME, nowMs);
                    // 沒開就不可能領；殘留紅點不該印鎖定項
                    entry.HasRedDot = false;
                }
                else if (row.END_TIME > 0L && nowMs >= row.END_TIME)
                {
                    // 結束：沒紅點就整列藏；有紅點才印結束列讓人進去領
                    if (!entry.HasRedDot)
                    {
                        // An ended event with nothing to claim is dropped from the schedule
                        // entirely.
                        continue;
                    }
                    entry.State = ThemeScheduleState.Ended;
                }
                else if (!string.IsNullOrEmpty(row.STORY_KEY) && !Service.IsStoryRead(row.STORY_KEY))
                {
                    // An unread story takes precedence over Featured, so such a row is New even
                    // while it is featured.
                    entry.State = ThemeScheduleState.New;
                }
                else if (Singleton<SeasonEventTable>.Inst.IsFeatured(row, nowMs))
                {
                    entry.State = ThemeScheduleState.Featured;
                    // For featured rows, Days counts to the end of the feature window, not to the
                    // event end.
                    entry.Days = DaysUntil(Singleton<SeasonEventTable>.Inst.GetFeatureEnd(row), nowMs);
                }
                else
                {
                    entry.State = ThemeScheduleState.Open;
                }
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>「立刻遊玩」要導到哪。優先序：開放中的精選 → 有紅點 → 進行中；鎖定與不支援的略過，各取最晚開放者</summary>
        public static ThemeScheduleEntry PickGo(List<ThemeScheduleEntry> entries, long nowMs)
        {
            ThemeScheduleEntry featured = null;
            ThemeScheduleEntry redDot = null;
            ThemeScheduleEntry ongoing = null;
            foreach (ThemeScheduleEntry entry in entries)
            {
                // Locked rows and rows this build cannot open are never targets.
                if (entry.State == ThemeScheduleState.Locked || !IsEventSupported(entry.Event))
                {
                    continue;
                }
                // IsFeatured is checked again because a featured event may carry the New state.
                if (entry.State != ThemeScheduleState.Ended
                    && Singleton<SeasonEventTable>.Inst.IsFeatured(entry.Event, nowMs)
                    && IsLater(entry, featured))
                {
                    featured = entry;
                }
                // Red-dot candidates may be ended events, which still have rewards to claim.
                if (entry.HasRedDot && IsLater(entry, redDot))
                {
                    redDot = entry;
                }
                if (entry.State != ThemeScheduleState.Ended && IsLater(entry, ongoing))
                {
                    ongoing = entry;
                }
            }
            // Priority: featured, then red dot, then any non-ended row; null when no row
            // qualifies.
            return featured ?? redDot ?? ongoing;
        }

        /// <summary>鎖定中的活動最近還有幾天開放。沒有則 0</summary>
        public static int DaysUntilFirstOpen(List<ThemeScheduleEntry> entries)
        {
            // 0 is both the "none" result and the sentinel for "no minimum yet".
            int min = 0;
            foreach (ThemeScheduleEntry entry in entries)
            {
                if (entry.State == ThemeScheduleState.Locked && IsEventSupported(entry.Event)
                    && (min == 0 || entry.Days < min))
                {
                    min = entry.Days;
                }
            }
            return min;
        }

        private static bool IsLater(ThemeScheduleEntry entry, ThemeScheduleEntry current)
        {
            // Uses >=, so with equal OPEN_TIME the row later in the list replaces the earlier one.
            return current == null || entry.Event.OPEN_TIME >= current.Event.OPEN_TIME;
        }

        /// <summary>季內已開放的活動各自「有沒有可領」（EVENT_ID→有無）</summary>
        public static void LoadRedDots(SeasonClass season, Action<Dictionary<int, bool>> callback)
        {
            // With no season, the callback gets an empty map right away.
            Dictionary<int, bool> result = new Dictionary<int, bool>();
            if (season == null)
            {
                callback?.Invoke(result);
                return;
            }
            long now = SeasonTime.NowMs();
            LoadEventRedDots(
                Singleton<SeasonEventTable>.Inst.FindBySeason(season.SEASON_ID)
                    .FindAll(row => !row.IsSeasonRow && now >= row.OPEN_TIME),
                callback);
        }

        /// <summary>給定活動的「有沒有可領」：伺服器版先刷新可領再讀，否則直接讀</summary>
        public static void LoadEventRedDots(List<SeasonEventClass> rows, Action<Dictionary<int, bool>> callback)
        {
            // In server mode the claimable state is refreshed before any row is read.
            if (ThemeSeasonNet.IsActive)
            {
                ThemeSeasonNet.RefreshClaimable(() => CollectEventRedDots(rows, callback));
                return;
            }
            CollectEventRedDots(rows, callback);
        }

        private static void CollectEventRedDots(List<SeasonEventClass> rows, Action<Dictionary<int, bool>> callback)
        {
            Dictionary<int, bool> result = new Dictionary<int, bool>();
            // Counts down one per row reply; the callback fires once all rows have reported, or at
            // once for an empty list.
            int pending = rows.Count;
            if (pending == 0)
            {
                callback?.Invoke(result);
                return;
            }
            foreach (SeasonEventClass row in rows)
            {
                // Copied per iteration so each reply writes under its own event id; duplicate ids
                // overwrite the same key.
                int eventId = row.EVENT_ID;
                LoadEventRedDot(row, value =>
                {
                    result[eventId] = value;
                    if (--pending == 0)
                    {
                        callback?.Invoke(result);
                    }
                });
            }
        }

        public static void LoadEventRedDot(SeasonEventClass row, Action<bool> callback)
        {
            if (row == null)
            {
                // A null row counts as nothing to claim.
                callback?.Invoke(false);
                return;
            }
            int eventId = row.EVENT_ID;
            bool isServerPlay = ThemeSeasonNet.IsActive;
            // 迷你遊戲有兩面可領：伺服器的可領與關卡記錄的紅點
            if (row.TEMPLATE_TYPE == "MINIGAME")
            {
                // The server flag is read now, before the asynchronous record load; outside server
                // mode it is false.
                bool claimableLevels = isServerPlay && ThemeSeasonNet.IsEventClaimable(eventId);
                // Null records leave only the server flag to decide.
                ThemeMiniGameFrame.Service.LoadRecords(eventId, records => callback?.Invoke(
                    claimableLevels || (records != null && ThemeMiniGameFrame.HasRedDot(eventId, records, SeasonTime.NowMs())))
                );
                return;
            }
            bool isTeamVs = row.TEMPLATE_TYPE == "TEAM_VS";
            if (isServerPlay)
            {
                // TEAM_VS 另看報名紅點
                callback?.Invoke(
                    ThemeSeasonNet.IsEventClaimable(eventId)
                    || (isTeamVs && Singleton<TeamVsCache>.Inst.HasJoinRedDot(eventId))
                );
                return;
            }
            // Local mode loads the event reply and checks its missions through HasClaimable.
            ThemeSeasonEvents.Service.Load(eventId, reply => callback?.Invoke(
                HasClaimable(eventId, reply) || (isTeamVs && Singleton<TeamVsCache>.Inst.HasJoinRedDot(eventId))));
        }

        /// <summary>季通行證的紅點：伺服器版看門票與季行的可領，否則看 pass.HasClaimable</summary>
        public static bool HasPassRedDot(SeasonClass season, ThemeSeasonPassInfo pass)
        {
            if (!ThemeSeasonNet.IsActive)
            {
                // The pass argument is read only outside server mode; server mode checks the
                // ticket and the season's own event row.
                return pass.HasClaimable;
            }
            SeasonEventClass row = Singleton<SeasonEventTable>.Inst.FindSeasonRow(season.SEASON_ID);
            return ThemeSeasonNet.IsPassTicketClaimable(season.PASS_TICKET_ID)
                   || (row != null && ThemeSeasonNet.IsEventClaimable(row.EVENT_ID));
        }

        /// <summary>門票 → 季行。僅伺服器版且門票 ID 為正數時才有；其餘 null</summary>
        public static SeasonEventClass FindPassSeasonRow(int passTicketId)
        {
            if (passTicketId <= 0 || !ThemeSeasonNet.IsActive)
            {
                return null;
            }
            // The first season whose PASS_TICKET_ID matches is used.
            SeasonClass season = Singleton<SeasonTable>.Inst.GetAll().Find(row => row.PASS_TICKET_ID == passTicketId);
            return season == null ? null : Singleton<SeasonEventTable>.Inst.FindSeasonRow(season.SEASON_ID);
        }

        /// <summary>看一份回傳是不是有任何任務可領</summary>
        public static bool HasClaimable(int eventId, ThemeSeasonEventReply reply)
        {
            // A missing or failed reply counts as nothing to claim.
            if (reply == null || !reply.Ok)
            {
                return false;
            }
            long now = SeasonTime.NowMs();
            foreach (SeasonMissionClass mission in Singleton<SeasonMissionTable>.Inst.GetByEvent(eventId, false))
            {
                // Returns on the first mission evaluated as Claimable; the rest are not checked.
                if (ThemeSeasonEvents.Evaluate(mission, ThemeSeasonEvents.GetProgress(reply, mission.EVENT_MISSION_ID), reply.IsClubMember, now) == SeasonMissionState.Claimable)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>不認得這個 TEMPLATE_TYPE（或迷你遊戲解析不出類型）就不支援</summary>
        public static bool IsEventSupported(SeasonEventClass row)
        {
            // A MINIGAME row also needs a resolvable mini-game type, not just a known template.
            return SeasonTemplateType.IsKnown(row.TEMPLATE_TYPE)
                   && (row.TEMPLATE_TYPE != "MINIGAME"
                       || ThemeMiniGameFrame.ResolveType(row) != ThemeMiniGameType.None);
        }

        /// <summary>點進活動：不支援就 toast 請更新；否則首見劇情先播再打開</summary>
        public static void OpenEvent(SeasonEventClass row, Action onClose, Action<string> toast)
        {
            if (row == null)
            {
                return;
            }
            if (!IsEventSupported(row))
            {
                // Unsupported events show the update toast and do not invoke onClose.
                toast?.Invoke(TXT_NEED_UPDATE);
                return;
            }
            // The story (when unread) runs first, then Dispatch opens the event page.
            PlayStoryIfFirst(row.STORY_KEY, () => Dispatch(row, onClose));
        }

        /// <summary>首見劇情：沒劇情/已讀直接 then；否則播劇情後 then</summary>
        public static void PlayStoryIfFirst(string storyKey, Action then)
        {
            if (string.IsNullOrEmpty(storyKey) || Service.IsStoryRead(storyKey))
            {
                then?.Invoke();
                return;
            }
            // then is passed to the story player to run after playback.
            CanvasThemeStory.Play(storyKey, then);
        }

        /// <summary>此刻首頁卡用的 BG key：有覆寫活動就用那檔；否則季的 MAIN_VISUAL</summary>
        public static string HomeBgKey(SeasonClass season, long now)
        {
            if (season == null)
            {
                return null;
            }
            SeasonEventClass visual = Singleton<SeasonEventTable>.Inst.GetHomeBgOverride(season.SEASON_ID, now);
            // An active override uses its HOME_BG_OVERRIDE; otherwise the season's MAIN_VISUAL is
            // used.
            return visual != null ? visual.HOME_BG_OVERRIDE : season.MAIN_VISUAL;
        }

        /// <summary>依 TEMPLATE_TYPE 打開對應的活動頁；不認得的直接 onClose</summary>
        private static void Dispatch(SeasonEventClass row, Action onClose)
        {
            int eventId = row.EVENT_ID;
            switch (row.TEMPLATE_TYPE)
            {
                case "MINIGAME":
                    CanvasThemeMiniGameSelect.Open(eventId, onClose);
                    break;
                case "EVENT_MILESTONE":
                    CanvasThemeMilestone.Open(eventId, onClose);
                    break;
                case "CHALLENGE_CARD":
                    CanvasThemeChallengeCard.Open(eventId, onClose);
                    break;
                case "FESTIVAL_TASK":
                    CanvasThemeFestival.Open(eventId, onClose);
                    break;
                case "TASK_LIST":
                    CanvasThemeTaskList.Open(eventId, onClose);
                    break;
                case "LOGIN_BONUS":
                    CanvasThemeLoginBonus.Open(eventId, onClose);
                    break;
                case "RELAY":
                    CanvasSeasonRelay.Open(eventId, onClose);
                    break;
                case "TEAM_VS":
                    CanvasSeasonTeamVs.Open(eventId, onClose);
                    break;
                case "DICE_MAP":
                    CanvasSeasonDiceMap.Open(eventId, onClose);
                    break;
                default:
                    // Unknown template types close straight away so the caller's onClose still
                    // runs.
                    onClose?.Invoke();
                    break;
            }
        }
    }

    /// <summary>本機版服務：已讀存 PlayerPrefs 旗標、通行證固定 30 級（每級 1000 點）</summary>
    public class ThemeSeasonPlatformFakeService : IThemeSeasonPlatformService
    {
        private const string PREFS_PREFIX = "ThemeSeasonPlatformFake";
        private const int FAKE_PASS_MAX_LEVEL = 30;
        private const int FAKE_PASS_EXP_PER_LEVEL = 1000;

        public bool IsStoryRead(string storyKey)
        {
            // A stored 1 means read; an empty key is never read.
            return !string.IsNullOrEmpty(storyKey) && UnityEngine.PlayerPrefs.GetInt(StoryKey(storyKey), 0) == 1;
        }

        public void MarkStoryRead(string storyKey, Action callback)
        {
            if (!string.IsNullOrEmpty(storyKey))
            {
                UnityEngine.PlayerPrefs.SetInt(StoryKey(storyKey), 1);
                // Saved at once so the read flag survives an abrupt quit.
                UnityEngine.PlayerPrefs.Save();
            }
            callback?.Invoke();
        }

        public void LoadPass(int seasonId, Action<ThemeSeasonPassInfo> callback)
        {
            // Returns a fresh pass object each time, with only MaxLevel and ExpPerLevel set.
            callback?.Invoke(new ThemeSeasonPassInfo { MaxLevel = FAKE_PASS_MAX_LEVEL, ExpPerLevel = FAKE_PASS_EXP_PER_LEVEL });
        }

        /// <summary>
        /// Deletes the read flag of every row's story and of the season's extra story, so they all
        /// play again.
        /// </summary>
        public void ClearStoryRecords(IEnumerable<SeasonEventClass> rows, SeasonClass season = null)
        {
            foreach (SeasonEventClass row in rows)
            {
                if (!string.IsNullOrEmpty(row.STORY_KEY))
                {
                    UnityEngine.PlayerPrefs.DeleteKey(StoryKey(row.STORY_KEY));
                }
            }
            if (!string.IsNullOrEmpty(season?.EXTRA_STORY_KEY))
            {
                UnityEngine.PlayerPrefs.DeleteKey(StoryKey(season.EXTRA_STORY_KEY));
            }
            UnityEngine.PlayerPrefs.Save();
        }

        private static string StoryKey(string storyKey)
        {
            // E.g. storyKey "intro" becomes "ThemeSeasonPlatformFake_story_intro".
            return PREFS_PREFIX + "_story_" + storyKey;
        }
    }
}
