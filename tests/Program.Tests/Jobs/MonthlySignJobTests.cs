using System.Linq;
using Lobby;
using UnityEngine;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The monthly sign-in: the automatic sign-in at lobby entry signs today, the right menu's check-in entry shows
    /// today signed and signs nothing again, and the server refuses the same day a second time.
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
            Assert.Contains(_run.ServerLog, l => l.Contains("{\"t\":\"signin\",\"m\":\"record\",\"Day\":0} -> {\"t\":\"signin\",\"m\":\"record\",\"e\":0"));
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
            // Opening the page sent no record of its own: the one above is the only one since.
            Assert.Single(_run.ServerLog.Skip(before), l => l.Contains("\"m\":\"record\""));

            _run.Game.Input("click " + Page + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !CanvasMonthlySign.IsOpened, 60), "the sign-in page stayed open");
        }
    }
}
