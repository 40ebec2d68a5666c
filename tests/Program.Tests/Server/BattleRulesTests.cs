/*
 * Tests the battle table's chain rules and one full attack that ends a table, using spec data
 * loaded from the data folder beside the test assembly. The chain test builds a board of identical
 * attack cards, changes single cells, and checks IsLegalChain and CanRelease on lists of board
 * indexes. Those paths read the board as rows of four: 0 to 4 is one step down, and 3 to 4 crosses
 * the end of a row. The second test starts a table, holds the bot still, selects and releases a
 * chain, then ticks the table until it ends and reads the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's battle rules that the client's battle rests on.</summary>
    public class BattleRulesTests
    {
        /// <summary>
        /// Static, so every test in the class shares one loaded spec.
        /// </summary>
        private static readonly SpecData Spec = new SpecData(Path.Combine(AppContext.BaseDirectory, "data"));

        /// <summary>A board of attack cards (AttributesType 0) with the given cells changed.</summary>
        private static BattleTable.Card[] Board(Action<BattleTable.Card[]> change = null)
        {
            // Every cell starts as skill 100101 of type 0, so any orthogonal path is a same-type
            // chain until a cell is changed.
            var board = Enumerable.Range(0, BattleTable.BoardSize)
                .Select(_ => new BattleTable.Card { SkillID = 100101, AttributesType = 0 }).ToArray();
            // The change runs after every cell exists, so it may edit a card's fields or replace a
            // cell with null.
            change?.Invoke(board);
            return board;
        }

        [Fact]
        public void ChainIsTheClientsRule()
        {
            // Cell 1 becomes a blank and cell 2 another type; the rest keep skill 100101 and type
            // 0.
            var board = Board(b =>
            {
                b[1].SkillID = 0;          // blank card
                b[2].AttributesType = 1;   // other type
            });
            Assert.True(BattleTable.CanRelease(board, new[] { 0, 1 }));        // a blank card may follow
            Assert.True(BattleTable.CanRelease(board, new[] { 4, 0, 1, 5 }));  // up, right, down
            Assert.False(BattleTable.IsLegalChain(board, new[] { 1, 0 }));     // a chain starts on a skill
            Assert.False(BattleTable.IsLegalChain(board, new[] { 0, 5 }));     // diagonal
            Assert.False(BattleTable.IsLegalChain(board, new[] { 3, 4 }));     // row wrap is no neighbour
            Assert.False(BattleTable.IsLegalChain(board, new[] { 3, 2 }));     // other type
            Assert.False(BattleTable.IsLegalChain(board, new[] { 0, 1, 0 }));  // a card twice
            Assert.True(BattleTable.IsLegalChain(board, new[] { 0 }));
            Assert.False(BattleTable.CanRelease(board, new[] { 0 }));          // one card is no release
            // Path 0,1 passed above while cell 1 was a blank card, so this refusal comes from the
            // null cell alone.
            board[1] = null;
            Assert.False(BattleTable.IsLegalChain(board, new[] { 0, 1 }));     // empty cell
        }

        [Fact]
        public void AnAttackThatTakesTheLastHpEndsTheTableWithItsCasterTheWinner()
        {
            var user = new BattleTable.Side { Account = "u", CharacterID = 100001, Skills = { new[] { 100101, 1 } } };
            var bot = new BattleTable.Side { Account = "b", CharacterID = 100002, IsBot = true };
            // The seeded Random makes each run of the table draw the same way.
            var table = new BattleTable(Spec, 1, 1, user, bot, new Random(1));
            var outbox = new List<JsonObject>();
            long now = 1000;
            // The board and the bot's HP are set after Fight, so the release below acts on this
            // known board and on 1 HP.
            table.Fight(now);
            // The bot's next play time lies past any tick, so only the user's attack acts on the
            // table.
            bot.NextPlay = long.MaxValue;
            user.Board = Board();
            bot.HP = 1;

            // Select refuses the diagonal path 0,5 and returns false.
            Assert.False(table.Select(user, new[] { 0, 5 }, outbox, "selectCard"));
            Assert.True(table.Select(user, new[] { 0, 1 }, outbox, "selectCard"));
            // The release happens at `now`; its hit lands in a later Tick, not here.
            Assert.True(table.ReleaseSelection(user, now, outbox));
            Assert.Null(user.Board[12]);                                       // the column fell
            // A tick 1 ms later returns false while the table goes on.
            Assert.False(table.Tick(now + 1, outbox));                         // still casting
            // A tick a minute later returns true, and the asserts below read the ended table.
            Assert.True(table.Tick(now + 60000, outbox));

            Assert.Equal(0, bot.HP);
            Assert.Equal(BattleTable.ResultVictory, table.ResultTypeOf(user));
            Assert.Equal(BattleTable.ResultDefeat, table.ResultTypeOf(bot));
            Assert.Equal(BattleTable.ResultModeNormal, table.ResultMode);
            // The last "hit" packet lists the bot's account "b" as its first player.
            JsonObject hit = outbox.Last(p => (string)p["m"] == "hit");
            Assert.Equal("b", (string)hit["Players"][0]["Account"]);
        }
    }
}
