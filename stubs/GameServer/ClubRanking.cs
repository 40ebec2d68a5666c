using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: the club ranking screen's week-boss tabs (club|weekbossclubrank, every club
    /// by its members' damage to this week's boss; club|weekbosspersonalrank, the player's club members by theirs),
    /// answered from the week-boss runs the clubs hold (ClubBattle.cs). The evaluation tab is ClubEvaluationRank.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>A club's runs at this week's boss (none once its week has passed).</summary>
        private static List<Club.BossRun> WeekRuns(Club club) => club.BossWeek == WeekNow ? club.WeekBossRuns : new List<Club.BossRun>();

        /// <summary>The clubs that ran at this week's boss, most damage first.</summary>
        public static List<Club> WeekBossClubRanking(IEnumerable<Club> clubs) =>
            clubs.Where(c => WeekRuns(c).Count > 0).OrderByDescending(c => WeekRuns(c).Sum(x => x.Damage)).ThenBy(c => c.ClubID).ToList();

        private static JsonObject WeekBossClubRow(Club club, int rank) => new JsonObject
        {
            ["Rank"] = rank, ["ClubID"] = club.ClubID, ["Name"] = club.Name, ["BadgeID"] = club.BadgeID,
            ["DefeatedWeekBossID"] = 0, ["BossLevel"] = club.BossWeek == WeekNow ? club.WeekBossLevel + 1 : 0, ["TargetDone"] = false,
            ["RunCount"] = WeekRuns(club).Count, ["TotalDamage"] = WeekRuns(club).Sum(x => x.Damage),
        };

        private void WeekRankTimes(JsonObject r)
        {
            long now = Program.NowMs();
            r["ServerNow"] = now;
            r["UpdateTime"] = now;
            r["EndTime"] = (WeekNow + 1) * 7 * 86400000L;
            r["WeekID"] = WeekNow;
        }

        /// <summary>club|weekbossclubrank: every club that ran at its week boss this week, by total damage.</summary>
        private void ClubWeekBossClubRank(JsonObject r)
        {
            List<Club> ranking = WeekBossClubRanking(_state.Clubs);
            WeekRankTimes(r);
            r["ParticipantCount"] = ranking.Sum(c => WeekRuns(c).Select(x => x.AccountID).Distinct().Count());
            Club mine = MyClub;
            int myRank = ranking.IndexOf(mine) + 1;
            r["Ranking"] = new JsonObject
            {
                ["List"] = new JsonArray(ranking.Select((c, i) => (JsonNode)WeekBossClubRow(c, i + 1)).ToArray()),
                ["Self"] = mine == null ? new JsonObject() : WeekBossClubRow(mine, myRank),
            };
        }

        /// <summary>club|weekbosspersonalrank: the members of the player's club by their damage to this week's boss.</summary>
        private void ClubWeekBossPersonalRank(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var ranking = WeekRuns(club).GroupBy(x => x.AccountID).Where(g => MemberOf(club, g.Key) != null)
                .Select(g => (Account: AccountOf(g.Key), Runs: g.Count(), Damage: g.Sum(x => x.Damage)))
                .OrderByDescending(x => x.Damage).ToList();
            JsonObject Row(Account a, int rank, int runs, long damage) => new JsonObject
            {
                ["Rank"] = rank, ["Account"] = a.Name, ["AvatarUrl"] = "", ["NickName"] = a.NickName, ["Icon"] = a.Icon,
                ["IconFrame"] = a.IconFrame, ["RunCount"] = runs, ["TotalDamage"] = damage, ["PlayerID"] = a.ID,
            };
            WeekRankTimes(r);
            r["MinRuns"] = 1;
            int mine = ranking.FindIndex(x => x.Account.ID == _account.ID);
            r["Ranking"] = new JsonObject
            {
                ["List"] = new JsonArray(ranking.Select((x, i) => (JsonNode)Row(x.Account, i + 1, x.Runs, x.Damage)).ToArray()),
                ["Self"] = mine < 0 ? Row(_account, 0, 0, 0) : Row(_account, mine + 1, ranking[mine].Runs, ranking[mine].Damage),
            };
        }
    }
}
