/*
 * Tests the lobby guide's one free draw and its one-time reward. A server state and an account are
 * built from the test data folder, and a socket bound to that account is created through its
 * non-public constructor. `Send` calls the socket's static handler table directly with a request
 * and a response object. The single test runs the draw and then the reward on the same account,
 * and checks that each repeated call changes nothing.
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
    /// <summary>The server stand-in's lobby-guide rewards: the guide's one free draw, and a guide's reward granted once.</summary>
    public class GuideRulesTests
    {
        private readonly GameSocket _socket;
        private readonly Account _account;

        public GuideRulesTests()
        {
            var state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
            _account = state.AccountFor("guide-rules");
            // `GameSocket`'s constructor is not public, so `Activator` needs `NonPublic |
            // Instance`. The socket holds `_account`, so every handler call changes that account.
            _socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { state, _account, null }, null);
        }

        /// <summary>A guide packet through the server's own handler.</summary>
        private JsonObject Send(string key, JsonObject q)
        {
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // `e` is set to 0 first. A handler that accepts the request leaves it at 0, and a
            // refusal shows as a nonzero value, which the second draw check relies on.
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers[key]).DynamicInvoke(_socket, q, r);
            return r;
        }

        [Fact]
        public void TheGuidesDrawGivesALackingCharacterOnceAndAGuidesRewardIsGrantedOnce()
        {
            // Taking the count before the draw lets the test prove that exactly one character was
            // added.
            int owned = _account.Characters.Count;
            JsonObject spin = Send("guide|gachaspin", new JsonObject());
            Assert.True((bool)spin["IsOK"]);
            // The test reads only the first award of the first spin group. Its `TargetID` must
            // name the character that was just added.
            var award = spin["SpinAwards"][0][0];
            Assert.Equal("CharacterID", (string)award["PrizeType"]);
            Assert.Equal(owned + 1, _account.Characters.Count);
            Assert.Contains(_account.Characters, c => c.CharacterID.ToString() == (string)award["TargetID"]);
            Assert.NotEqual(0, (int)Send("guide|gachaspin", new JsonObject())["e"]);   // the free draw is used
            Assert.Equal(owned + 1, _account.Characters.Count);

            // A prize's shards (the client's "skill-character" key) are kept under the skill.
            _account.Items.TryGetValue("SkillCurrency|100101", out long shards);
            // Each call builds the same request, so a refusal on the second call can only come
            // from the reward being recorded as taken.
            JsonObject Reward() => Send("guide|rewardget", new JsonObject
            {
                ["s"] = "ester",
                ["Awards"] = new JsonArray(new JsonObject { ["PrizeType"] = "SkillCurrency", ["TargetID"] = "100101-100001", ["Amount"] = 10L }),
            });
            Assert.True((bool)Reward()["IsOK"]);
            // The `TargetID` "100101-100001" is credited under the key with the part before the
            // dash. A missing key reads as 0 from `TryGetValue`, so 0 becomes 10.
            Assert.Equal(shards + 10, _account.Items["SkillCurrency|100101"]);
            Assert.False((bool)Reward()["IsOK"]);   // taken before: nothing again
            Assert.Equal(shards + 10, _account.Items["SkillCurrency|100101"]);
        }
    }
}
