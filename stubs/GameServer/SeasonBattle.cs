// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// What a valid battle (PvP against a player or bot, or PvE; one given up does not count) does for the running
    /// theme season, by the rules its pages state: a relay baton for the battle's character (one a character a day,
    /// four a day), and for an account in a team-vs team red/white points for a PvP battle (win 3, loss or draw 1, the
    /// first five of a day). Each is pushed to the client as its settlement right after the battle's result.
    /// </summary>
    public partial class GameSocket
    {
        private const int RelayDailyBatons = 4, TeamVsWin = 3, TeamVsOther = 1;

        private IEnumerable<JsonObject> RunningEvents(string template, long now) =>
            _state.Spec.Settings("SeasonEvents").Where(e => (string)e["TEMPLATE_TYPE"] == template && InRange(e, "OPEN_TIME", "END_TIME", now));

        private IEnumerable<JsonObject> SeasonBattleSettled(BattleTable table, bool pvp)
        {
            // A story stage counts once, when its last round has ended (its finish is made).
            if (table.ResultMode == BattleTable.ResultModeGiveup || _story is { Finish: null }) yield break;
            long now = Program.NowMs();
            string today = SeasonDay(now);
            _account.ValidBattles.Add(now);
            int character = table.User.CharacterID;
            foreach (JsonObject ev in RunningEvents("RELAY", now))
            {
                int eventId = (int?)ev["EVENT_ID"] ?? 0;
                var todays = _account.RelayBatons.Where(b => b.EventID == eventId && SeasonDay(b.At) == today).ToList();
                string reason = todays.Any(b => b.CharacterID == character) ? "ALREADY_TODAY" : todays.Count >= RelayDailyBatons ? "DAILY_LIMIT" : "COUNTED";
                if (reason == "COUNTED") _account.RelayBatons.Add(new Account.RelayBaton { EventID = eventId, CharacterID = character, At = now });
                var r = new JsonObject { ["t"] = "table", ["m"] = "seasonactivityRelaysettlement", ["e"] = 0, ["ErrString"] = "" };
                SeasonRelayProgress(eventId, r);
                r["Characters"] = new JsonArray(new JsonObject { ["CharacterID"] = character, ["Added"] = reason == "COUNTED" ? 1 : 0, ["Reason"] = reason, ["NotPlayed"] = false });
                yield return r;
            }
            if (!pvp) yield break;
            foreach (JsonObject ev in RunningEvents("TEAM_VS", now))
            {
                int eventId = (int?)ev["EVENT_ID"] ?? 0;
                if (!_account.TeamVsTeams.TryGetValue(eventId, out string team)) continue;
                int games = _account.TeamVsGames.Count(g => g.EventID == eventId && SeasonDay(g.At) == today);
                bool counted = games < TeamVsDailyGames;
                int added = table.ResultTypeOf(table.User) == BattleTable.ResultVictory ? TeamVsWin : TeamVsOther;
                if (counted) _account.TeamVsGames.Add(new Account.TeamVsGame { EventID = eventId, At = now, Added = added });
                yield return new JsonObject
                {
                    ["t"] = "table", ["m"] = "seasonactivityTeamvssettlement", ["e"] = 0, ["ErrString"] = "",
                    ["EventID"] = eventId, ["Team"] = team, ["Added"] = counted ? added : 0,
                    ["Score"] = _account.TeamVsGames.Where(g => g.EventID == eventId).Sum(g => g.Added),
                    ["TodayGames"] = games + (counted ? 1 : 0), ["TodayLimit"] = TeamVsDailyGames,
                    ["Reason"] = counted ? "COUNTED" : "DAILY_LIMIT",
                };
            }
        }
    }
}
