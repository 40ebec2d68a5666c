/*
 * Simulates the team-versus server in memory for testing. It keeps one TeamVsInfo per event id and
 * feeds it to TeamVsCache the same way real packets arrive. Query, Join, BuyExtra and the test
 * controls change the stored state and then call Publish. Publish sends a deserialized copy to
 * TeamVsCache.Set, so the page's handlers run synchronously inside the call. Weeks start from a
 * fixed baseline of other players, and every score change recomputes the scaled averages that
 * decide week and season winners. Enabled reads false in the Release environment whatever value
 * was assigned.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// TEAM_VS 測試替身：在本機記週積分 / 參與人數 / 當日場次 / 入隊狀態，
    /// 外觀與真封包同形 (Info / Result)。正式環境強制關閉。
    /// </summary>
    public static class TeamVsFakeServer
    {
        /// <summary>沒有表上列時使用的假活動 id。</summary>
        public const int FakeEventID = 990002;

        /// <summary>假的額外場次價。</summary>
        public const int FakeExtraPrice = 50;

        /// <summary>
        /// Points that SimulateBattle adds per counted battle: 30 for a win, 10 for a loss.
        /// </summary>
        public const int WinScore = 30;
        public const int LoseScore = 10;

        private const int DAILY_LIMIT = 5;
        /// <summary>
        /// BuyExtra sets the limit to this value instead of adding to it, and NextDay puts it back
        /// to DAILY_LIMIT.
        /// </summary>
        private const int DAILY_LIMIT_EXTRA = 10;
        /// <summary>
        /// FinishWeek appends a new week only while fewer than this many exist.
        /// </summary>
        private const int WEEK_COUNT = 4;

        /// <summary>
        /// 建週底盤：紅白各 20 人、各 1200 積分 (平均 60.00) → 平手起手。
        /// </summary>
        private const int OTHER_PLAYERS = 20;
        private const int OTHER_SCORE_PER_PLAYER = 60;

        /// <summary>
        /// Persists across page opens and is cleared per event only by Reset.
        /// </summary>
        private static readonly Dictionary<int, TeamVsInfo> _info = new Dictionary<int, TeamVsInfo>();

        private static bool _enabled;

        public static bool Enabled
        {
            get => _enabled && Singleton<StaticData>.Inst.Environment != Environment.Release;
            set => _enabled = value;
        }

        /// <summary>測試用：讓 Query 模擬 teamvsinfo 失敗。</summary>
        public static bool FailQuery;

        /// <summary>目前的 TEAM_VS 表上活動，沒有表上列則回假活動 id。</summary>
        public static int ResolveEventID()
        {
            SeasonEventClass evt = TeamVsDefine.FindCurrentEvent();
            return evt != null ? evt.EVENT_ID : FakeEventID;
        }

        public static void Query(int eventID)
        {
            if (FailQuery)
            {
                // A simulated failure first clears the cache for every event. The page then has no
                // cached data and shows the failure text.
                Singleton<TeamVsCache>.Inst.Clear();
                Singleton<TeamVsCache>.Inst.NotifyInfoFailed("fake teamvsinfo error");
                return;
            }

            Publish(GetOrCreate(eventID));
        }

        public static void Join(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            // An already joined or ineligible player gets a join failure instead of a publish.
            if (info.IsJoined || info.TeamEligible == false)
            {
                Singleton<TeamVsCache>.Inst.NotifyJoinFailed(
                    info.IsJoined ? "already joined" : "main story 1-10 not cleared");
                return;
            }

            // The team is picked at random, about evenly between red and white.
            info.Team = UnityEngine.Random.value < 0.5f
                ? TeamVsDefine.TeamString(TeamVsTeam.Red)
                : TeamVsDefine.TeamString(TeamVsTeam.White);
            info.JoinedAt = SeasonTime.NowMs();
            Publish(info);
        }

        /// <summary>
        /// 測試專用主動記分，對應真實戰鬥結算：
        /// 未入隊 / 當日戰鬥已達上限 → 不記分不寫參與週。
        /// </summary>
        public static TeamVsResult SimulateBattle(int eventID, bool win)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            TeamVsResult result = new TeamVsResult { EventID = eventID, Team = info.Team };

            // Not joined, or a full day, records only the reason. Score, games and weeks stay
            // unchanged.
            if (info.IsJoined == false)
            {
                result.Reason = TeamVsDefine.ReasonString(TeamVsReason.NotJoined);
            }
            else if (info.IsTodayFull)
            {
                result.Reason = TeamVsDefine.ReasonString(TeamVsReason.DailyLimit);
            }
            else
            {
                result.Reason = TeamVsDefine.ReasonString(TeamVsReason.Counted);
                result.Added = win ? WinScore : LoseScore;
                info.Score += result.Added;
                info.TodayGames++;

                TeamVsWeek week = info.CurrentWeek;
                // When every week is finished the score still counts, but no week is touched.
                if (week != null && week.Finished == false)
                {
                    info.ParticipatedWeeks[week.Week] = true;

                    // 首次參與時增加己方人數。
                    bool firstOfWeek = info.TeamWeeks.ContainsKey(week.Week) == false;
                    // firstOfWeek was read before this write, so only the first counted battle of
                    // a week adds the player to the team count. Example on a baseline week: a red
                    // win gives 1230 points over 21 players, average 5857; a second win gives 1260
                    // over 21, average 6000.
                    info.TeamWeeks[week.Week] = true;

                    AddToWeek(week, info.MyTeam, result.Added, firstOfWeek);
                }
            }

            result.Score = info.Score;
            result.TodayGames = info.TodayGames;
            result.TodayLimit = info.TodayLimit;

            Publish(info);
            return result;
        }

        public static bool BuyExtra(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            // Refuses unless the player is joined, full for the day and has not bought on this
            // DayID.
            if (info.CanBuyExtra == false) return false;

            // Marking the current DayID makes BoughtExtraToday true until NextDay advances DayID.
            info.ExtraDayID = info.DayID;
            info.TodayLimit = DAILY_LIMIT_EXTRA;
            Publish(info);
            return true;
        }

        public static void NextDay(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            // ExtraDayID stays on the old day, so a purchase is possible again once the new day
            // fills.
            info.DayID++;
            info.TodayGames = 0;
            info.TodayLimit = DAILY_LIMIT;
            Publish(info);
        }

        public static void ToggleEligible(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            info.TeamEligible = !info.TeamEligible;
            Publish(info);
        }

        /// <summary>結束目前進行中的積分週；若仍未滿 4 週則開下一週。</summary>
        public static void FinishWeek(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            TeamVsWeek week = info.CurrentWeek;
            if (week == null || week.Finished) return;

            week.Finished = true;
            // Equal averages leave Winner empty, which TeamOf reads as None and the page shows as
            // a tie.
            week.Winner = week.RedAverage > week.WhiteAverage
                ? TeamVsDefine.TeamString(TeamVsTeam.Red)
                : week.WhiteAverage > week.RedAverage
                    ? TeamVsDefine.TeamString(TeamVsTeam.White)
                    : string.Empty; // 同分平手

            // The count is checked after finishing. Finishing week 3 of 3 appends week 4, and
            // finishing week 4 appends nothing.
            if (info.Weeks.Count < WEEK_COUNT)
                info.Weeks.Add(NewWeek(info.Weeks.Count + 1));

            Publish(info);
        }

        /// <summary>結束整季：以勝週數得出 SeasonWinner。</summary>
        public static void FinishSeason(int eventID)
        {
            TeamVsInfo info = GetOrCreate(eventID);
            // Each FinishWeek may append a new unfinished week, and each call publishes. The loop
            // runs until four weeks exist and the last is finished; CurrentWeek then returns that
            // finished week and the loop stops.
            while (info.CurrentWeek != null && info.CurrentWeek.Finished == false)
                FinishWeek(eventID);

            int red = info.Weeks.FindAll(week => week.WinnerTeam == TeamVsTeam.Red).Count;
            int white = info.Weeks.FindAll(week => week.WinnerTeam == TeamVsTeam.White).Count;

            info.SeasonFinished = true;
            // Equal week-win counts give BOTH, which IsMyResultRow treats as a win for either
            // team.
            info.SeasonWinner = TeamVsDefine.TeamString(red > white
                ? TeamVsTeam.Red
                : white > red ? TeamVsTeam.White : TeamVsTeam.Both);
            Publish(info);
        }

        public static void Reset(int eventID)
        {
            _info.Remove(eventID);
            // Publishes fresh defaults at once, so the cache is overwritten with the new state.
            Publish(GetOrCreate(eventID));
        }

        /// <summary>
        /// Creates the entry if it is missing, so peeking also starts the default state.
        /// </summary>
        public static TeamVsInfo Peek(int eventID) => GetOrCreate(eventID);

        private static TeamVsInfo GetOrCreate(int eventID)
        {
            if (_info.TryGetValue(eventID, out TeamVsInfo info)) return info;

            // New state starts eligible, on day 1 and with the base daily limit.
            info = new TeamVsInfo
            {
                EventID = eventID,
                Team = string.Empty,
                DayID = 1,
                TodayLimit = DAILY_LIMIT,
                TeamEligible = true,
                SeasonWinner = string.Empty
            };
            info.Weeks.Add(NewWeek(1));

            _info[eventID] = info;
            return info;
        }

        private static TeamVsWeek NewWeek(int week)
        {
            var result = new TeamVsWeek { Week = week, Winner = string.Empty };
            // Baseline points are added while each team has zero players, so both averages stay 0
            // until Recalculate runs below.
            AddToWeek(result, TeamVsTeam.Red, OTHER_PLAYERS * OTHER_SCORE_PER_PLAYER, false);
            AddToWeek(result, TeamVsTeam.White, OTHER_PLAYERS * OTHER_SCORE_PER_PLAYER, false);

            // 底盤各 20 人。
            result.RedPlayers = OTHER_PLAYERS;
            result.WhitePlayers = OTHER_PLAYERS;
            // 20 players and 1200 points per team give 1200 × 100 / 20 = 6000 on both sides, a
            // tied start.
            Recalculate(result);

            return result;
        }

        /// <summary>
        /// Teams other than Red and White change nothing except the recalculation.
        /// </summary>
        private static void AddToWeek(TeamVsWeek week, TeamVsTeam team, int score, bool newPlayer)
        {
            if (team == TeamVsTeam.Red)
            {
                week.RedScore += score;
                if (newPlayer) week.RedPlayers++;
            }
            else if (team == TeamVsTeam.White)
            {
                week.WhiteScore += score;
                if (newPlayer) week.WhitePlayers++;
            }

            Recalculate(week);
        }

        private static void Recalculate(TeamVsWeek week)
        {
            // Integer division floors the scaled average, and a team with no players gets 0
            // instead of a division by zero.
            week.RedAverage = week.RedPlayers > 0
                ? week.RedScore * 100 / week.RedPlayers : 0;
            week.WhiteAverage = week.WhitePlayers > 0
                ? week.WhiteScore * 100 / week.WhitePlayers : 0;
        }

        /// <summary>經 JSON 來回複製後寫入快取，與真封包一樣走 Set。</summary>
        private static void Publish(TeamVsInfo info)
        {
            // The stored object and the cached object are separate, so later edits here reach the
            // page only through another Publish.
            Singleton<TeamVsCache>.Inst.Set(
                Newtonsoft.Json.Linq.JToken.FromObject(info).ToObject<TeamVsInfo>());
        }
    }
}
