/*
 * Simulates the theme-season event backend on the device, keeping all state in PlayerPrefs. Each
 * mission stores its progress, today's count, the day index that count belongs to, a claim flag
 * and a claim day. Each event's milestone stores personal points, today's points, a day index and
 * per-source use counts. Load and Claim answer synchronously through their callbacks, and the
 * Simulate methods and MarkLogin push gains through Add, which applies completion caps,
 * distinct-day counting and daily limits. Day changes are not driven by a timer: reads compare the
 * stored day with Today and treat older data as reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 戰季事件（主題活動）用的「假資料」後端。
    /// 狀態全放 PlayerPrefs，關 App 不會掉。
    /// </summary>
    public class ThemeSeasonFakeService : IThemeSeasonEventService
    {
        /// <summary>
        /// Mission keys take the form prefix_missionId_field and milestone keys take the form
        /// prefix_ms_eventId_field, so every value this service writes starts with this prefix.
        /// </summary>
        const string PREFS_PREFIX = "ThemeSeasonFake"; // PlayerPrefs.DeleteAll 會把這套清掉

        /// <summary>
        /// Per-mission fields: total progress, the count added on the stored day, that day index,
        /// the claim flag and the day of the claim. The claim day is what lets daily-reset missions
        /// become claimable again.
        /// </summary>
        const string FIELD_PROGRESS = "prog";
        const string FIELD_TODAY    = "today";
        const string FIELD_DAY      = "day";
        const string FIELD_CLAIMED  = "claimed";
        const string FIELD_CLAIM_DAY = "claimday";
        const string KEY_CLUB       = "club";

        const string RESULT_LOSE = "敗";
        const string PARAM_PVP   = "PvP";
        const string PARAM_PVE   = "PvE";
        /// <summary>
        /// Grades run from lowest to highest, so IndexOf gives a rank. With threshold "B" (rank 1),
        /// result "C" (rank 0) is rejected and "A" (rank 2) passes.
        /// </summary>
        const string GRADE_ORDER = "CBAS";

        public bool IsClubMember
        {
            get { return PlayerPrefs.GetInt(PREFS_PREFIX + "_" + KEY_CLUB, 1) == 1; }   // 預設先當社員，好測社團區
            // Saved immediately so membership survives a restart even if no other write follows.
            set { PlayerPrefs.SetInt(PREFS_PREFIX + "_" + KEY_CLUB, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public void Load(int eventId, System.Action<ThemeSeasonEventReply> callback)
        {
            var reply = new ThemeSeasonEventReply();
            // An unknown event still invokes the callback, with Error set and Ok left at its
            // default.
            if (SeasonEventTable.Inst.FindByID(eventId) == null) { reply.Error = TXT_NO_EVENT; callback?.Invoke(reply); return; }

            reply.Ok = true;
            reply.IsClubMember = IsClubMember;

            // Runs before the missions are read so that today's login cell already appears as
            // progressed in this same reply.
            MarkLogin(eventId);     // 登入制活動：進來就先把今天那格記進度（同一天只加一次）

            // The milestone is read before the missions because several mission conditions derive
            // their progress from it. Reading it also performs the daily rollover of milestone
            // counters.
            if (EventMilestoneTable.Inst.FindByEvent(eventId) != null)
                reply.Milestone = ReadMilestone(eventId);

            foreach (var mission in SeasonMissionTable.Inst.GetByEvent(eventId))
                reply.Missions[mission.EVENT_MISSION_ID] = ReadMission(mission, reply.Milestone);

            callback?.Invoke(reply);
        }

        public void Claim(int eventId, int missionId, System.Action<ThemeSeasonClaimReply> callback)
        {
            var reply = new ThemeSeasonClaimReply();
            var row = SeasonMissionTable.Inst.FindByID(missionId);
            // Rejects mission ids that exist but belong to a different event.
            if (row == null || row.EVENT_ID != eventId) { reply.Error = TXT_NO_MISSION; callback?.Invoke(reply); return; }

            // Progress is rebuilt exactly as Load builds it, so derived conditions are judged the
            // same way the list displayed them.
            var milestone = EventMilestoneTable.Inst.FindByEvent(eventId) != null ? ReadMilestone(eventId) : null;
            var progress = ReadMission(row, milestone);
            // Only the Claimable state writes anything; club-locked missions get their own message
            // and every other state gets the generic one.
            var state = ThemeSeasonEvents.Evaluate(row, progress, IsClubMember, SeasonTime.NowMs());

            if (state == SeasonMissionState.ClubLocked)
            {
                reply.Error = TXT_NOT_MEMBER;
            }
            else if (state != SeasonMissionState.Claimable)
            {
                reply.Error = TXT_NOT_CLAIMABLE;
            }
            else
            {
                reply.Ok = true;
                reply.RewardText = ThemeSeasonEvents.RewardText(row);
                SetInt(row.EVENT_MISSION_ID, FIELD_CLAIMED, 1);
                // The claim day is stored alongside the flag; ReadMission clears the claim of a
                // daily-reset mission once the day index moves past it.
                SetInt(row.EVENT_MISSION_ID, FIELD_CLAIM_DAY, Today(row.EVENT_ID));
                PlayerPrefs.Save();
            }
            callback?.Invoke(reply);
        }

        // 假資料自己照戰鬥結果累加。
        // 回傳有進展的主任務 id，畫面可藉此自動展開要看的那一條。
        public List<int> SimulateBattle(bool isPvp, string result)
        {
            var touched = new List<int>();
            // Covers every open event in every season, so one battle can advance missions in
            // several events at once.
            foreach (var ev in OpenEvents(SeasonTime.NowMs()))
            foreach (var row in SeasonMissionTable.Inst.GetByEvent(ev.EVENT_ID))
            {
                int gain = BattleGain(row, isPvp, result);
                // Missions with no battle gain, or whose gain Add clamps to zero (completed or
                // daily limit reached), do not mark their parent.
                if (gain <= 0 || Add(row, gain) <= 0) continue;
                // Each parent id is added once. Missions with a non-positive parent id are
                // ignored.
                if (row.PARENT_MISSION_ID > 0 && !touched.Contains(row.PARENT_MISSION_ID)) touched.Add(row.PARENT_MISSION_ID);
            }
            // A single Save after the loop; Add itself only sets keys.
            PlayerPrefs.Save();
            return touched;
        }

        // 活動頁上的功能：直接掛活動 id，不會誤計別的活動。
        // 計次類任務照常累進度；同一天的重複呼叫由 Add() 的每日上限收掉。
        public bool SimulateFestivalAction(int eventId)
        {
            var ev = SeasonEventTable.Inst.FindByID(eventId);
            if (ev == null || !ev.IsOpen(SeasonTime.NowMs())) return false;

            bool changed = false;
            foreach (var row in SeasonMissionTable.Inst.GetByEvent(eventId, false))
            {
                if (IsClubOnlyBlocked(row)) continue;    // 社員限定：非社員那筆不會動到
                // For example, a story mission with quantity 3 asks for 3 at once, while every
                // other mission asks for 1. Add still clamps the gain to what remains.
                int gain = row.CONDITION == "閱讀劇情" ? row.ACHIEVED_QUANTITY : 1;   // 「閱讀劇情」一次到上限
                // The result is true if at least one mission actually gained.
                changed |= Add(row, gain) > 0;
            }
            PlayerPrefs.Save();
            return changed;
        }

        // 里程：在活動頁觸發一個「來源」。
        // 來源每日次數有上限，個人每日點數有上限；點數拿到上限就不再加。
        public int SimulateMilestoneSource(int eventId, int sourceIndex, out string reason)
        {
            reason = string.Empty;
            var table = EventMilestoneTable.Inst.FindByEvent(eventId);
            var source = table?.Sources.Find(item => item.Index == sourceIndex);
            // A missing milestone table, an unknown source index, and an unknown or closed event
            // all give the same reason.
            if (source == null || !(SeasonEventTable.Inst.FindByID(eventId)?.IsOpen(SeasonTime.NowMs()) ?? false))
                { reason = "活動未開放"; return 0; }
            if (!IsClubMember) { reason = "非社員不計"; return 0; }

            // ReadMilestone rolls the day over first, so the counts and points checked below
            // belong to today.
            var progress = ReadMilestone(eventId);
            progress.SourceToday.TryGetValue(sourceIndex, out var today);
            // A DailyCount of 0 or less means the source has no per-day limit.
            if (source.DailyCount > 0 && today >= source.DailyCount)
                { reason = "「" + ThemeSeasonEvents.SourceConditionName(source.Condition) + "」今日次數已滿"; return 0; }

            // Example: with a cap of 100, 90 points today and a source worth 20, headroom is 10
            // and the gain is 10. At 100 points today the headroom is 0. A negative headroom is
            // clamped to 0.
            int headroom = table.DAILY_POINT_CAP - progress.TodayPoint;
            int gain = System.Math.Max(0, System.Math.Min(source.Point, headroom));
            // The source use is counted before the point-cap check, so a use that earns nothing
            // still spends one of today's source uses.
            SetMilestone(eventId, "src" + sourceIndex, today + 1);
            if (gain <= 0) { reason = "今日點數已達上限，不加（個人與社團都不加）"; PlayerPrefs.Save(); return 0; }

            // Total points and today's points rise together. The club total in ReadMilestone is
            // derived from the total.
            SetMilestone(eventId, "my", progress.MyPoint + gain);
            SetMilestone(eventId, FIELD_TODAY, progress.TodayPoint + gain);
            PlayerPrefs.Save();
            return gain;
        }

        // 登入制活動：打開活動頁時把「今天那格」記成已完成。
        // 冪等：同一天只記一次；只寫今天那格，不會把舊格的領取清掉。
        void MarkLogin(int eventId)
        {
            var ev = SeasonEventTable.Inst.FindByID(eventId);
            // Only open events whose template type is LOGIN_BONUS record a login cell.
            if (ev == null || ev.TEMPLATE_TYPE != "LOGIN_BONUS" || !ev.IsOpen(SeasonTime.NowMs())) return;

            int today = Today(eventId);
            // The login cell is the mission whose DAY_INDEX equals the event's current day index.
            var row = SeasonMissionTable.Inst.GetByEvent(eventId, false).Find(item => item.DAY_INDEX == today);
            // At least 1 is requested, so a row with no quantity still moves. Save only runs when
            // Add reported a gain.
            if (row == null || Add(row, System.Math.Max(1, row.ACHIEVED_QUANTITY)) <= 0) return;
            PlayerPrefs.Save();
        }

        public void ClearRecords(int eventId)   // 只給測試工具用：進度 / 領取紀錄 / 里程點數全清
        {
            // Removes all five per-mission fields for every mission of the event.
            foreach (var row in SeasonMissionTable.Inst.GetByEvent(eventId))
                foreach (var field in new[] { FIELD_PROGRESS, FIELD_TODAY, FIELD_DAY, FIELD_CLAIMED, FIELD_CLAIM_DAY })
                    PlayerPrefs.DeleteKey(Key(row.EVENT_MISSION_ID, field));
            var table = EventMilestoneTable.Inst.FindByEvent(eventId);
            if (table != null)
            {
                foreach (var field in new[] { "my", FIELD_TODAY, FIELD_DAY })   // 每日累計要記帳日一起清，否則下次讀會當成還在累計
                    PlayerPrefs.DeleteKey(MilestoneKey(eventId, field));
                // Per-source daily counters are removed too, so the next read starts every source
                // at zero.
                foreach (var source in table.Sources)
                    PlayerPrefs.DeleteKey(MilestoneKey(eventId, "src" + source.Index));
            }
            PlayerPrefs.Save();
        }

        SeasonMissionProgress ReadMission(SeasonMissionClass row, ThemeMilestoneProgress milestone)
        {
            int today = Today(row.EVENT_ID);
            // The stored day defaults to 0 when absent, so on day 0 an empty record counts as
            // same-day with a count of 0.
            bool sameDay = GetInt(row.EVENT_MISSION_ID, FIELD_DAY) == today;

            var progress = new SeasonMissionProgress
            {
                Progress   = GetInt(row.EVENT_MISSION_ID, FIELD_PROGRESS),
                TodayCount = sameDay ? GetInt(row.EVENT_MISSION_ID, FIELD_TODAY) : 0,
                Claimed    = GetInt(row.EVENT_MISSION_ID, FIELD_CLAIMED) == 1,
            };

            // The stored progress is left in place, but this read returns 0. Add builds on this
            // read, so a new day starts counting from zero.
            if (row.IsDailyReset && !sameDay) progress.Progress = 0;                 // 每日重置：換日就歸零
            // A daily-reset claim only holds on the day it was made. For example, a claim on day 2
            // reads as unclaimed on day 3.
            if (row.IsDailyReset && progress.Claimed
                && GetInt(row.EVENT_MISSION_ID, FIELD_CLAIM_DAY) != today) progress.Claimed = false;

            // For these conditions the stored progress is replaced by a live value; Add may still
            // write the prog key, but it is not what gets returned.
            switch (row.CONDITION)   // 下列類型的進度改從本機即時算
            {
                case "活動任務完成數":
                    progress.Progress = CountDone(row, milestone); break;
                case "活動里程個人點數":
                    progress.Progress = milestone?.MyPoint ?? 0; break;
                case "活動里程進度":              // 0~100 百分比（對社團里程目標）
                    progress.Progress = milestone?.ClubPercent ?? 0; break;
                case "接力圈數":
                    progress.Progress = RelayCache.Inst.Get(row.EVENT_ID).Laps; break;
                case "紅白積分":
                {
                    var info = TeamVsCache.Inst.Get(row.EVENT_ID);
                    // The team score is a long and is narrowed to int here.
                    progress.Progress = (int)(info?.Score ?? 0L); break;
                }
                case "紅白週參與":
                    progress.Progress = CountTeamVsWeeks(TeamVsCache.Inst.Get(row.EVENT_ID)); break;
                case "紅白季末結果":
                {
                    var info = TeamVsCache.Inst.Get(row.EVENT_ID);
                    // Progress is 1 only when this row's parameter matches the player's team
                    // outcome for the season, as judged by TeamVsDefine; with no cached info it is
                    // 0.
                    progress.Progress = info != null && TeamVsDefine.IsMyResultRow(row.CONDITION_PARAM, info.MyTeam,
                        info.SeasonFinished, info.SeasonWinnerTeam) ? 1 : 0; break;
                }
                case "環島圈數":
                    // Laps fall back to 0 when nothing is cached for the event.
                    progress.Progress = DiceMapCache.Inst.Get(row.EVENT_ID)?.Laps ?? 0; break;
            }
            return progress;
        }

        // 紅白：數有參與的週數
        static int CountTeamVsWeeks(TeamVsInfo info)
        {
            if (info == null) return 0;
            int n = 0;
            foreach (var v in info.ParticipatedWeeks.Values) if (v) n++;
            return n;
        }

        int CountDone(SeasonMissionClass row, ThemeMilestoneProgress milestone)
        {
            // An empty list means the row counts routes instead of named sub-missions.
            var ids = ThemeSeasonEvents.ParseMissionIds(row.CONDITION_PARAM);   // 指定子任務則只算這幾條
            if (ids.Count == 0)
            {
                foreach (var route in SeasonMissionTable.Inst.GetRoutes(row.EVENT_MISSION_ID))   // 沒指定：任一條路線達成就算 1
                    if (IsAchieved(route, milestone)) return 1;
                return 0;
            }
            int done = 0;
            foreach (int id in ids)
            {
                // Ids with no matching mission are skipped without counting.
                var item = SeasonMissionTable.Inst.FindByID(id);
                if (item == null || item == row) continue;   // 不算自己
                if (IsAchieved(item, milestone)) done++;
            }
            return done;
        }

        // 子任務是否達成 = 進度到量
        bool IsAchieved(SeasonMissionClass row, ThemeMilestoneProgress milestone)
            => row.ACHIEVED_QUANTITY > 0 && ReadMission(row, milestone).Progress >= row.ACHIEVED_QUANTITY;

        /// <summary>
        /// Example: quantity 5, progress 3, daily limit 2, today's count 1, requested gain 4. The
        /// daily limit gives min(4, 1) = 1 and the quantity gives min(1, 2) = 1, so progress
        /// becomes 4 and today's count becomes 2. The caller is responsible for saving.
        /// </summary>
        int Add(SeasonMissionClass row, int gain)
        {
            int today = Today(row.EVENT_ID);
            // The read uses no milestone, so for milestone-derived conditions the value checked
            // here is 0.
            var p = ReadMission(row, null);
            if (row.ACHIEVED_QUANTITY > 0 && p.Progress >= row.ACHIEVED_QUANTITY) return 0;
            // In DISTINCT_DAY mode each day counts at most once, whatever gain was requested.
            if (row.COUNT_MODE == "DISTINCT_DAY") gain = p.TodayCount > 0 ? 0 : 1;
            // A DAILY_LIMIT or ACHIEVED_QUANTITY of 0 or less disables that clamp.
            if (row.DAILY_LIMIT > 0) gain = System.Math.Min(gain, row.DAILY_LIMIT - p.TodayCount);
            if (row.ACHIEVED_QUANTITY > 0) gain = System.Math.Min(gain, row.ACHIEVED_QUANTITY - p.Progress);
            if (gain <= 0) return 0;

            SetInt(row.EVENT_MISSION_ID, FIELD_PROGRESS, p.Progress + gain);
            SetInt(row.EVENT_MISSION_ID, FIELD_TODAY,    p.TodayCount + gain);
            // Stamping today's day index keeps TodayCount valid for later reads on the same day.
            SetInt(row.EVENT_MISSION_ID, FIELD_DAY,      today);
            return gain;
        }

        int BattleGain(SeasonMissionClass row, bool isPvp, string result)
        {
            if (IsClubOnlyBlocked(row)) return 0;    // 社員任務
            // In PvP, any result other than the loss string is a win. In PvE, any non-empty result
            // counts as won, and the result is the grade.
            bool won = isPvp ? result != RESULT_LOSE : !string.IsNullOrEmpty(result);
            string param = row.CONDITION_PARAM ?? string.Empty;
            switch (row.CONDITION)
            {
                case "有效戰鬥":
                {
                    string[] ps = param.Split(',');
                    string mode = ps[0].Trim();
                    // A mode of PvP or PvE restricts the battle type; any other first parameter
                    // accepts both.
                    if (mode == PARAM_PVP && !isPvp || mode == PARAM_PVE && isPvp) return 0;
                    // The second parameter picks the required outcome. For example, "PvP,敗" with a
                    // win gives 0, because (true == true).
                    if (ps.Length > 1 && (ps[1].Trim() == RESULT_LOSE) == won) return 0;   // 第二參數指定勝或敗
                    break;
                }
                case "小王挑戰":
                    if (isPvp || string.IsNullOrEmpty(result)) return 0;
                    // A grade threshold only applies when a parameter is given.
                    if (!string.IsNullOrWhiteSpace(param) && GRADE_ORDER.IndexOf(result, System.StringComparison.Ordinal)
                        < GRADE_ORDER.IndexOf(param.Trim(), System.StringComparison.Ordinal)) return 0;   // 評價未達門檻不算
                    break;
                // Conditions not listed here gain nothing from battles.
                default: return 0;
            }
            // PvP weights are looked up by the win or loss string and PvE weights by the grade, so
            // one row can weigh outcomes differently.
            return WeightOf(row.RESULT_WEIGHT, isPvp ? (won ? "勝" : RESULT_LOSE) : result);
        }

        /// <summary>
        /// A non-empty table with no matching key gives 0. For example, "勝:2;敗:1" gives 1 for a
        /// loss but 0 for grade S.
        /// </summary>
        static int WeightOf(string weights, string key)   // 權重格式 key:value;key:value，沒填一律 1
        {
            if (string.IsNullOrWhiteSpace(weights)) return 1;
            foreach (var entry in weights.Split(';'))
            {
                var kv = entry.Split(':');
                if (kv.Length == 2 && kv[0].Trim() == key && int.TryParse(kv[1].Trim(), out int v)) return v;
            }
            return 0;
        }

        /// <summary>
        /// Shared by battle and festival gains, so non-members never advance club-only missions.
        /// </summary>
        bool IsClubOnlyBlocked(SeasonMissionClass row)
            => ThemeSeasonEvents.IsClubOnly(row) && !IsClubMember;   // 結算側跳過社員任務

        /// <summary>
        /// Evaluated lazily per iteration; rows flagged as season rows are skipped.
        /// </summary>
        static IEnumerable<SeasonEventClass> OpenEvents(long now)   // 自己掃所有戰季底下開放中的活動
        {
            foreach (var season in SeasonTable.Inst.GetAll())
                foreach (var ev in SeasonEventTable.Inst.FindBySeason(season.SEASON_ID))
                    if (!ev.IsSeasonRow && ev.IsOpen(now)) yield return ev;
        }

        // ---- 里程本機腳本：非社員不算、來源每日次數上限、每日點數上限，假社團墊其他社員的點數 -------

        const int FAKE_MEMBERS = 10;                    // 社團有效人數（佔位）
        /// <summary>
        /// Together these make the club total grow by day. With 1000 points per member, the target
        /// is 10000; on day 3 with 200 personal points, the club total is 200 + 3·600 = 2000.
        /// </summary>
        const int FAKE_OTHERS_PER_DAY = 600;            // 其他社員每天幫貢獻這麼多點（墊滿用）

        ThemeMilestoneProgress ReadMilestone(int eventId)
        {
            var table = EventMilestoneTable.Inst.FindByEvent(eventId);
            int today = Today(eventId);
            // Reading has a side effect: on a new day it stamps the day and clears today's points
            // and every source count, while personal points persist.
            if (PlayerPrefs.GetInt(MilestoneKey(eventId, FIELD_DAY), 0) != today)   // 換日重置（點數上限/來源次數）
            {
                PlayerPrefs.SetInt(MilestoneKey(eventId, FIELD_DAY), today);
                PlayerPrefs.DeleteKey(MilestoneKey(eventId, FIELD_TODAY));
                if (table != null)
                    foreach (var source in table.Sources) PlayerPrefs.DeleteKey(MilestoneKey(eventId, "src" + source.Index));
            }

            var p = new ThemeMilestoneProgress
            {
                MyPoint       = PlayerPrefs.GetInt(MilestoneKey(eventId, "my"), 0),
                TodayPoint    = PlayerPrefs.GetInt(MilestoneKey(eventId, FIELD_TODAY), 0),
                EffectiveMembers = FAKE_MEMBERS,
                ClubTarget    = FAKE_MEMBERS * (table != null ? table.TARGET_PER_MEMBER : 0),
            };
            // A negative day index adds nothing, and the sum never exceeds the club target.
            p.ClubPoint = System.Math.Min(p.ClubTarget, p.MyPoint + System.Math.Max(0, today) * FAKE_OTHERS_PER_DAY);
            if (table != null)
                foreach (var source in table.Sources)
                    p.SourceToday[source.Index] = PlayerPrefs.GetInt(MilestoneKey(eventId, "src" + source.Index), 0);
            return p;
        }

        static void SetMilestone(int eventId, string field, int value)
            => PlayerPrefs.SetInt(MilestoneKey(eventId, field), value);

        /// <summary>
        /// Example: event 7, field "my" gives ThemeSeasonFake_ms_7_my.
        /// </summary>
        static string MilestoneKey(int eventId, string field)
            => PREFS_PREFIX + "_ms_" + eventId + "_" + field;

        /// <summary>
        /// The day index is per event and taken from the current time, so events can roll over
        /// independently.
        /// </summary>
        static int Today(int eventId) => ThemeSeasonEvents.DayOf(eventId, SeasonTime.NowMs());

        static int GetInt(int missionId, string field)
            => PlayerPrefs.GetInt(Key(missionId, field), 0);

        static void SetInt(int missionId, string field, int value)
            => PlayerPrefs.SetInt(Key(missionId, field), value);

        /// <summary>
        /// Example: mission 12, field prog gives ThemeSeasonFake_12_prog.
        /// </summary>
        static string Key(int missionId, string field)
            => PREFS_PREFIX + "_" + missionId + "_" + field;

        // 文案走 Message 表
        static string TXT_NO_EVENT     => ThemeSeasonEvents.Msg(41161, "查無此活動");
        /// <summary>
        /// Each text is looked up in the Message table by id, with the inline text as the fallback.
        /// </summary>
        static string TXT_NO_MISSION   => ThemeSeasonEvents.Msg(41162, "查無此任務");
        static string TXT_NOT_CLAIMABLE => ThemeSeasonEvents.Msg(41163, "還不能領取");
        static string TXT_NOT_MEMBER   => ThemeSeasonEvents.Msg(41164, "社員限定，請先加入社團");
    }
}
