/*
 * Tests the ranked-season logic that `GameSocket` exposes as static members: which tier rewards
 * are due, when a match of up to three rounds is decided, how the score moves, the requirement
 * block sent by `self|info`, and whether a character order is valid. `Season1` holds the season-1
 * rows of the Ranks settings sorted by `RANK_START`, and `Due` reduces `DueRanks` to plain
 * `RANK_ID`s for easy comparison. Only the requirement test goes through a handler, building a
 * socket for each account by reflection.
 */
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
        /// <summary>
        /// A row without `SEASON_ID` reads as null and is dropped. The rest are ordered by
        /// ascending start score before `DueRanks` sees them.
        /// </summary>
        private static readonly JsonObject[] Season1 = new SpecData(Path.Combine(AppContext.BaseDirectory, "data")).Settings("Ranks")
            .Where(x => (int?)x["SEASON_ID"] == 1).OrderBy(x => (int?)x["RANK_START"]).ToArray();

        private static int[] Due(Account.RankedSeason season) => GameSocket.DueRanks(season, Season1).Select(x => (int)x["RANK_ID"]).ToArray();

        [Fact]
        public void A_tier_reward_is_due_once_from_the_seasons_highest_score_and_never_for_the_baseline()
        {
            var season = new Account.RankedSeason { Score = 0, ScoreMax = 0 };
            Assert.Empty(Due(season));                                   // the baseline tier carries no claim
            // `Score` stays 0 while `ScoreMax` is 250. The due list of 102 and 103 is therefore
            // taken from the high score, and it leaves out the baseline tier.
            season.ScoreMax = 250;                                       // a score that fell again still counts its high
            Assert.Equal(new[] { 102, 103 }, Due(season));
            // Adding the due IDs to `Claimed` is what makes them disappear from the next result.
            season.Claimed.AddRange(Due(season));
            Assert.Empty(Due(season));                                   // a claimed reward is refused the second time
        }

        [Fact]
        public void A_ranked_match_is_decided_by_two_rounds_or_after_three_and_moves_the_score_by_its_result()
        {
            // The result codes come from `BattleTable`, so the match sees the same values a table
            // records.
            const int W = BattleTable.ResultVictory, L = BattleTable.ResultDefeat, T = BattleTable.ResultTie;
            var match = new GameSocket.RankedMatch();
            // After a win and a tie, no side has two wins and only two rounds are played, so the
            // match stays open.
            match.Results.AddRange(new[] { W, T });
            Assert.False(match.Decided);                                 // a tied round counts for nobody
            match.Results.Add(L);
            Assert.True(match.Decided);                                  // three rounds played: one each, a tie
            Assert.Equal(T, match.FinalResult);
            match.Results.Clear();
            // Two losses decide the match after two rounds, with no third round needed.
            match.Results.AddRange(new[] { L, L });
            Assert.True(match.Decided);
            Assert.Equal(L, match.FinalResult);
            // A victory adds 30 (100 becomes 130). A loss from 10 is clamped to 0, and a tie
            // leaves 100 unchanged.
            Assert.Equal(130, GameSocket.RankedScoreAfter(100, W));
            Assert.Equal(0, GameSocket.RankedScoreAfter(10, L));         // never below 0
            Assert.Equal(100, GameSocket.RankedScoreAfter(100, T));
        }

        [Fact]
        public void The_ranked_requirement_sent_is_the_modes_own_to_a_player_over_it_and_to_one_under_it()
        {
            var state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
            Account over = state.AccountFor("ranked-over"), under = state.AccountFor("ranked-under");
            over.Characters.AddRange(new[] { 100002, 100003 }.Select(id => new Account.OwnedCharacter { CharacterID = id }));
            over.RankScore = 610;                                        // 620 less a normal loss: still over 600
            under.RankScore = 590;
            const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var handlers = (System.Collections.IDictionary)typeof(GameSocket).GetField("Handlers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Both accounts, one above the score and one below it, must receive the identical
            // requirement, so it does not depend on the player.
            foreach (Account a in new[] { over, under })
            {
                var r = new JsonObject();
                ((Delegate)handlers["self|info"]).DynamicInvoke(Activator.CreateInstance(typeof(GameSocket), Own, null, new object[] { state, a, null }, null), new JsonObject(), r);
                // Whole JSON strings are compared, so any extra field or a different key order
                // also fails the test.
                Assert.Equal("{\"Characters\":3,\"GameScore\":600}", r["SystemCondition"]["GroupRank"].ToJsonString());
            }
        }

        [Fact]
        public void A_ranked_order_names_each_picked_character_once()
        {
            // An order is valid only when it is a rearrangement of the picked IDs. A repeated ID,
            // a missing ID and a foreign ID are each refused below.
            var picked = new System.Collections.Generic.List<int> { 1, 2, 3 };
            Assert.True(GameSocket.RankedOrderValid(picked, new() { 3, 1, 2 }));
            Assert.False(GameSocket.RankedOrderValid(picked, new() { 1, 1, 2 }));
            Assert.False(GameSocket.RankedOrderValid(picked, new() { 1, 2 }));
            Assert.False(GameSocket.RankedOrderValid(picked, new() { 1, 2, 4 }));
        }
    }
}
