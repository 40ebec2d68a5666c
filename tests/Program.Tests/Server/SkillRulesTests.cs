/*
 * Tests `skill|uplv` for character 100001's skill 100101 by invoking its handler on a socket bound
 * to a fresh account. `UpLv` sends the one-skill request and returns the response with its error
 * code. Gold and shards are set so that two upgrades spend them exactly. A third attempt at the
 * maximum must then leave everything unchanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's skill upgrade: each level's SkillUpLvs cost, and no upgrade past the row's MAX.</summary>
    public class SkillRulesTests
    {
        [Fact]
        public void EachLevelCostsItsOwnRowEntryAndTheRowsMaxIsRefused()
        {
            var state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
            Account account = state.AccountFor("skill-rules");
            var socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { state, account, null }, null);
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            JsonObject UpLv()
            {
                var r = new JsonObject { ["e"] = 0 };
                ((Delegate)handlers["skill|uplv"]).DynamicInvoke(socket, new JsonObject
                {
                    ["CharacterID"] = 100001,
                    ["UpLv"] = new JsonArray(new JsonObject { ["SkillID"] = 100101 }),
                }, r);
                return r;
            }
            // Skill 100101 is R: level 2 costs DATA[2] (400 gold, 20 shards), level 9 DATA[9] (1800, 90); MAX is 10.
            account.GoldCoin = 2200;
            // 2200 gold is 400 + 1800 and 110 shards is 20 + 90, so the two upgrades below empty
            // both exactly.
            account.Items["SkillCurrency|100101"] = 110;
            // From level 2 the upgrade takes 400 and 20, leaving 1800 gold, 90 shards and level 3.
            account.Skills[100001][100101] = 2;
            Assert.Equal(0, (int)UpLv()["e"]);
            Assert.Equal((1800L, 90L, 3), (account.GoldCoin, account.Items["SkillCurrency|100101"], account.Skills[100001][100101]));
            // Jumping straight to 9, the next upgrade takes 1800 and 90, leaving 0, 0 and level
            // 10.
            account.Skills[100001][100101] = 9;
            Assert.Equal(0, (int)UpLv()["e"]);
            Assert.Equal((0L, 0L, 10), (account.GoldCoin, account.Items["SkillCurrency|100101"], account.Skills[100001][100101]));
            // Gold and shards are more than enough, so the refusal can only come from the level
            // limit of 10.
            account.GoldCoin = 5000;
            account.Items["SkillCurrency|100101"] = 500;
            Assert.NotEqual(0, (int)UpLv()["e"]);
            // A refused upgrade spends nothing and keeps the level.
            Assert.Equal((5000L, 500L, 10), (account.GoldCoin, account.Items["SkillCurrency|100101"], account.Skills[100001][100101]));
        }
    }
}
