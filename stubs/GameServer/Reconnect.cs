// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: a battle outlives its player's socket. A fight whose socket closes waits (its
    /// clock runs on; nothing plays) until the account logs in again: the login's room|reconnect says so, and the
    /// client's own room|reconnect is answered with user|reset, the table as it stands, after which the table runs on.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The game id the client's reconnect handler resumes a battle for.</summary>
        private const int GameIdBattle = 400;

        /// <summary>Fights left by a closed socket, by account id.</summary>
        private static readonly ConcurrentDictionary<int, BattleTable> Suspended = new ConcurrentDictionary<int, BattleTable>();

        /// <summary>This session's socket has closed: a fight still running waits for the account's next login.</summary>
        private void SuspendTable()
        {
            if (_table is { Ended: false, State: BattleTable.StateFighting })
                Suspended[_account.ID] = _table;
        }

        /// <summary>
        /// The client's room|reconnect, sent once its battle scene is up again. Its reconnect handler would answer a
        /// room|reconnect by asking again, so the answer is what the battle reads: user|reset.
        /// </summary>
        private void ResumeTable(JsonObject r)
        {
            r["t"] = "user";
            r["m"] = "reset";
            if (!Suspended.TryRemove(_account.ID, out BattleTable table) || table.Ended)
            {
                Fail(r, "no battle to resume");
                return;
            }
            _table = table;
            long now = Program.NowMs();
            r["MatchType"] = 0;
            r["SceneID"] = table.SceneID;
            r["Now"] = now;
            // Not a state the client names (round init, round end, waiting): the table is rebuilt as it stands.
            r["TableState"] = "TableFight";
            r["AutoFight"] = table.User.AutoFight;
            // UserResetComment takes a ChapterMainKey or ChapterCharacterKey other than "" (absent included) for a story table.
            JsonObject init = TableInit();
            init["ChapterMainKey"] ??= "";
            init["ChapterCharacterKey"] ??= "";
            // The client rebuilds each board from its player in the init: the cards and the selection as they stand.
            BattleTable.Side[] sides = { table.User, table.Bot };
            for (int i = 0; i < sides.Length; i++)
            {
                init["Players"][i]["CardInfo"] = BattleTable.CardInfo(sides[i], "Add", null, now)["CardInfo"].DeepClone();
                init["Players"][i]["PosIDs"] = new JsonArray(sides[i].Selection.Select(x => (JsonNode)x).ToArray());
            }
            r["TableInit"] = init;
            JsonObject fight = BattleTable.Packet("fight", BattleTable.CardInfo(table.User, "Add", null, now), BattleTable.CardInfo(table.Bot, "Add", null, now));
            fight["TimeArgs"] = BattleTable.Times(table.FightEnd - BattleTable.FightMs, BattleTable.FightMs);
            fight["OverTimeArgs"] = new JsonArray(BattleTable.Times(table.FightEnd, BattleTable.OverTimeMs));
            r["TableFight"] = fight;
            r["TableCardInfoPause"] = BattleTable.Packet("cardInfoPause");
            r["TableBuff"] = BattleTable.Packet("buff");
            r["TableOverTime"] = new JsonObject { ["OverTimeCount"] = table.InOverTime ? 1 : 0 };
            // The bot takes up its play again after its usual pause, once the client has rebuilt the table.
            table.Bot.NextPlay = now + BattleTable.BotIntervalMs;
            _ = RunTable(table);
        }
    }
}
