using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's battle pass rules that the result's pass exp tip rests on.</summary>
    public class PassRulesTests
    {
        private static readonly JsonObject Pass = new SpecData(Path.Combine(AppContext.BaseDirectory, "data")).Settings("PassTickets")
            .First(s => (string)s["PASS_TICKET_TYPE"] == "NormalPassTicket");

        [Fact]
        public void Battle_pass_exp_stops_at_the_daily_limit_and_starts_again_the_next_day()
        {
            var pass = new Account.PassProgress();
            JsonObject ticket = null;
            for (int i = 0; i < 9; i++) ticket = GameSocket.PassExpGranted(Pass, pass, true, "2026-12-14");
            Assert.Equal(180, (int)ticket["ExpGained"]);                         // 9 victories of 20 (the limit is 200)
            Assert.Equal(2, (int)ticket["ExpLv"]);                               // level 1's 100 covered
            Assert.Equal(80, pass.Exp);
            ticket = GameSocket.PassExpGranted(Pass, pass, false, "2026-12-14");  // a defeat's 10
            ticket = GameSocket.PassExpGranted(Pass, pass, true, "2026-12-14");   // only 10 of 20 left today
            Assert.Equal(200, (int)ticket["ExpGained"]);
            Assert.True((int)ticket["ExpGained"] >= (int)ticket["ExpDailyMax"]);   // the tip's "full" branch
            GameSocket.PassExpGranted(Pass, pass, true, "2026-12-14");
            Assert.Equal(100, pass.Exp);                                         // nothing past the limit
            ticket = GameSocket.PassExpGranted(Pass, pass, true, "2026-12-15");
            Assert.Equal(20, (int)ticket["ExpGained"]);
            Assert.Equal(120, pass.Exp);
        }
    }
}
