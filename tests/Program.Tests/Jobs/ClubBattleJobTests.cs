using System;
using System.Linq;
using Xunit;
using OtherServer = Program.Tests.Jobs.OpsJobTests.OtherServer;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Club battles, played by a club leader of its own game process on a server whose new accounts meet the club gate
    /// (--new-account: the story stage and the ranked score it asks, the diamonds a club costs), read through its log.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class ClubBattleJobTests
    {
        private static readonly string ClubReady = "{\"GammaCoin\":500,\"LastMainKey\":\"S1C02\",\"LastMainStage\":1,"
            + "\"ClearedStages\":{\"S1C01\":[1],\"S1C02\":[1]},\"RankedSeasons\":{\"1\":{\"Score\":200,\"ScoreMax\":200}},"
            + "\"Characters\":[{\"CharacterID\":100001,\"SkinID\":100101},{\"CharacterID\":100002,\"SkinID\":100201},{\"CharacterID\":100003,\"SkinID\":100301}],"
            + "\"Skins\":[100101,100201,100301],\"Skills\":{" + string.Join(",", new[] { 1, 2, 3 }.Select(c =>
                $"\"10000{c}\":{{" + string.Join(",", Enumerable.Range(1, 8).Select(k => $"\"10000{c}0{k}\":1")) + "}")) + "}}";
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Challenge = Right + "Cav_SocietiesBossChallenge(Clone)/PickPanel/";

        public ClubBattleJobTests(GameFixture run)
        {
            Assert.True(run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        /// <summary>Gives the input again every few seconds until the log shows the line.</summary>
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

        /// <summary>A new guest's way to the lobby, a club of its own, and the club home.</summary>
        private static void ToClubHome(SecondGame game)
        {
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 300), "the guest did not reach the lobby");
            Assert.True(Until(game, "[S2C] clubgroup|recommendlist", "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_club"), "the club screen did not open");
            const string Create = Right + "Cav_SocietiesInit(Clone)/";
            Assert.True(Until(game, "[S2C] club|info", "click " + Create + "InitPage/btn_Create", "type " + Create + "ModalLayer/CreateModal/input_Name Bosses",
                "click " + Create + "ModalLayer/CreateModal/btn_Submit"), "the club was not created and entered");
        }

        /// <summary>Left for a battle, the club room is not entered again before the lobby is back (that entry's club|info
        /// would take the result's return to the boss screen).</summary>
        private static void StaysOutOfTheClubRoom(SecondGame game, int from) =>
            Assert.DoesNotContain(game.Log.Skip(from).SkipWhile(l => !l.Contains("{\"t\":\"club\",\"m\":\"quit\"}"))
                .TakeWhile(l => !l.Contains("[BigFSM] LobbyState [onEnter]")), l => l.Contains("\"m\":\"obs\",\"RoomID\":42000"));

        [Fact]
        public void A_daily_boss_is_challenged_to_its_result_and_a_second_challenge_of_the_day_is_not_offered()
        {
            using var server = new OtherServer("--new-account", ClubReady);
            using var game = server.StartGame("boss");
            ToClubHome(game);
            Assert.True(Until(game, "[S2C] club|dailybossinfo", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Boss"), "the daily boss did not open");

            // A character picked, the challenge starts the battle with today's boss; the battle is left to the boss.
            int fight = game.Log.Length;
            Assert.True(Until(game, "[S2C] room|cDB", "click " + Right + "Cav_SocietiesDailyBoss(Clone)/btn_DailyRun",
                "click " + Challenge + "LoopVerticalScroll/Viewport/Content/Item(Clone)", "click " + Challenge + "btn_ChallengeStart"), "the challenge was not sent");
            Assert.True(game.WaitForLine("[BigFSM] GameNormalState [onEnter]", 120, fight), "the battle scene did not open");
            Assert.True(game.WaitForLine("[S2C] table|finishCDB", 300), "the battle did not finish");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"finishCDB\"") && l.Contains("\"Damage\":")), "the server's answer was not logged");

            // Its result screen leads back to the daily boss, which counts the run: no free challenge is left today.
            int back = game.Log.Length;
            Assert.True(Until(game, "[BigFSM] LobbyState [onEnter]", "click GameNormalMGR/actorScript/PublicLayer/Cav_SocietiesDefeat(Clone)/btn_BlankClose"),
                "the result screen did not lead back");
            StaysOutOfTheClubRoom(game, fight);
            Assert.True(game.WaitForLine("[S2C] club|dailybossinfo", 120, back), "the daily boss did not reopen");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"dailybossinfo\"") && l.Contains("\"Grade\":\"\"") && l.Contains("\"StartTime\":1")), "the server's answer was not logged");
            game.Input("click " + Right + "Cav_SocietiesDailyBoss(Clone)/btn_DailyRun", "click " + Challenge + "btn_ChallengeStart");
            Assert.True(game.WaitForLine("input: 'btn_ChallengeStart' is inactive", 120, back), "the challenge opened with no run left");
            Assert.Single(server.Log, l => l.Contains("\"m\":\"cDB\""));
            Assert.DoesNotContain(game.Log, l => l.StartsWith("[Exception]"));
        }

        [Fact]
        public void A_week_boss_run_is_fought_to_its_finish_and_the_club_signs_up_for_the_race_group_and_races_an_npc_club()
        {
            using var server = new OtherServer("--new-account", ClubReady);
            using var game = server.StartGame("week");
            ToClubHome(game);
            int fight = game.Log.Length;
            Assert.True(Until(game, "[S2C] club|weekbossinfo", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Boss",
                "click " + Right + "Cav_SocietiesDailyBoss(Clone)/btn_BossTab_1"), "the week boss did not open");
            Assert.True(Until(game, "[S2C] room|cWB", "click " + Right + "Cav_SocietiesWeekBoss(Clone)/btn_WeekRun",
                "click " + Challenge + "LoopVerticalScroll/Viewport/Content/Item(Clone)", "click " + Challenge + "btn_ChallengeStart"), "the run was not sent");
            Assert.True(game.WaitForLine("[S2C] table|finishCWB", 300), "the run did not finish");

            // Back at the week boss, the run is in the member's history and its week's free run is used.
            int back = game.Log.Length;
            Assert.True(Until(game, "[S2C] club|weekbossinfo", "click GameNormalMGR/actorScript/PublicLayer/Cav_SocietiesDefeat(Clone)/btn_BlankClose"),
                "the result screen did not lead back to the week boss");
            StaysOutOfTheClubRoom(game, fight);
            Assert.Contains(server.Log.SkipWhile(l => !l.Contains("finishCWB")), l => l.Contains("\"m\":\"weekbossinfo\"")
                && l.Contains("\"PeriodLeft\":0") && l.Contains("\"Historys\":[{\"RoundID\""));

            // The leader signs the club up for the race group, whose group then holds the NPC clubs.
            const string Race = Right + "Cav_SocietiesRaceGroup(Clone)/HomePanel/";
            Assert.True(Until(game, "[S2C] club|racegroupinfo", "click " + Right + "Cav_SocietiesWeekBoss(Clone)/btn_CloseView",
                "click " + Right + "Cav_SocietiesInfo(Clone)/btn_RaceGroup"), "the race group did not open");
            Assert.True(Until(game, "[S2C] club|racegroupsignup", "click " + Race + "img_SignupCardHome/btn_SignupNow",
                "click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm"), "the club was not signed up");
            Assert.True(Until(game, "[S2C] club|racegroupinfo", "click " + Race + "btn_EntryTrack"), "the track did not open");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"racegroupinfo\"") && l.Contains("\"SignupState\":2") && l.Contains("\"IsNPC\":true")), "the server's answer was not logged");

            // A race run at the second pace with the three characters, against an NPC club's player, to its finish; lost, it
            // takes the pace's lose meters off the member's net and gives the club nothing; back at the race group.
            const string Pace = "BaseMGR/Layer/Cav_ClubRaceGroupPace(Clone)/", Match = "BaseMGR/Layer/Cav_ClubRaceGroupFightMatch(Clone)/SafeAreaRoot/ScaledContentWrapper/";
            const string Pick = Match + "MatchPrepare/SelectCharacterUI/ScrollView/Viewport/Content/HavingArea/CharacterItem(Clone)";
            Assert.True(Until(game, "[S2C] club|racegroupentryinfo", "click " + Right + "Cav_SocietiesRaceGroup(Clone)/TrackPanel/btn_TrackCta"), "the pace did not open");
            Assert.True(Until(game, "前往位置[ClubRaceGroupFightMatch]", "click " + Pace + "opt_Pace1", "click " + Pace + "btn_Confirm"), "the race match screen did not open");
            Assert.True(Until(game, "[C2S] {\"t\":\"room\",\"m\":\"cRG\"", "click " + Pick + "[0]/BtnCharacter", "click " + Pick + "[1]/BtnCharacter", "click " + Pick + "[2]/BtnCharacter",
                "click " + Match + "MatchPrepare/btn_Match"), "no race match was found");
            Assert.True(Until(game, "[S2C] table|animation", "click " + Match + "MatchReady/PlayMatchLayer/mask_1pMatch", "click " + Match + "MatchReady/PlayMatchLayer/mask_2pMatch",
                "click " + Match + "MatchReady/PlayMatchLayer/mask_3pMatch", "click " + Match + "MatchReady/btn_Ready"), "the order was not set");
            Assert.True(game.WaitForLine("[S2C] table|finishCRG", 600), "the race match did not finish: " + string.Join("\n", game.Log.TakeLast(40)));
            Assert.True(server.Logged(l => l.Contains("\"m\":\"finishCRG\"") && l.Contains("\"Pace\":1,\"MatchM\":-50,\"ContribDelta\":0,\"RoundNetBefore\":0,\"RoundNetAfter\":-50")), "the server's answer was not logged");
            Assert.True(Until(game, "[S2C] club|racegroupinfo", "click GameNormalMGR/actorScript/PublicLayer/Cav_ClubRaceGroupDefeat(Clone)/SafeAreaRoot/ScaledContentWrapper/btn_BackLobby"),
                "the result screen did not lead back to the race group");
            Assert.True(OtherServer.Wait(() => server.Log.SkipWhile(l => !l.Contains("finishCRG")).Any(l => l.Contains("\"m\":\"racegroupinfo\"") && l.Contains("\"RunsLeft\":8,\"RoundNetM\":-50")), 60), "the server's answer was not logged");
            Assert.DoesNotContain(game.Log, l => l.StartsWith("[Exception]"));
        }
    }
}
