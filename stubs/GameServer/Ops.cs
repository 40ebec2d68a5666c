// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// Account deletion (self|lock), the maintenance broadcast a connecting client gets before the maintenance
    /// window, and the kick of an account's older connection when it logs in elsewhere.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>How long a deletion request waits before the account is deleted (a guess: nothing in the client names it).</summary>
        private const long AccountDeleteDelayMs = 7L * 24 * 60 * 60 * 1000;
        /// <summary>The kick reason for a login elsewhere (not one the client names, so it shows its default kick message).</summary>
        private const string KickLoggedInElsewhere = "LoggedInElsewhere";

        /// <summary>The session serving each open socket, so another session can push to it.</summary>
        private static readonly ConcurrentDictionary<WebSocket, GameSocket> Sessions = new ConcurrentDictionary<WebSocket, GameSocket>();

        /// <summary>Disable true asks for the account's deletion after the delay, false withdraws it.</summary>
        private void SelfLock(JsonObject q, JsonObject r)
        {
            bool disable = q["Disable"] is JsonValue v && v.TryGetValue(out bool b) && b;
            _account.AccountDelTimeup = disable ? Program.NowMs() + AccountDeleteDelayMs : 0;
            r["Disable"] = disable;
            r["AccountDelTimeup"] = _account.AccountDelTimeup;
        }

        /// <summary>Before the maintenance window a connecting client is told when it begins and ends.</summary>
        private JsonObject MaintainBroadcast()
        {
            long now = Program.NowMs();
            if (Program.MaintenanceStart <= now) return null;
            JsonObject push = Reply("marquee", "maintainBroadcast", "");
            push["MarqueeID"] = 1;
            push["Messages"] = new JsonArray(new JsonObject
            {
                ["LanguageType"] = "en",
                ["Title"] = "Maintenance",
                ["Content"] = $"The server goes into maintenance at {DateTimeOffset.FromUnixTimeMilliseconds(Program.MaintenanceStart):yyyy/MM/dd HH:mm} UTC.",
            });
            push["StartTime"] = Program.MaintenanceStart;
            push["EndTime"] = Program.MaintenanceEnd;
            push["ServerTime"] = now;
            push["IsCancel"] = false;
            return push;
        }

        /// <summary>Tells the older connection of the account why it ends, then closes it.</summary>
        private static async Task KickPrevious(WebSocket previous)
        {
            if (Sessions.TryGetValue(previous, out GameSocket old))
            {
                JsonObject kick = Reply("kick", "customer", "");
                kick["c"] = KickLoggedInElsewhere;
                await old.Send(kick, "push");
            }
            await previous.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "logged in elsewhere", CancellationToken.None);
        }
    }
}
