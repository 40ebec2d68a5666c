using System.Linq;
using Xunit;
using OtherServer = Program.Tests.Jobs.OpsJobTests.OtherServer;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Clubs, played by two players on a server whose new accounts have cleared the story stage and earned the rank
    /// score the club gate asks (--new-account), with the diamonds a club costs: each player is a game process of its
    /// own, read through its log.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class ClubJobTests
    {
        private const string ClubReady = "{\"RankScore\":200,\"GammaCoin\":500,\"LastMainKey\":\"S1C02\",\"LastMainStage\":1,"
            + "\"ClearedStages\":{\"S1C01\":[1],\"S1C02\":[1]}}";
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Init = Right + "Cav_SocietiesInit(Clone)/";
        private const string Member = Right + "Cav_SocietiesMember(Clone)/";
        private const string Cell = Member + "LoopVerticalScroll/Viewport/Content/Item(Clone)";

        /// <summary>Gives the input again every few seconds until the log shows the line (the screen it needs may
        /// still be on its way).</summary>
        private static bool Until(SecondGame game, string line, params string[] input)
        {
            int from = game.Log.Length;
            for (int i = 0; i < 20; i++)
            {
                game.Input(input);
                if (game.WaitForLine(line, 6, from)) return true;
            }
            return false;
        }

        /// <summary>A new guest's way to the lobby, then the club button.</summary>
        private static void ToClub(SecondGame game, string expect)
        {
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine("[BigFSM] LobbyState [onEnter]", 120), "the guest did not reach the lobby");
            Assert.True(Until(game, expect, "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_club"), "the club button did not open " + expect);
        }

        [Fact]
        public void A_club_is_created_joined_by_a_second_player_left_and_disbanded()
        {
            using var server = new OtherServer("--new-account", ClubReady);
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");

            // The code's own name check: an empty name sends nothing.
            leader.Input("click " + Init + "InitPage/btn_Create", "click " + Init + "ModalLayer/CreateModal/btn_Submit");
            Assert.True(Until(leader, "[S2C] club|info", "type " + Init + "ModalLayer/CreateModal/input_Name Alpha",
                "click " + Init + "ModalLayer/CreateModal/btn_Submit"), "the club was not created and entered");
            Assert.Single(leader.Log, l => l.Contains("\"m\":\"create\""));
            Assert.True(leader.WaitForLine("前往位置[League]"), "the club home did not open");

            using var joiner = server.StartGame("joiner");
            ToClub(joiner, "[S2C] clubgroup|recommendlist");
            Assert.True(Until(joiner, "[S2C] clubgroup|search", "type " + Init + "InitPage/SearchRow/input_Search Alpha",
                "click " + Init + "InitPage/SearchRow/btn_Search"));
            Assert.True(Until(joiner, "[S2C] club|info",
                "click " + Init + "InitPage/LoopVerticalScroll/Viewport/Content/Item(Clone)/btn_Card",
                "click " + Init + "ModalLayer/DetailModal/btn_DetailApply"), "the second player did not join");
            Assert.Contains(server.Log, l => l.Contains("\"m\":\"apply\"") && l.Contains("\"Joined\":true"));

            // The member list holds both, leader first; the second player leaves from its own row.
            Assert.True(Until(joiner, "[S2C] club|memberlist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member"));
            Assert.True(Until(joiner, "[S2C] club|leave", "click " + Cell + "[1]/obj_Leave/btn_Leave", "click " + Member + "LeaveConfirm/btn_LeaveConfirm"),
                "the member did not leave");

            // The leader, alone now, ends the club.
            Assert.True(Until(leader, "[S2C] club|memberlist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member"));
            Assert.True(Until(leader, "[S2C] club|disband", "click " + Cell + "/obj_Leave/btn_Leave",
                "click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm"), "the club was not disbanded");
            Assert.Contains(server.Log, l => l.Contains("\"m\":\"disband\"") && l.Contains("\"DisbandAt\""));
        }
    }
}
