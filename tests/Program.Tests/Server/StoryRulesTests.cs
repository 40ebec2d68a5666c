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
    /// <summary>The server stand-in's story rules: a stage opens once its prerequisite is cleared, and its reward is
    /// granted on the first clear only.</summary>
    public class StoryRulesTests
    {
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly GameSocket _socket;

        public StoryRulesTests()
        {
            var state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
            Account account = state.AccountFor("story-rules");
            _socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), Own, null, new object[] { state, account, null }, null);
        }

        /// <summary>room|pVE for a stage with the account's first character, through the server's own handler.</summary>
        private JsonObject EnterStage(string chapter, int stage)
        {
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var q = new JsonObject { ["t"] = "room", ["m"] = "pVE", ["ChapterMainKey"] = chapter, ["ChapterCharacterKey"] = "", ["ChapterSceneID"] = stage, ["SelectCharacterID"] = 100001 };
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers["room|pVE"]).DynamicInvoke(_socket, q, r);
            return r;
        }

        /// <summary>Ends the stage's table with the player the winner; the finishPVE that follows its result.</summary>
        private JsonObject Win()
        {
            var table = (BattleTable)typeof(GameSocket).GetField("_table", Own).GetValue(_socket);
            table.End(table.ResultMode, table.User);
            var packets = (System.Collections.Generic.IEnumerable<JsonObject>)typeof(GameSocket).GetMethod("Settled", Own).Invoke(_socket, new object[] { table });
            return packets.Last(p => (string)p["m"] == "finishPVE");
        }

        [Fact]
        public void AStageOpensAfterItsPrerequisiteAndGrantsItsRewardOnce()
        {
            Assert.NotEqual(0, (int)EnterStage("S1C02", 1)["e"]);   // S1C02 needs S1C01 stage 1

            Assert.Equal(0, (int)EnterStage("S1C01", 1)["e"]);
            JsonObject first = Win();
            Assert.Equal("finishPVE", (string)first["m"]);
            Assert.NotEmpty(first["Players"][0]["Awards"].AsArray());

            Assert.Equal(0, (int)EnterStage("S1C01", 1)["e"]);
            Assert.Empty(Win()["Players"][0]["Awards"].AsArray());  // cleared before: nothing again

            Assert.Equal(0, (int)EnterStage("S1C02", 1)["e"]);
        }
    }
}
