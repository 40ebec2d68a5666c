/*
 * Exercises the game server's account rules in-process, with no network. Each test builds a
 * ServerState from the spec data and creates two accounts. It then reaches the server's non-public
 * members by reflection: the socket constructor, the static Handlers table, Tally and Settle. Ask
 * reproduces one request as the socket would handle it. Tests either set account fields directly
 * or feed results through Tally and Settle, then read the JSON each handler writes back.
 */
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
    /// <summary>The server stand-in's academy card rules: its sections from the account's matches, story and club boss
    /// runs; a hidden card shows another player its name only; the avatar saved only when owned; an account level reached
    /// by the normal score stays redeemable after a loss.</summary>
    public class AcademyRulesTests
    {
        /// <summary>
        /// Non-public instance members; used both for GameSocket's constructor and for Settle.
        /// </summary>
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// xUnit builds a new instance per test, so each test starts from fresh state and fresh
        /// accounts.
        /// </summary>
        private readonly ServerState _state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
        private readonly Account _me, _other;

        public AcademyRulesTests()
        {
            _me = _state.AccountFor("academy-me");
            _other = _state.AccountFor("academy-other");
        }

        /// <summary>A request of that account through the server's own handler.</summary>
        private JsonObject Ask(Account account, string key, JsonObject q)
        {
            // A socket bound to the given account; the third constructor argument is left null.
            var socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), Own, null, new object[] { _state, account, null }, null);
            // Handlers is a static table keyed as "group|method", each entry taking the socket,
            // the query and the reply.
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The reply starts with e = 0; a handler that refuses overwrites it, as the icon
            // test's 32 shows.
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers[key]).DynamicInvoke(socket, q, r);
            return r;
        }

        [Fact]
        public void TheCardsSectionsComeFromTheAccountAndAHiddenCardShowsOthersTheNameOnly()
        {
            MethodInfo tally = typeof(GameSocket).GetMethod("Tally", BindingFlags.NonPublic | BindingFlags.Static);
            // Wins at 10 and 20, a loss at 5, then a win at 15. This gives Wins 3, TotalGames 4,
            // HighestWinStreak 2 (the streak broken by the loss), and ScoreMax 20, the highest of
            // the four.
            foreach ((int result, int score) in new[] { (BattleTable.ResultVictory, 10), (BattleTable.ResultVictory, 20), (BattleTable.ResultDefeat, 5), (BattleTable.ResultVictory, 15) })
                tally.Invoke(null, new object[] { _me, GameSocket.RecordDuel, result, score });
            _me.RankScore = 15;
            _me.LastMainKey = "S1C02";
            _me.LastMainStage = 1;
            // Day bosses 11 and 21 are both the monster "Training Slime", 12 is "Hall Golem".
            _state.Clubs.Add(new Club { DayBossRuns =
            {
                new Club.BossRun { AccountID = _me.ID, BossID = 11, Damage = 500 },
                new Club.BossRun { AccountID = _me.ID, BossID = 21, Damage = 700 },
                new Club.BossRun { AccountID = _me.ID, BossID = 12, Damage = 300 },
                new Club.BossRun { AccountID = _other.ID, BossID = 11, Damage = 900 },
            } });

            JsonObject card = Ask(_me, "academy|info", new JsonObject { ["PlayerAccount"] = "" });
            Assert.Equal("{\"CardRoomType\":0,\"Wins\":3,\"TotalGames\":4,\"HighestWinStreak\":2,\"Score\":15,\"ScoreMax\":20}", card["Battles"][0].ToJsonString());
            // Only duel results were tallied, so the second room type's entry stays at zero games.
            Assert.Equal(0, (int)card["Battles"][1]["TotalGames"]);
            // The story section echoes the last cleared chapter and stage set above.
            Assert.Equal("{\"ChapterMainKey\":\"S1C02\",\"ChapterSceneID\":1}", card["Story"].ToJsonString());
            JsonNode slime = card["Bosses"].AsArray().Single(b => (string)b["MonsterName"] == "Training Slime");
            // Bosses 11 and 21 merge under one monster, so its personal best is the larger of 500
            // and 700. The world best of 900 comes from the other account.
            Assert.Equal(("ClubDailyBoss", 700L, 900L), ((string)slime["BossType"], (long)slime["PersonalBest"], (long)slime["WorldBest"]));
            Assert.Equal(300L, (long)card["Bosses"].AsArray().Single(b => (string)b["MonsterName"] == "Hall Golem")["WorldBest"]);
            Assert.Null(Ask(_other, "academy|info", new JsonObject { ["PlayerAccount"] = "" })["Story"]);   // no stage cleared

            Assert.False((bool)Ask(_me, "academy|visibility", new JsonObject { ["IsPublic"] = false })["IsPublic"]);
            // Asked by name from another account, the hidden card gives its visibility flag and
            // nickname only.
            JsonObject seen = Ask(_other, "academy|info", new JsonObject { ["PlayerAccount"] = _me.Name });
            Assert.Equal((false, _me.NickName), ((bool)seen["IsPublic"], (string)seen["PlayerNickname"]));
            Assert.Null(seen["Battles"]);
            // Hiding does not apply to the owner's own view.
            JsonObject own = Ask(_me, "academy|info", new JsonObject { ["PlayerAccount"] = "" });
            Assert.False((bool)own["IsPublic"]);
            Assert.NotNull(own["Battles"]);
        }

        [Fact]
        public void AnAccountLevelReachedStaysRedeemableAfterANormalLossTakesTheScoreBelowIt()
        {
            _me.RankScore = 100;                                                         // level 2's SCORE_SUM
            var user = new BattleTable.Side { Account = _me.Name, CharacterID = _me.Characters[0].CharacterID };
            var table = new BattleTable(_state.Spec, 1, 1, user, new BattleTable.Side { Account = "bot", IsBot = true }, new Random(1));
            // The bot wins, so Settle books a normal loss for the account.
            table.Winner = table.Bot;
            var socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), Own, null, new object[] { _state, _me, null }, null);
            typeof(GameSocket).GetMethod("Settle", Own).Invoke(socket, new object[] { table });
            // The loss takes 10 off, from 100 to 90.
            Assert.Equal(90, _me.RankScore);

            JsonObject list = Ask(_me, "accountuplv|prizelist", new JsonObject());
            // MaxScore keeps the peak of 100, which is what holds level 2 open below the current
            // score.
            Assert.Equal((100, 90), ((int)list["MaxScore"], (int)list["CurScore"]));
            long gold = _me.GoldCoin;
            JsonObject redeem = Ask(_me, "accountuplv|prizeredeem", new JsonObject { ["PrizeredeemLvs"] = new JsonArray(2, 3) });
            Assert.Equal(2, (int)redeem["List"].AsArray().Single()["PrizeredeemLv"]);   // level 3 (200) was never reached
            // Level 2 alone pays 100 gold.
            Assert.Equal(gold + 100, _me.GoldCoin);
        }

        [Fact]
        public void TheAvatarIsSavedOnlyWhenTheAccountOwnsIt()
        {
            // The last icon in the account's list, so it is owned.
            int owned = _me.Icons.Last();
            JsonObject ok = Ask(_me, "self|icon", new JsonObject { ["NewIconID"] = owned });
            Assert.True((bool)ok["IsOk"]);
            Assert.Equal(owned, _me.Icon);

            JsonObject refused = Ask(_me, "self|icon", new JsonObject { ["NewIconID"] = 100301 });
            // Refused with error 32, and the icon saved before stays.
            Assert.Equal(32, (int)refused["e"]);
            Assert.Equal(owned, _me.Icon);
        }
    }
}
