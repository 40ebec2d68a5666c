// Server stand-in (no counterpart in the client): the club race group's runs. A member of a signed-up club picks a
// pace (club|racegroupentryinfo tells the meters each pace wins or loses) and three characters; room|cRG pairs it with
// a player of one of the ClubRaceNpcs clubs and the match is played as the ranked match (RankedMatch.cs: order screen,
// user|readyGroup, table|animation, best of three rounds, MatchType 8). Its table|finishCRG moves the member's net
// meters of the round by the pace's meters, and the club's race meters by what that adds to the member's counted
// contribution (the client's ContribDelta: max(0, net after) minus what was counted before), and grants the run's prize
// (RaceRunAwards, ClubRacePrize.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>The members' race runs of the round named in Round ("season:round"), by account.</summary>
        public Dictionary<int, RaceRunner> RaceRunners = new Dictionary<int, RaceRunner>();

        public class RaceRunner
        {
            public string Round = "";
            public int Runs;
            public long NetM;
            public long ContribM;
            public int LastPace;
        }

        /// <summary>The season the club raced in before RaceSeason (-1: none), whether it signs up by itself, and each
        /// member's runs by round ("account:season:round"): the race prizes' inputs (ClubRacePrize.cs).</summary>
        public long RacePrevSeason = -1;
        public bool RaceAutoSignup;
        public Dictionary<string, int> RaceRuns = new Dictionary<string, int>();
    }

    public partial class GameSocket
    {
        private const int MatchTypeRace = 8;
        /// <summary>The client's race errors: not in the roster, no runs left.</summary>
        public const int ErrRaceNotInRoster = 420812, ErrRaceNoRuns = 420813;

        /// <summary>A value of the club setting (the ClubSetting table's row, which the client reads as its KeySetting).</summary>
        private JsonNode ClubSetting(string key) => _state.Spec.Settings("ClubSetting").First()[key];

        /// <summary>CLUB_WEEK_DAYS (Monday first; non-zero: open) names the week boss's open days.</summary>
        private bool WeekBossOpenDay(DayOfWeek day) => (int)ClubSetting("CLUB_WEEK_DAYS")[day == DayOfWeek.Sunday ? 6 : (int)day - 1] != 0;

        /// <summary>This round's runner of the member (a new round starts it again).</summary>
        private Club.RaceRunner RunnerOf(Club club)
        {
            var (season, round, _, _) = RaceNow();
            string key = $"{season}:{round}";
            if (!club.RaceRunners.TryGetValue(_account.ID, out Club.RaceRunner runner) || runner.Round != key)
                club.RaceRunners[_account.ID] = runner = new Club.RaceRunner { Round = key, LastPace = runner?.LastPace ?? 0 };
            return runner;
        }

        private int RaceRunsLeft(Club club) => Math.Max(0, RaceRoundRuns - RunnerOf(club).Runs);

        /// <summary>The meters between the club and the club ranked just ahead of it (0 when it leads).</summary>
        private static long GapAhead(List<JsonObject> group)
        {
            int i = group.FindIndex(g => (bool)g["IsMine"]);
            return i <= 0 ? 0 : (long)group[i - 1]["RoundM"] - (long)group[i]["RoundM"];
        }

        /// <summary>club|racegroupentryinfo: the member's runs and meters of the round, and each pace's meters.</summary>
        private void ClubRaceGroupEntryInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            Club.RaceRunner me = RunnerOf(club);
            r["ServerNow"] = Program.NowMs();
            r["RunsLeft"] = RaceRunsLeft(club);
            r["RunsRound"] = RaceRoundRuns;
            r["RoundNetM"] = me.NetM;
            r["RoundContribM"] = me.ContribM;
            r["GapAheadM"] = GapAhead(RaceGroupOf(club));
            r["LastPace"] = me.LastPace;
            r["Paces"] = new JsonArray(RacePaceM.Select(p => (JsonNode)new JsonObject { ["WinM"] = p[0], ["LoseM"] = p[1] }).ToArray());
            r["LastSelects"] = new JsonArray();
        }

        /// <summary>club|racegroupmemberlist: the members with their runs and counted meters of this round (the whole club
        /// is in the roster once it is signed up).</summary>
        private void ClubRaceGroupMemberList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (season, round, _, _) = RaceNow();
            bool signed = club.RaceSeason == season;
            r["RosterCount"] = signed ? club.Members.Count : 0;
            r["List"] = new JsonArray(club.Members.Select(m =>
            {
                Account a = AccountOf(m.AccountID);
                Club.RaceRunner run = club.RaceRunners.TryGetValue(m.AccountID, out var x) && x.Round == $"{season}:{round}" ? x : new Club.RaceRunner();
                return (JsonNode)new JsonObject
                {
                    ["Icon"] = a.Icon, ["InRoster"] = signed, ["RosterState"] = signed ? 1 : 0, ["RoundRuns"] = run.Runs,
                    ["RoundContribM"] = run.ContribM, ["Account"] = a.Name, ["NickName"] = a.NickName, ["ValidRuns"] = run.Runs,
                };
            }).ToArray());
        }

        /// <summary>club|racegrouproundresult: the group of a round of this season (Round 0: this round), final once the
        /// round is over.</summary>
        private void ClubRaceGroupRoundResult(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (season, now, _, _) = RaceNow();
            int round = Int(q, "Round") is int n and > 0 ? n : now;
            var group = RaceGroupOf(club, season, round);
            JsonObject mine = group.First(g => (bool)g["IsMine"]);
            r["SeasonID"] = season;
            r["Round"] = round;
            r["IsFinal"] = round < now;
            r["MyRank"] = (int)mine["Rank"];
            r["MyPoint"] = (int)mine["Point"];
            r["MyRoundM"] = (long)mine["RoundM"];
            r["List"] = new JsonArray(group.Select(g => g.DeepClone()).ToArray());
            r["PrevRounds"] = new JsonArray(Enumerable.Range(1, round - 1).Select(x => RaceGroupOf(club, season, x).First(g => (bool)g["IsMine"]))
                .Select((g, i) => (JsonNode)new JsonObject { ["Round"] = i + 1, ["Rank"] = g["Rank"].DeepClone(), ["Point"] = g["Point"].DeepClone(), ["RoundM"] = g["RoundM"].DeepClone() }).ToArray());
        }

        /// <summary>An NPC club's name for the board, which shows names as they come: its name message in English.</summary>
        private string NpcName(int messageId) => _state.Spec.Settings("Messages").Where(m => (string)m["MESSAGE_ID"] == messageId.ToString())
            .Select(m => (string)m["LANGUAGE_TYPE_EN"]).FirstOrDefault() ?? "";

        /// <summary>club|racegroupseasonrank: this season's (Which 0) or the last one's (Which 1) rounds of the club and the
        /// group's board: the points of the rounds over so far, summed and ranked (nothing for a season it was not in).</summary>
        private void ClubRaceGroupSeasonRank(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (now, nowRound, _, _) = RaceNow();
            long season = now - (Int(q, "Which") ?? 0);
            r["SeasonID"] = season;
            if (club.RaceSeason != season && club.RacePrevSeason != season) return;   // not in that season's race
            int settled = season < now ? RaceRounds : nowRound - 1;
            var rounds = Enumerable.Range(1, RaceRounds).Select(x => RaceGroupOf(club, season, x)).ToList();
            var board = rounds[0].Select(g => new JsonObject
            {
                ["ClubID"] = g["ClubID"].DeepClone(), ["Name"] = g["Name"]?.DeepClone() ?? NpcName((int)g["NameMsgID"]), ["Badge"] = g["Badge"]?.DeepClone() ?? 0, ["IsMine"] = g["IsMine"].DeepClone(),
                ["RoundPoints"] = new JsonArray(rounds.Take(settled).Select(rg => (JsonNode)(int)rg.First(x => x["ClubID"].ToJsonString() == g["ClubID"].ToJsonString())["Point"]).ToArray()),
            }).ToList();
            foreach (JsonObject b in board) b["TotalPoint"] = b["RoundPoints"].AsArray().Sum(x => (int)x);
            board = board.OrderByDescending(b => (int)b["TotalPoint"]).ToList();
            for (int i = 0; i < board.Count; i++) board[i]["Rank"] = i + 1;
            JsonObject me = board.First(b => (bool)b["IsMine"]);
            r["TotalPoint"] = me["TotalPoint"].DeepClone();
            r["SeasonRank"] = me["Rank"].DeepClone();
            r["Rounds"] = new JsonArray(rounds.Select((rg, i) =>
            {
                JsonObject mine = rg.First(g => (bool)g["IsMine"]);
                return (JsonNode)new JsonObject
                {
                    ["Round"] = i + 1, ["Rank"] = mine["Rank"].DeepClone(), ["Point"] = mine["Point"].DeepClone(), ["RoundM"] = mine["RoundM"].DeepClone(),
                    ["State"] = i < settled ? 2 : i == settled && season == now ? 1 : 0,
                };
            }).ToArray());
            r["Board"] = new JsonArray(board.Select(b => (JsonNode)b).ToArray());
        }

        /// <summary>room|cRG: a member of a club signed up this season, with runs left, races at its pace against a
        /// player of an NPC club.</summary>
        private void RoomClubRace(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null || !AutoSignedUp(club)) { ClubError(r, ErrRaceNotInRoster); return; }
            if (RaceRunsLeft(club) <= 0) { ClubError(r, ErrRaceNoRuns); return; }
            int pace = Math.Clamp(Int(q, "Pace") ?? 0, 0, RacePaceM.Count - 1);
            var npcs = _state.Spec.Settings("ClubRaceNpcs").Where(n => (int?)n["ENABLED"] == 1).ToList();
            string foe = npcs.Count == 0 ? null : "npc" + ((int?)npcs[Battles.Next(npcs.Count)]["NPC_ID"] ?? 0);
            if (StartGroupMatch(q, r, new RankedMatch { MatchType = MatchTypeRace, Pace = pace, Foe = foe }))
                RunnerOf(club).LastPace = pace;
        }

        /// <summary>A race run's meters: the pace's win or lose meters, none for a tie.</summary>
        private long RaceMatchM(int pace, int result) =>
            result == BattleTable.ResultVictory ? RacePaceM[pace][0] : result == BattleTable.ResultDefeat ? RacePaceM[pace][1] : 0;

        /// <summary>The member's net meters after a run, and what the run adds to (or takes from) the club's meters: the
        /// counted contribution becomes max(0, net after).</summary>
        public static (long NetAfter, long ContribDelta) RaceRun(long net, long contrib, long matchM) =>
            (net + matchM, Math.Max(0, net + matchM) - contrib);

        /// <summary>table|finishCRG of a decided race match: the run is counted and the meters move.</summary>
        private JsonObject RaceFinish(RankedMatch match, BattleTable table)
        {
            Club club = MyClub;
            var (season, round, _, _) = RaceNow();
            Club.RaceRunner me = RunnerOf(club);
            int final = match.FinalResult, rankBefore = (int)RaceGroupOf(club).First(g => (bool)g["IsMine"])["Rank"];
            long matchM = RaceMatchM(match.Pace, final), netBefore = me.NetM;
            (me.NetM, long delta) = RaceRun(me.NetM, me.ContribM, matchM);
            me.ContribM += delta;
            me.Runs++;
            string key = $"{season}:{round}";
            club.RaceRuns[$"{_account.ID}:{key}"] = me.Runs;
            club.RaceMeters[key] = (club.RaceMeters.TryGetValue(key, out long m) ? m : 0) + delta;
            JsonArray runAwards = RaceRunAwards(final);
            _state.Save();
            JsonObject Final(BattleTable.Side s, bool self) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["AvatarUrl"] = "", ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon,
                ["ResultType"] = self ? final : final == BattleTable.ResultTie ? final : 1 - final, ["Awards"] = new JsonArray(),
            };
            JsonObject mine = Final(table.User, true);
            mine["Awards"] = runAwards;
            mine["Pace"] = match.Pace;
            mine["MatchM"] = matchM;
            mine["ContribDelta"] = delta;
            mine["RoundNetBefore"] = netBefore;
            mine["RoundNetAfter"] = me.NetM;
            mine["RoundContribAfter"] = me.ContribM;
            mine["ClubRoundM"] = club.RaceMeters[key];
            mine["ClubRankBefore"] = rankBefore;
            mine["ClubRankAfter"] = (int)RaceGroupOf(club).First(g => (bool)g["IsMine"])["Rank"];
            mine["MedalAdd"] = 0;
            mine["RunsLeft"] = RaceRunsLeft(club);
            mine["RunRefunded"] = false;
            mine["IsValid"] = true;
            JsonObject finish = BattleTable.Packet("finishCRG", mine, Final(table.Bot, false));
            finish["MatchType"] = MatchTypeRace;
            finish["ResultMode"] = table.ResultMode;
            finish["TableID"] = match.TableID;
            finish["TableRoundCount"] = match.Round;
            finish["TableResults"] = match.TableResults.DeepClone();
            return finish;
        }
    }
}
