// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: the pass exp a normal match grants. Each running NormalPassTicket row gives
    /// WIN_EXP for a victory, else LOSE_EXP, at most DAY_LIMIT a day, to the account's pass (the same progress the
    /// battle pass screen and passticket|buyexp use); the result's player reports it as NormalPassTicket.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>Grants a normal match's pass exp to every running normal pass; the result player's NormalPassTicket.</summary>
        private JsonArray BattlePassExp(bool victory)
        {
            long now = Program.NowMs();
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            return new JsonArray(_state.Spec.Settings("PassTickets")
                .Where(s => (string)s["PASS_TICKET_TYPE"] == "NormalPassTicket" && ((long?)s["START_TIME"] ?? 0) <= now
                    && (((long?)s["END_TIME"] ?? 0) == 0 || now <= (long?)s["END_TIME"]))
                .Select(s => (JsonNode)PassExpGranted(s, Pass((int?)s["PASS_TICKET_ID"] ?? 0), victory, today)).ToArray());
        }

        /// <summary>Adds a battle's pass exp, held under the row's daily limit (a new day starts again from 0), and
        /// reports the pass as the client reads it: ExpGained and ExpDailyAcc are the day's total, which its tip shows
        /// against ExpDailyMax.</summary>
        public static JsonObject PassExpGranted(JsonObject spec, Account.PassProgress p, bool victory, string today)
        {
            if (p.ExpDay != today)
            {
                p.ExpDay = today;
                p.ExpToday = 0;
            }
            int max = (int?)spec["DAY_LIMIT"] ?? 0;
            int gain = Math.Max(0, Math.Min((int?)spec[victory ? "WIN_EXP" : "LOSE_EXP"] ?? 0, max - p.ExpToday));
            p.ExpToday += gain;
            AddPassExp(spec, p, gain);
            return new JsonObject
            {
                ["ID"] = (int?)spec["PASS_TICKET_ID"] ?? 0,
                ["ExpLv"] = p.Level,
                ["ExpGained"] = p.ExpToday,
                ["ExpDailyAcc"] = p.ExpToday,
                ["ExpDailyMax"] = max,
                ["ExpUpState"] = 0,
                ["ExpUpStateValue"] = 1f,
            };
        }

        /// <summary>Adds pass exp; each level's NEXT_LV_EXP covered moves the pass up, to its last level.</summary>
        private static void AddPassExp(JsonObject spec, Account.PassProgress p, int amount)
        {
            JsonArray levels = PassLevels(spec);
            int NeedAt(int level) => (int?)levels.FirstOrDefault(l => (int?)l["LEVEL"] == level)?["NEXT_LV_EXP"] ?? 0;
            int maxLevel = levels.Select(l => (int?)l["LEVEL"] ?? 0).DefaultIfEmpty(1).Max();
            p.Exp += amount;
            while (p.Level < maxLevel && NeedAt(p.Level) > 0 && p.Exp >= NeedAt(p.Level))
            {
                p.Exp -= NeedAt(p.Level);
                p.Level++;
            }
        }
    }
}
