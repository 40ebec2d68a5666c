using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The ranked (qualifying) mode: the season's current-rank screen with its tier rewards and ranking; a game stopped in a battle
    /// is put back into it when it starts again and plays it to its result.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class RankedJobTests
    {
        private const string Setting = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/_lobbyFightSettingActor/";
        private const string Rank = "LobbyMGR/actorScript/OtherLayer/Cav_CurrentRank(Clone)/";

        private readonly GameFixture _run;

        public RankedJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        /// <summary>A new guest of a game process to the lobby home (the entry's prizes and sign-in closed), its mode list open, then the lines.</summary>
        private static void GuestToLobby(SecondGame game, params string[] then)
        {
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
            foreach (var line in JobTests.GuestInputs) game.Input(line);
            Assert.True(game.WaitForLine("[S2C] signin|record"), "the lobby did not open");
            game.Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose",
                "click LobbyMGR/actorScript/RightLayer/Cav_MonthlySign(Clone)/btn_CloseView",
                "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_SetMode");
            game.Input(then);
        }

        [Fact]
        public void The_ranked_mode_card_opens_the_current_rank_whose_reached_tier_is_claimed_once()
        {
            // A server whose accounts enter the season with 150 points: the tier from 100 (the second node) is reached.
            using var server = new OpsJobTests.OtherServer("--ranked-start-score", "150");
            using var game = server.StartGame();
            GuestToLobby(game, "click " + Setting + "_content/ModeTypeItem(Clone)[1]", "click " + Setting + "btn_ModeType");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"s\":\"Open\"") && l.Contains("\"RankScoreMax\":150")), 120), "the mode card did not ask for the season's tiers");

            game.Input("click " + Rank + "ScoreLayout/Item(Clone)[1]/btn_Click");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"s\":\"GetPrize\"") && l.Contains("{\"RankID\":102,\"IsRewardGet\":true}")), 120), "the tier was not claimed");
            Assert.Contains(server.Log, l => l.Contains("\"m\":\"prizeGet\"") && l.Contains("\"Awards\":[{\"PrizeType\":\"GammaCoin\""));

            // Tapped again, the claimed tier shows its reward and asks nothing; the screen opens again from the card.
            game.Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose",
                "click " + Rank + "ScoreLayout/Item(Clone)[1]/btn_Click",
                "click " + Rank + "TierRewardPopup/btn_TierRewardDim",
                "click " + Rank + "btn_Back",
                "click " + Setting + "btn_ModeType");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Count(l => l.Contains("\"s\":\"Open\"")) == 2, 120), "the screen did not open again");
            Assert.Single(server.Log, l => l.Contains("\"m\":\"prizeGet\""));
            // Its ranking button lists the season's players by their season score.
            game.Input("click " + Rank + "btn_Rank");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"m\":\"sortList\"") && l.Contains("\"RankScore\":150")), 120), "the season ranking was not asked for");
        }

        [Fact]
        public void A_game_stopped_in_a_battle_is_put_back_into_it_when_it_starts_again()
        {
            string saved = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"), "persistent");
            using (var first = new SecondGame(saved))
            {
                GuestToLobby(first, "click " + Setting + "_content/ModeTypeItem(Clone)[0]", "click " + Setting + "btn_StartBattle");
                Assert.True(first.WaitForLine("[S2C] table|fight", 180), "the battle did not start");
            }   // the game stops in the battle

            using var again = new SecondGame(saved);
            Assert.True(again.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not start again");
            again.Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(again.WaitForLine("[BigFSM] GameNormalState [onEnter]", 180), "the login did not go back to the battle");
            Assert.True(again.WaitForLine("[S2C] user|reset", 120), "the battle was not reset to its table");
            Assert.Contains(_run.ServerLog, l => l.Contains("{\"t\":\"room\",\"m\":\"reconnect\",\"Reconnect\":true} -> {\"t\":\"user\",\"m\":\"reset\",\"e\":0"));
            // The passive player loses the battle to the bot; the defeat screen's back button leads to the lobby.
            Assert.True(again.WaitForLine("[S2C] table|result", 240), "the battle did not end");
            bool back = false;
            for (int i = 0; i < 30 && !back; i++)
            {
                again.Input("click GameNormalMGR/actorScript/PublicLayer/Cav_Defeat(Clone)/btn_BackLobby");
                back = again.WaitForLine("[BigFSM] LobbyState [onEnter]", 2);
            }
            Assert.True(back, "the result screen did not lead back to the lobby");
        }
    }
}
