using System;
using System.Linq;
using Lobby;
using UnityEngine;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The monthly sign-in: the automatic sign-in at lobby entry signs today, the right menu's check-in entry shows
    /// today signed and signs nothing again, and the server refuses the same day a second time. A past day is made up
    /// once, paid in diamonds; the next make-up, which the diamonds left do not cover, sends the player to the store.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class MonthlySignJobTests
    {
        private const string Page = "LobbyMGR/actorScript/RightLayer/Cav_MonthlySign(Clone)/";

        private readonly GameFixture _run;

        public MonthlySignJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        [Fact]
        public void Lobby_entry_signs_today_the_check_in_entry_shows_it_signed_and_the_same_day_again_is_refused()
        {
            // The sign-in page the lobby opened at entry asked for today (Day 0) and the server signed it.
            Assert.True(_run.ServerLogged(l => l.Contains("{\"t\":\"signin\",\"m\":\"record\",\"Day\":0} -> {\"t\":\"signin\",\"m\":\"record\",\"e\":0")), "the server's answer was not logged");
            int before = _run.ServerLog.Length;

            _run.Game.Input("click " + JobTests.RightMenu(_run.Game, RightListName.MonthlySign));
            Assert.True(_run.Game.WaitFor(() => CanvasMonthlySign.IsOpened, 60), "the check-in entry did not open the sign-in page");
            // Today's cell carries its stamp.
            Assert.True(_run.Game.WaitFor(() => GameObject.Find(Page + "Grid/Cell" + MonthlySignSource.Inst.Info.Today + "/Stamp") is GameObject s && s.activeInHierarchy, 60), "today was not shown signed");

            MonthlySignRecordResult again = null;
            _run.Game.OnMain(() => MonthlySignSource.Inst.Record(0, r => again = r));
            Assert.True(_run.Game.WaitFor(() => again != null, 60));
            Assert.Equal(MonthlySignRecordError.Other, again.Error);
            Assert.Contains("already signed", again.ErrString);
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"record\""), before), "the server's answer was not logged");
            // Opening the page sent no record of its own: the one above is the only one since.
            Assert.Single(_run.ServerLog.Skip(before), l => l.Contains("\"m\":\"record\""));

            _run.Game.Input("click " + Page + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !CanvasMonthlySign.IsOpened, 60), "the sign-in page stayed open");
        }

        [Fact]
        public void A_past_day_is_made_up_for_30_diamonds_and_the_next_one_unpaid_goes_to_the_store()
        {
            // A new account three days old (so this month's past days since then are open) holding 30 diamonds.
            int today = DateTime.UtcNow.Day;
            if (today < 3) return;   // the month's first two days have not two past days to make up
            long created = DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeMilliseconds();
            using var server = new OpsJobTests.OtherServer("--new-account", $"{{\"CreatedAt\":{created},\"GammaCoin\":30,\"GammaFree\":0}}");
            using var game = server.StartGame();
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine("[S2C] signin|record", 300), "the lobby's sign-in did not run");
            const string Prize = "click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose";

            // Yesterday's cell offers the make-up; confirmed, the server signs it for the first price.
            game.Input(Prize, "wait 1", "click " + Page + "Grid/Cell" + (today - 1), "wait 1", "click " + Page + "MakeupPanel/btn_MakeupOk");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains($"\"m\":\"record\",\"Day\":{today - 1}}} -> ")
                && l.Contains("\"e\":0") && l.Contains($"{{\"Day\":{today - 1},\"Type\":3,\"Cost\":30")), 60), "the make-up was not signed for 30 diamonds");

            // The next make-up costs 60 with none left: its confirm goes to the store and sends nothing.
            int from = game.Log.Length;
            game.Input(Prize, "wait 1", "click " + Page + "Grid/Cell" + (today - 2), "wait 1", "click " + Page + "MakeupPanel/btn_MakeupOk");
            Assert.True(game.WaitForLine("前往位置[Shop]", 60, from), "the unpaid make-up did not go to the store");
            Assert.DoesNotContain(server.Log, l => l.Contains($"\"Day\":{today - 2}}} -> "));
            Assert.DoesNotContain(game.Log, l => l.StartsWith("[Exception]"));
        }
    }
}
