using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The ranked (qualifying) mode: the season's current-rank screen with its tier rewards and ranking; a game stopped in a battle
    /// is put back into it when it starts again, plays chains on its board and ends it with its result.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class RankedJobTests
    {
        private const string Setting = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/_lobbyFightSettingActor/";
        private const string Rank = "LobbyMGR/actorScript/OtherLayer/Cav_CurrentRank(Clone)/";
        private const string Pool = "GameNormalMGR/actorScript/CenterLayer/cav_UserCardPool(Clone)/";

        private readonly GameFixture _run;

        public RankedJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        /// <summary>Account fields (--new-account) of the three characters the ranked mode needs (data/server/GroupRankConditions.json:
        /// three characters, a normal score of 600): the spec's three characters with their skills.</summary>
        internal static readonly string ThreeCharacters = "\"Characters\":[{\"CharacterID\":100001,\"SkinID\":100101},{\"CharacterID\":100002,\"SkinID\":100201},{\"CharacterID\":100003,\"SkinID\":100301}],"
            + "\"Skins\":[100101,100201,100301],\"Skills\":{" + string.Join(",", new[] { 1, 2, 3 }.Select(c =>
                $"\"10000{c}\":{{" + string.Join(",", Enumerable.Range(1, 8).Select(k => $"\"10000{c}0{k}\":1")) + "}")) + "}";

        /// <summary>What new accounts of a server are given to meet what the ranked mode needs: the three characters and a score
        /// of 620; the ranking guide that score starts is marked done.</summary>
        private static readonly string RankedReady = "{" + ThreeCharacters + ",\"RankScore\":620,\"UserRemark\":{\"RankingGuideStatePoint\":0}}";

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
            using var server = new OpsJobTests.OtherServer("--new-account", RankedReady, "--ranked-start-score", "150");
            using var game = server.StartGame();
            GuestToLobby(game, "click " + Setting + "_content/ModeTypeItem(Clone)[1]", "click " + Setting + "btn_ModeType");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"s\":\"Open\"") && l.Contains("\"RankScoreMax\":150")), 120), "the mode card did not ask for the season's tiers");

            game.Input("click " + Rank + "ScoreLayout/Item(Clone)[1]/btn_Click");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"s\":\"GetPrize\"") && l.Contains("{\"RankID\":102,\"IsRewardGet\":true}")), 120), "the tier was not claimed");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"prizeGet\"") && l.Contains("\"Awards\":[{\"PrizeType\":\"GammaCoin\"")), "the server's answer was not logged");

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
        public void A_ranked_match_with_three_characters_is_played_to_its_finish_and_moves_the_season_score()
        {
            // New accounts of this server meet what the ranked mode needs and enter the season with 100 points.
            using var server = new OpsJobTests.OtherServer("--new-account", RankedReady, "--ranked-start-score", "100");
            using var game = server.StartGame();
            const string Q = "BaseMGR/Layer/Cav_QualifyingFightMatch(Clone)/SafeAreaRoot/ScaledContentWrapper/";
            const string Pick = Q + "MatchPrepare/SelectCharacterUI/ScrollView/Viewport/Content/HavingArea/CharacterItem(Clone)";
            // A normal match given up first: its loss leaves the normal score at 610, still over the ranked mode's 600.
            GuestToLobby(game, "click " + Setting + "_content/ModeTypeItem(Clone)[0]", "click " + Setting + "btn_StartBattle");
            Assert.True(game.WaitForLine("[S2C] table|fight", 180), "the normal match did not start");
            int lost = game.Log.Length;
            game.Input("waitfor \"" + Pool + "selectCard/Trigger (0)\" 180", "click GameNormalMGR/actorScript/PublicLayer/Cav_GameSetting(Clone)/btn_Return",
                "waitfor GameNormalMGR/actorScript/PublicLayer/Cav_Defeat(Clone)/btn_BackLobby 180", "click GameNormalMGR/actorScript/PublicLayer/Cav_Defeat(Clone)/btn_BackLobby");
            Assert.True(game.WaitForLine("[S2C] cardgame|list", 240, lost), "the defeat screen did not lead back to the lobby");
            Assert.True(server.Logged(l => l.Contains("\"CardgameName\":\"Normal\",\"MatchType\":0,\"IsRunning\":true,\"GameScore\":610")), "the server's answer was not logged");
            int entered = game.Log.Length, rounds = server.Log.Length;
            game.Input("waitfor LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_SetMode 180", "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_SetMode",
                "click " + Setting + "_content/ModeTypeItem(Clone)[1]", "click " + Setting + "btn_StartBattle");
            Assert.True(game.WaitForLine("前往位置[QualifyingFightMatch]"), "the ranked match screen did not open");
            game.Input("click " + Pick + "[0]/BtnCharacter", "click " + Pick + "[1]/BtnCharacter", "click " + Pick + "[2]/BtnCharacter", "click " + Q + "MatchPrepare/btn_Match");
            // Cancelled while matching (the server pairs its bot only after a wait), then matched again.
            Assert.True(game.WaitForLine("[C2S] {\"t\":\"room\",\"m\":\"groupMatch\""), "no match was asked for");
            game.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Cancel");
            Assert.True(game.WaitForLine("[S2C] user|groupMatchCancel"), "the cancel was not answered");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"groupMatchCancel\"") && l.Contains("\"IsOk\":true")), "the server's answer was not logged");
            game.Input("click " + Q + "MatchPrepare/btn_Match");
            Assert.True(game.WaitForLine("[S2C] room|groupMatch"), "no bot was paired");
            // The order: the third character first.
            game.Input("click " + Q + "MatchReady/PlayMatchLayer/mask_3pMatch", "click " + Q + "MatchReady/PlayMatchLayer/mask_1pMatch",
                "click " + Q + "MatchReady/PlayMatchLayer/mask_2pMatch", "click " + Q + "MatchReady/btn_Ready");
            Assert.True(game.WaitForLine("[S2C] table|animation"), "the order screen did not lead on");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"readyGroup\",\"s\":\"readyGroup\",\"CharacterSortID\":[100003,100001,100002]")), "the server's answer was not logged");
            // Auto fight switched on in round 1 stays on into round 2: the client asks for it again as the round starts and the
            // server plays the player's chains there (of skills the spec lacks, so they hurt no one).
            const string Auto = "GameNormalMGR/actorScript/PublicLayer/Cav_AutoFight(Clone)/btn_Auto";
            const string AutoOn = "{\"t\":\"user\",\"m\":\"autofight\",\"AutoFight\":true} -> {\"t\":\"user\",\"m\":\"autofight\",\"e\":0,\"ErrString\":\"\",\"s\":\"\",\"AutoFight\":true,\"IsOk\":true}";
            game.Input("waitfor " + Auto + " 180", "click " + Auto);
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains(AutoOn)), 240), "auto fight was not switched on");
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Count(l => l.Contains(AutoOn)) == 2, 300), "auto fight was not kept into round 2");
            int kept = Array.FindLastIndex(server.Log, l => l.Contains(AutoOn));
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Skip(kept).Any(l => l.Contains("push -> {\"t\":\"table\",\"m\":\"selectCard\"")
                && !l.Contains("\"Players\":[{\"Account\":\"bot")), 60), "no chain of the player's was played in round 2");
            Assert.Single(server.Log.Take(kept).Skip(rounds), l => l.Contains("{\"t\":\"table\",\"m\":\"result\""));
            // The player loses to the bot: the match ends after two rounds (three where one is not lost, seen once on a loaded
            // machine), with the defeat screen and 15 points less.
            Assert.True(game.WaitForLine("[S2C] table|finish", 600), "the match did not finish");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"finish\"") && l.Contains("\"ResultType\":0,\"BeforeScore\":100,\"AfterScore\":85")), "the server's answer was not logged");
            Assert.InRange(server.Log.Skip(rounds).Count(l => l.Contains("{\"t\":\"table\",\"m\":\"result\"")), 2, 3);
            bool back = false;
            for (int i = 0; i < 30 && !back; i++)
            {
                game.Input("click GameNormalMGR/actorScript/PublicLayer/Cav_QualifyingDefeat(Clone)/SafeAreaRoot/ScaledContentWrapper/btn_BackLobby");
                back = game.WaitForLine("[C2S] {\"t\":\"user\",\"m\":\"quit\"}", 2, entered);
            }
            Assert.True(back, "the defeat screen did not lead back to the lobby");
            // The lobby's mode list shows the season score the match left.
            Assert.True(OpsJobTests.OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"CardgameName\":\"Ranking\",\"MatchType\":5,\"IsRunning\":true,\"GameScore\":85")), 120), "the lobby did not show the new score");
            // The record screen's 3V3 tab lists the match: its second round shows the player's side; the screen closes.
            const string Record = "LobbyMGR/actorScript/RightLayer/Cav_BattleRecord(Clone)/";
            game.Input("click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/RightLoopVerticalScroll/Viewport/Content/RightIconItem(Clone)[5]",
                "waitfor " + Record + "Btn3V3", "click " + Record + "Btn3V3");
            Assert.True(game.WaitForLine("[S2C] battlereview|scoregroup"), "the 3V3 tab did not ask for the ranked records");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"scoregroup\"") && Regex.IsMatch(l, "\"Records\":\\[\\{\"TableID\":\\d+,\"SeasonID\":1,.*\"Rounds\":\\[\\{\"RoundID\"")), "the server's answer was not logged");
            int shown = game.Log.Length;
            game.Input("waitfor " + Record + "QualifyingLoopVerticalScroll/Viewport/Content/QualifyingRecordItem(Clone)/Round2/User 60", "click " + Record + "btn_CloseView");
            Assert.True(game.WaitForLine("前往位置[Lobby]", 120, shown), "the record screen did not close");
            Assert.DoesNotContain(game.Log, l => l.Contains("input: no object"));
            Assert.False(game.WaitForLine("[Exception]", 1), "the game logged an exception");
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
            Assert.True(_run.ServerLogged(l => l.Contains("{\"t\":\"room\",\"m\":\"reconnect\",\"Reconnect\":true} -> {\"t\":\"user\",\"m\":\"reset\",\"e\":0")),
                "the server's answer was not logged");
            // The board takes touches again: side-by-side cells are dragged until the server releases a chain of them (the bot
            // kills an idle player in a few hits, so a drag from a blank card, which sends nothing, is given a second only).
            int reset = Array.FindLastIndex(_run.ServerLog, l => l.Contains("\"m\":\"reconnect\",\"Reconnect\":true} -> "));
            string ws = Regex.Match(_run.ServerLog[reset], @"WS account \d+ ").Value;
            bool Released() => _run.ServerLog.Skip(reset).Any(l => l.Contains(ws + "<- {\"t\":\"user\",\"m\":\"releaseSkill\"} -> ") && l.Contains("\"IsOk\":true"));
            var pairs = Enumerable.Range(0, 16).SelectMany(i => new[] { i % 4 == 3 ? 16 : i + 1, i + 4 }.Where(j => j < 16).Select(j => (i, j))).ToArray();
            for (int k = 0; !Released(); k++)
            {
                Assert.False(k == 3 * pairs.Length || again.Log.Contains("[S2C] table|result"), "no dragged chain was released");
                int seen = again.Log.Length;
                again.Input($"drag \"{Pool}selectCard/Trigger ({pairs[k % pairs.Length].i})\" \"{Pool}targetCardPool/Card ({pairs[k % pairs.Length].j})\"");
                OpsJobTests.OtherServer.Wait(() => Released() || again.Log.Skip(seen).Any(l => l.Contains("\"m\":\"unselectCard\"")), 1);
            }
            Assert.True(again.Log.Count(l => l == "[C2S] {\"t\":\"user\",\"m\":\"cancelSelect\"}") < 10, "the selection was cancelled again and again");
            // Playing on no more, the player loses the battle to the bot; the defeat screen's back button leads to the lobby.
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
