using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's ranked season rules that the current-rank screen rests on.</summary>
    public class RankedRulesTests
    {
        private static readonly JsonObject[] Season1 = new SpecData(Path.Combine(AppContext.BaseDirectory, "data")).Settings("Ranks")
            .Where(x => (int?)x["SEASON_ID"] == 1).OrderBy(x => (int?)x["RANK_START"]).ToArray();

        private static int[] Due(Account.RankedSeason season) => GameSocket.DueRanks(season, Season1).Select(x => (int)x["RANK_ID"]).ToArray();

        [Fact]
        public void A_tier_reward_is_due_once_from_the_seasons_highest_score_and_never_for_the_baseline()
        {
            var season = new Account.RankedSeason { Score = 0, ScoreMax = 0 };
            Assert.Empty(Due(season));                                   // the baseline tier carries no claim
            season.ScoreMax = 250;                                       // a score that fell again still counts its high
            Assert.Equal(new[] { 102, 103 }, Due(season));
            season.Claimed.AddRange(Due(season));
            Assert.Empty(Due(season));                                   // a claimed reward is refused the second time
        }
    }
}
