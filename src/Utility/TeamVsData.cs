/*
 * Holds the red/white team data models, the per-event cache the page listens to, and the mappings
 * between protocol strings and enums. Info packets become TeamVsInfo through Parse, are stored by
 * TeamVsCache.Set and are announced through OnChanged. Battle or join results patch the stored
 * object through Apply. TeamVsDefine converts team and reason strings to TeamVsTeam and
 * TeamVsReason and back. It also decides which season-result mission rows belong to the player and
 * finds the current season's TEAM_VS event.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using Utility;
using Utility.Singleton;

namespace Utility
{
    /// <summary>週積分快照。兩隊狀態由同一週快照計算。</summary>
    [Serializable]
    public class TeamVsWeek
    {
        public int Week;

        public long WhiteScore;
        public long RedScore;
        public long WhitePlayers;
        public long RedPlayers;

        /// <summary>平均積分 = Floor(積分 × 100 / 參與人數)。</summary>
        public long WhiteAverage;
        /// <summary>
        /// Example: 1230 red points over 21 players stores 123000 / 21 = 5857, which AverageOf
        /// returns as 58.57. Both and None give 0.
        /// </summary>
        public long RedAverage;

        public bool Finished;
        public string Winner;

        /// <summary>
        /// Empty or unknown winner strings map to None.
        /// </summary>
        public TeamVsTeam WinnerTeam => TeamVsDefine.TeamOf(Winner);

        /// <summary>平均積分 (顯示時 /100)；非紅白隊回 0。</summary>
        public float AverageOf(TeamVsTeam team) =>
            (team == TeamVsTeam.Red ? RedAverage : team == TeamVsTeam.White ? WhiteAverage : 0L) / 100f;
    }

    /// <summary>TEAM_VS 個人狀態。</summary>
    [Serializable]
    public class TeamVsInfo
    {
        public int EventID;
        public string Team;
        public long JoinedAt;
        public long Score;
        public long DayID;
        public int TodayGames;
        public int TodayLimit;
        public long ExtraDayID;

        /// <summary>是否已達成入隊前置條件。</summary>
        public bool TeamEligible;

        /// <summary>
        /// Keyed by week number.
        /// </summary>
        public Dictionary<int, bool> ParticipatedWeeks = new Dictionary<int, bool>();

        /// <summary>已計入己方參與人數的週。</summary>
        public Dictionary<int, bool> TeamWeeks = new Dictionary<int, bool>();

        /// <summary>
        /// CurrentWeek takes the first unfinished entry, otherwise the last one.
        /// </summary>
        public List<TeamVsWeek> Weeks = new List<TeamVsWeek>();

        public bool SeasonFinished;
        public string SeasonWinner;

        public TeamVsTeam MyTeam => TeamVsDefine.TeamOf(Team);
        public TeamVsTeam SeasonWinnerTeam => TeamVsDefine.TeamOf(SeasonWinner);

        /// <summary>
        /// Both and None count as not joined. Only a RED or WHITE team string counts as joined.
        /// </summary>
        public bool IsJoined => MyTeam == TeamVsTeam.Red || MyTeam == TeamVsTeam.White;

        public bool CanJoin => IsJoined == false && TeamEligible;

        /// <summary>
        /// A TodayLimit of 0 or less means the day never counts as full. For example, 5 of 5 games
        /// is full.
        /// </summary>
        public bool IsTodayFull => TodayLimit > 0 && TodayGames >= TodayLimit;

        /// <summary>當日額外場次是否已買。</summary>
        public bool BoughtExtraToday => ExtraDayID > 0 && ExtraDayID == DayID;

        /// <summary>額外場次購買條件。</summary>
        public bool CanBuyExtra => IsJoined && IsTodayFull && BoughtExtraToday == false;

        /// <summary>
        /// A null dictionary, a missing week or a false entry all read as not participated.
        /// </summary>
        public bool HasParticipated(int week) =>
            ParticipatedWeeks != null && ParticipatedWeeks.TryGetValue(week, out bool joined) && joined;

        /// <summary>進行中的週 (Finished false)；沒有則回最後一週。</summary>
        public TeamVsWeek CurrentWeek => Weeks == null || Weeks.Count == 0
            ? null
            : Weeks.Find(week => week.Finished == false) ?? Weeks[Weeks.Count - 1];

        /// <summary>null 的集合 / 字串補成空值。</summary>
        public void Normalize()
        {
            // Called by Parse and by TeamVsCache.Set, so cached info never holds null collections
            // or null team strings.
            if (ParticipatedWeeks == null) ParticipatedWeeks = new Dictionary<int, bool>();
            if (TeamWeeks == null) TeamWeeks = new Dictionary<int, bool>();
            if (Weeks == null) Weeks = new List<TeamVsWeek>();
            if (Team == null) Team = string.Empty;
            if (SeasonWinner == null) SeasonWinner = string.Empty;
        }

        /// <summary>入隊條件的本機判定：規則文字『主線戰役1-10』→ S1 第 1 章第 10 關。</summary>
        public void FillEligibleFromLocal()
        {
            // The local check can only raise TeamEligible to true. A server true or a joined
            // player skips it, so it never lowers the flag.
            if (TeamEligible || IsJoined) return;

            TeamEligible = MainChapterUnlock.IsStageClearedWithMaxLast(
                TeamVsDefine.EligibleChapterKey, TeamVsDefine.EligibleStage);
        }

        public static TeamVsInfo Parse(JToken token)
        {
            // Non-object tokens and any deserialization exception return null, so callers must
            // handle a null result.
            if (token == null || token.Type != JTokenType.Object) return null;
            try
            {
                TeamVsInfo info = token.ToObject<TeamVsInfo>();
                info?.Normalize();
                info?.FillEligibleFromLocal();
                return info;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>戰鬥記分 / 入隊的伺服器結果。</summary>
    [Serializable]
    public class TeamVsResult
    {
        public int EventID;
        public string Team;
        public int Added;
        public long Score;
        public int TodayGames;
        public int TodayLimit;
        public string Reason;

        public TeamVsReason ReasonState => TeamVsDefine.ReasonOf(Reason);
    }

    /// <summary>TEAM_VS 快取：依活動 id 存個人狀態，變更 / 失敗時通知。</summary>
    public class TeamVsCache : Singleton<TeamVsCache>
    {
        public event Action<TeamVsInfo> OnChanged;
        public event Action<string> OnJoinFailed;

        /// <summary>teamvsinfo 失敗通知。</summary>
        public event Action<string> OnInfoFailed;

        /// <summary>
        /// Holds one TeamVsInfo per event id. Set replaces the whole entry, while Apply edits the
        /// stored object in place.
        /// </summary>
        private readonly Dictionary<int, TeamVsInfo> _info = new Dictionary<int, TeamVsInfo>();

        public TeamVsInfo Get(int eventID) =>
            _info.TryGetValue(eventID, out TeamVsInfo info) ? info : null;

        public void Set(TeamVsInfo info)
        {
            // Info without a positive EventID is dropped and raises no event.
            if (info == null || info.EventID <= 0) return;

            info.Normalize();
            _info[info.EventID] = info;
            OnChanged?.Invoke(info);
        }

        /// <summary>記分/入隊結果 → 直接對現有快照 patch。</summary>
        public void Apply(TeamVsResult result)
        {
            // A result for an event with no stored info is dropped, so a Set must come first. Only
            // team, score and today counts change; weeks and flags keep their values.
            if (result == null || _info.TryGetValue(result.EventID, out TeamVsInfo info) == false)
                return;

            // A null team in the result keeps the current team.
            info.Team = result.Team ?? info.Team;
            info.Score = result.Score;
            info.TodayGames = result.TodayGames;
            info.TodayLimit = result.TodayLimit;

            OnChanged?.Invoke(info);
        }

        /// <summary>
        /// Listeners always receive a non-null string.
        /// </summary>
        public void NotifyJoinFailed(string error) => OnJoinFailed?.Invoke(error ?? string.Empty);

        public void NotifyInfoFailed(string error) => OnInfoFailed?.Invoke(error ?? string.Empty);

        /// <summary>目前的 TEAM_VS 活動開放中才送 teamvsinfo。</summary>
        public static void RequestCurrent()
        {
            SeasonEventClass evt = TeamVsDefine.FindCurrentEvent();
            // Nothing is sent when there is no current TEAM_VS event or it isn't open at the
            // current time.
            if (evt == null || evt.IsOpen(SeasonTime.NowMs()) == false) return;

            Singleton<ClientSend>.Inst.SeasonactivityTeamvsinfo(evt.EVENT_ID);
        }

        /// <summary>可入隊 → 主頁紅點。</summary>
        public bool HasJoinRedDot(int eventID)
        {
            TeamVsInfo info = Get(eventID);
            // No cached info means no red dot.
            return info != null && info.CanJoin;
        }

        public void Clear()
        {
            _info.Clear();
        }
    }

    /// <summary>TEAM_VS 的表上約束與協定值。</summary>
    public static class TeamVsDefine
    {
        /// <summary>situation_event.TEMPLATE_TYPE 值。</summary>
        public const string TemplateType = "TEAM_VS";

        public const string ConditionScore = "紅白積分";
        public const string ConditionWeek = "紅白週參與";
        public const string ConditionResult = "紅白季末結果";

        /// <summary>
        /// 紅白季末結果列的 CONDITION_PARAM：「陣營,勝負」兩段以逗號分隔，
        /// 例如 "紅,勝"。陣營 紅=Red / 白=White，勝負 勝/敗。
        /// </summary>
        private const char RESULT_PARAM_SEPARATOR = ',';
        private const string RESULT_PARAM_RED = "紅";
        private const string RESULT_PARAM_WHITE = "白";
        private const string RESULT_PARAM_WIN = "勝";
        private const string RESULT_PARAM_LOSE = "敗";

        /// <summary>協定上的隊伍值。</summary>
        private const string TEAM_RED = "RED";
        private const string TEAM_WHITE = "WHITE";
        private const string TEAM_BOTH = "BOTH";

        private const string REASON_COUNTED = "COUNTED";
        private const string REASON_NOT_JOINED = "NOT_JOINED";
        private const string REASON_DAILY_LIMIT = "DAILY_LIMIT";

        /// <summary>平均積分縮放：實際 = Floor(積分 × 100 / 人數)。</summary>
        public const float AverageScale = 100f;

        /// <summary>入隊前置條件：規則文字『主線戰役1-10』，章 KEY 為 S1C01。</summary>
        public const string EligibleChapterKey = "S1C01";
        public const int EligibleStage = 10;

        /// <summary>
        /// Matching is exact and case-sensitive. Null, empty and any other string map to None.
        /// </summary>
        public static TeamVsTeam TeamOf(string team)
        {
            switch (team)
            {
                case TEAM_RED: return TeamVsTeam.Red;
                case TEAM_WHITE: return TeamVsTeam.White;
                case TEAM_BOTH: return TeamVsTeam.Both;
                default: return TeamVsTeam.None;
            }
        }

        /// <summary>
        /// None and any other value give an empty string, which TeamOf reads back as None.
        /// </summary>
        public static string TeamString(TeamVsTeam team)
        {
            switch (team)
            {
                case TeamVsTeam.Red: return TEAM_RED;
                case TeamVsTeam.White: return TEAM_WHITE;
                case TeamVsTeam.Both: return TEAM_BOTH;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Unrecognized or null reasons become Unknown.
        /// </summary>
        public static TeamVsReason ReasonOf(string reason)
        {
            switch (reason)
            {
                case REASON_COUNTED: return TeamVsReason.Counted;
                case REASON_NOT_JOINED: return TeamVsReason.NotJoined;
                case REASON_DAILY_LIMIT: return TeamVsReason.DailyLimit;
                default: return TeamVsReason.Unknown;
            }
        }

        public static string ReasonString(TeamVsReason reason)
        {
            switch (reason)
            {
                case TeamVsReason.Counted: return REASON_COUNTED;
                case TeamVsReason.NotJoined: return REASON_NOT_JOINED;
                case TeamVsReason.DailyLimit: return REASON_DAILY_LIMIT;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// 「紅白季末結果」列是否屬於自己：季已結束、陣營段等於玩家隊伍，
        /// 且勝負段符合結果 (己隊贏或 BOTH 為「勝」，其餘為「敗」)。
        /// </summary>
        public static bool IsMyResultRow(string param, TeamVsTeam myTeam, bool seasonFinished, TeamVsTeam winner)
        {
            // An unfinished season or a player without a team matches no result row.
            if (!seasonFinished || myTeam == TeamVsTeam.None)
                return false;

            if (string.IsNullOrEmpty(param))
                return false;

            string[] tokens = param.Split(RESULT_PARAM_SEPARATOR);
            // Anything other than exactly two comma-separated parts is rejected, for example "紅"
            // or "紅,勝,x".
            if (tokens.Length != 2)
                return false;

            string side = tokens[0].Trim();
            string outcome = tokens[1].Trim();

            // Side values other than the red and white markers map to None, which can't equal
            // myTeam because None was already excluded.
            TeamVsTeam myPlayerTeam = side == RESULT_PARAM_RED
                ? TeamVsTeam.Red
                : side == RESULT_PARAM_WHITE
                    ? TeamVsTeam.White
                    : TeamVsTeam.None;

            if (myPlayerTeam != myTeam)
                return false;

            // Example: param "紅,勝", myTeam Red, winner Both gives side Red and isTeamWin true, so
            // the row matches. With winner White that row fails and "紅,敗" matches instead.
            bool isTeamWin = winner == TeamVsTeam.Both || winner == myTeam;

            return outcome == (isTeamWin ? RESULT_PARAM_WIN : RESULT_PARAM_LOSE);
        }

        /// <summary>目前賽季的 TEAM_VS 情境事件。</summary>
        public static SeasonEventClass FindCurrentEvent()
        {
            SeasonClass season = Singleton<SeasonTable>.Inst.GetCurrent();
            if (season == null) return null;

            // Returns the first TEAM_VS row of the current season.
            return Singleton<SeasonEventTable>.Inst.FindBySeason(season.SEASON_ID).Find(evt =>
                evt.TEMPLATE_TYPE == TemplateType);
        }
    }
}
