// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: the club ranking screen's week-boss tabs (club|weekbossclubrank, every club
    /// by its members' damage to this week's boss; club|weekbosspersonalrank, the player's club members by theirs),
    /// each with last week's board (Previous), answered from the week-boss runs the clubs hold (ClubBattle.cs). The evaluation tab is ClubEvaluationRank.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>A club's runs at the boss of that week: those it holds while its boss is of that week, else those kept
        /// when its week passed (ClubWeekBossPrize.cs) if they are of that week.</summary>
        private static List<Club.BossRun> WeekRuns(Club club, long week) =>
            club.BossWeek == week ? club.WeekBossRuns : club.PrevWeekBossRuns.Where(x => WeekID(x.StartTime) == week).ToList();

        /// <summary>The clubs that ran at that week's boss, most damage first.</summary>
        public static List<Club> WeekBossClubRanking(IEnumerable<Club> clubs, long week) =>
            clubs.Where(c => WeekRuns(c, week).Count > 0).OrderByDescending(c => WeekRuns(c, week).Sum(x => x.Damage)).ThenBy(c => c.ClubID).ToList();

        private static JsonObject WeekBossClubRow(Club club, int rank, long week) => new JsonObject
        {
            ["Rank"] = rank, ["ClubID"] = club.ClubID, ["Name"] = club.Name, ["BadgeID"] = club.BadgeID,
            ["DefeatedWeekBossID"] = 0, ["BossLevel"] = club.BossWeek == week ? club.WeekBossLevel + 1 : 0, ["TargetDone"] = false,
            ["RunCount"] = WeekRuns(club, week).Count, ["TotalDamage"] = WeekRuns(club, week).Sum(x => x.Damage),
        };

        private static void WeekRankTimes(JsonObject r, long week)
        {
            r["UpdateTime"] = Program.NowMs();
            r["EndTime"] = (week + 1) * 7 * DayMs;
            r["WeekID"] = week;
        }

        /// <summary>A week's club board: every club that ran at its week boss that week, by total damage.</summary>
        private JsonObject WeekBossClubBoard(JsonObject r, long week)
        {
            List<Club> ranking = WeekBossClubRanking(_state.Clubs, week);
            WeekRankTimes(r, week);
            r["ParticipantCount"] = ranking.Sum(c => WeekRuns(c, week).Select(x => x.AccountID).Distinct().Count());
            Club mine = MyClub;
            r["Ranking"] = new JsonObject
            {
                ["List"] = new JsonArray(ranking.Select((c, i) => (JsonNode)WeekBossClubRow(c, i + 1, week)).ToArray()),
                ["Self"] = mine == null ? new JsonObject() : WeekBossClubRow(mine, ranking.IndexOf(mine) + 1, week),
            };
            return r;
        }

        /// <summary>A week's member board: the members of the club by their damage to that week's boss.</summary>
        private JsonObject WeekBossMemberBoard(JsonObject r, Club club, long week)
        {
            var ranking = WeekRuns(club, week).GroupBy(x => x.AccountID).Where(g => MemberOf(club, g.Key) != null)
                .Select(g => (Account: AccountOf(g.Key), Runs: g.Count(), Damage: g.Sum(x => x.Damage)))
                .OrderByDescending(x => x.Damage).ToList();
            JsonObject Row(Account a, int rank, int runs, long damage) => new JsonObject
            {
                ["Rank"] = rank, ["Account"] = a.Name, ["AvatarUrl"] = "", ["NickName"] = a.NickName, ["Icon"] = a.Icon,
                ["IconFrame"] = a.IconFrame, ["RunCount"] = runs, ["TotalDamage"] = damage, ["PlayerID"] = a.ID,
            };
            WeekRankTimes(r, week);
            r["MinRuns"] = 1;
            int mine = ranking.FindIndex(x => x.Account.ID == _account.ID);
            r["Ranking"] = new JsonObject
            {
                ["List"] = new JsonArray(ranking.Select((x, i) => (JsonNode)Row(x.Account, i + 1, x.Runs, x.Damage)).ToArray()),
                ["Self"] = mine < 0 ? Row(_account, 0, 0, 0) : Row(_account, mine + 1, ranking[mine].Runs, ranking[mine].Damage),
            };
            return r;
        }

        /// <summary>club|weekbossclubrank: this week's club board, and last week's (Previous).</summary>
        private void ClubWeekBossClubRank(JsonObject r)
        {
            r["ServerNow"] = Program.NowMs();
            WeekBossClubBoard(r, WeekNow);
            r["Previous"] = WeekBossClubBoard(new JsonObject(), WeekNow - 1);
        }

        /// <summary>club|weekbosspersonalrank: the member board of the player's club this week, and last week's (Previous).</summary>
        private void ClubWeekBossPersonalRank(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["ServerNow"] = Program.NowMs();
            WeekBossMemberBoard(r, club, WeekNow);
            r["Previous"] = WeekBossMemberBoard(new JsonObject(), club, WeekNow - 1);
        }
    }
}
