// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Lobby jobs: the announcement list, from the server's own table data/server/Announcements.json.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The announcements whose window (StartTime, EndTime in ms; 0 for none) holds now.</summary>
        private void AnnouncementList(JsonObject r)
        {
            long now = Program.NowMs();
            r["Announcements"] = new JsonArray(_state.Spec.Settings("Announcements")
                .Where(a =>
                {
                    long start = (long?)a["StartTime"] ?? 0, end = (long?)a["EndTime"] ?? 0;
                    return start <= now && (end == 0 || now < end);
                })
                .Select(a => a.DeepClone()).ToArray());
        }
    }
}
