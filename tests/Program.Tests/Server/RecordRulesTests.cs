using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The answers the server stand-in computes from the battles it keeps for the records: another player's
    /// statistics and friend card, and the ranked (3v3) records.</summary>
    public class RecordRulesTests
    {
        private readonly ServerState _state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));

        private JsonObject Send(Account asker, string key, JsonObject q)
        {
            var socket = Activator.CreateInstance(typeof(GameSocket), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _state, asker, null }, null);
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers[key]).DynamicInvoke(socket, q, r);
            return r;
        }

        /// <summary>A kept battle of the account (newest first as the server files them) against a bot.</summary>
        private static void Battle(Account a, int character, int result, long table = 0) => a.BattleRecords.Insert(0, new Account.BattleRecord
        {
            RoundID = a.BattleRecords.Count + 1, TableID = table, ResultTime = a.BattleRecords.Count + 1,
            Players =
            {
                new Account.RecordPlayer { Account = a.Name, CharacterID = character, ResultType = result },
                new Account.RecordPlayer { Account = "bot", CharacterID = 100002, ResultType = result == 2 ? 2 : 1 - result },
            },
        });

        [Fact]
        public void Statistics_and_the_friend_card_count_the_kept_battles_and_ranked_records_group_their_rounds()
        {
            Account me = _state.AccountFor("records-me"), other = _state.AccountFor("records-other");
            var q = new JsonObject { ["PlayerAccount"] = other.Name };
            JsonObject stats = Send(me, "result|statistics", q);
            Assert.Equal((0, 0, 0), ((int)stats["Wins"], (int)stats["TotalGames"], (int)stats["HighestWinStreak"]));
            Assert.Equal(other.Characters[0].CharacterID, (int)stats["MostUseCharacterID"]);   // no battle yet: the first owned

            // Oldest first: W W L W W W T L, the last three with 100003; 100001 and 100003 are played four times each.
            foreach (var (character, result) in new[] { (100001, 1), (100001, 1), (100001, 0), (100001, 1), (100003, 1), (100003, 1), (100003, 2), (100003, 0) })
                Battle(other, character, result);
            stats = Send(me, "result|statistics", q);
            Assert.Equal((5, 8, 3), ((int)stats["Wins"], (int)stats["TotalGames"], (int)stats["HighestWinStreak"]));
            Assert.Equal(100003, (int)stats["MostUseCharacterID"]);   // a tie goes to the one played last
            JsonNode card = Send(me, "friend|detail", q)["Detail"];
            Assert.Equal((5, 2), ((int)card["Win"], (int)card["Lose"]));   // a tie is neither

            // Ranked: two rounds of table 7 (and a single battle between them) under one group record, rounds in order.
            Battle(me, 100001, 0, 7);
            Battle(me, 100001, 1);
            Battle(me, 100002, 0, 7);
            me.GroupRecords.Add(new Account.GroupRecord { TableID = 7, SeasonID = 1, ResultTime = 9, Scores = "[{\"Account\":\"x\",\"AddScore\":-15}]" });
            JsonNode group = Send(me, "battlereview|scoregroup", new JsonObject())["Records"].AsArray().Single();
            Assert.Equal(7L, (long)group["TableID"]);
            Assert.Equal(new[] { 1L, 3L }, group["Rounds"].AsArray().Select(x => (long)x["RoundID"]));
            Assert.Equal(-15, (int)group["Scores"][0]["AddScore"]);
        }
    }
}
