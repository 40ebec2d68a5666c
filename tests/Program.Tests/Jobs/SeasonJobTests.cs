using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using QUAMEDOR;
using Utility;
using Utility.Singleton;
using Xunit;
using Object = UnityEngine.Object;
using OtherServer = Program.Tests.Jobs.OpsJobTests.OtherServer;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The theme season as a player reaches it: the starting character's season skin leads to the season hub, whose
    /// pages run on the server's season data.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class SeasonJobTests
    {
        private const string Character = "LobbyMGR/actorScript/CharacterLayer/";
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Hub = Right + "Cav_ThemeSeasonHome(Clone)/";
        private const string Entry = Hub + "Scroll/Viewport/Content/item_Entry(Clone)";
        private const string Select = Right + "Cav_ThemeMiniGameSelect(Clone)/";

        private readonly GameFixture _run;

        private static bool Shown<T>() where T : BaseUIController => Object.FindObjectOfType<T>()?.IsCanvasShown == true;

        /// <summary>
        /// The character list, the starting character, its skins, the season skin it lacks, and that skin's acquire
        /// button, which leads to the season hub; then the hub's schedule (more rows than its home list of seven).
        /// </summary>
        private void OpenSchedule()
        {
            Step("click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_Character", Shown<CanvasCharacterUI>);
            Step("click " + Character + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter", Shown<CanvasStudentSkill>);
            Step("click " + Character + "Cav_StudentSkill(Clone)/btn_Skin", Shown<Lobby.CanvasSetSkin>);
            _run.Game.Input("click " + Character + "Cav_SetSkin(Clone)/WardrobeScrollView/Viewport/Content/SkinItem3");
            Step("click " + Character + "Cav_SetSkin(Clone)/btn_SetSkin", Shown<CanvasThemeSeasonHome>);
            Step("click " + Entry + "[0]", () => HubRows() > 7);
        }

        private static int HubRows() => Object.FindObjectOfType<CanvasThemeSeasonHome>().transform.Find("Scroll/Viewport/Content")
            .Cast<Transform>().Count(t => t.name == "item_Entry(Clone)" && t.gameObject.activeSelf);

        private void Step(string line, System.Func<bool> then)
        {
            _run.Game.Input(line);
            Assert.True(_run.Game.WaitFor(then, 60), "not reached after: " + line);
        }

        public SeasonJobTests(GameFixture run)
        {
            _run = run;
        }

        private static long SeasonCoin() => Singleton<ItemTool>.Inst.GetItem("ActivityCoin", "1");

        /// <summary>At the lobby home with the season services swapped in; the season coin held.</summary>
        private long SeasonStarted()
        {
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
            Assert.True(_run.Game.WaitFor(() => ThemeSeasonNet.IsActive, 60), "the season services were not swapped in");
            return _run.Game.OnMain(SeasonCoin);
        }

        private void Play(params string[] lines)
        {
            foreach (string line in lines)
                _run.Game.Input(line);
        }

        /// <summary>From the schedule back to the hub's home list, then out of the hub.</summary>
        private bool BackHome()
        {
            Step("click " + Hub + "btn_Back", () => HubRows() <= 7);
            _run.Game.Input("click " + Hub + "btn_Back");
            return _run.Game.WaitFor(() => !Shown<CanvasThemeSeasonHome>() && JobTests.HomeShown(), 60);
        }

        [Fact]
        public void Season_hub_task_list_claims_a_login_mission_in_season_coin()
        {
            long before = SeasonStarted();

            // Schedule, the task list (the eighth event), its login mission's claim, the award popup.
            OpenSchedule();
            Play("click " + Entry + "[7]",
                "click " + Right + "Cav_ThemeTaskList(Clone)/Scroll/Viewport/Content/item_Mission(Clone)[0]/btn_Claim",
                "click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose",
                "click " + Right + "Cav_ThemeTaskList(Clone)/btn_Back");

            // The task list's login mission pays 50 season coins.
            Assert.True(_run.Game.WaitFor(() => SeasonCoin() == before + 50, 90), "the season coin did not grow by the mission's reward");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"missionrewardget\"") && l.Contains("\"Amount\":50")), "the server's answer was not logged");
            Assert.True(BackHome(), "the hub did not close back to the lobby home");
        }

        [Fact]
        public void Pull_pin_level_cleared_keeps_its_best_star_and_pays_its_coin()
        {
            long before = SeasonStarted();

            // Schedule, the pull-pin event (the fifth), its first level, the one pin that drops the box on the hero.
            OpenSchedule();
            Play("click " + Entry + "[4]",
                "click " + Select + "LevelGrid/item_Level1",
                "click " + Right + "Cav_ThemePullPin(Clone)/Board/pin_p1/btn_Hit");

            // A first clear with three stars pays CLEAR_COIN + STAR2_COIN + STAR3_COIN = 160.
            Assert.True(_run.Game.WaitFor(() => SeasonCoin() == before + 160, 90), "the level's coin was not paid");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"minigamefinish\"") && l.Contains("\"BestStar\":3")), "the server's answer was not logged");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"minigamerewardget\"") && l.Contains("\"Amount\":160")), "the server's answer was not logged");

            Step("click " + Select + "img_ResultDim/btn_Select", () => !Object.FindObjectOfType<CanvasThemeMiniGameSelect>().transform.Find("img_ResultDim").gameObject.activeSelf);
            Step("click " + Select + "btn_Back", Shown<CanvasThemeSeasonHome>);
            Assert.True(BackHome(), "the hub did not close back to the lobby home");
        }

        private static Transform Game(string name) => ConsoleInput.Find(Right + name + "(Clone)")?.transform;

        /// <summary>A tap on the tap area once the swinging crane is over the stack's centre (x 195 of the 390-wide world).</summary>
        private static void StackLuggage(Transform game)
        {
            var crane = (RectTransform)game.Find("PlayArea/LuggageWorld/Crane");
            if (crane.gameObject.activeInHierarchy && Mathf.Abs(crane.anchoredPosition.x - 195f) < 12f)
                ConsoleInput.Click(game.Find("img_TapArea").gameObject);
        }

        /// <summary>The thrower dragged under the lowest target (the one nearest the base line).</summary>
        private static void AimBall(Transform game)
        {
            var lowest = game.Find("FieldArea/BallField/ElementLayer").Cast<Transform>().Where(t => t.gameObject.activeSelf)
                .OrderBy(t => ((RectTransform)t).anchoredPosition.y).FirstOrDefault();
            if (lowest != null)
                ConsoleInput.Drag(game.Find("img_TapArea").gameObject, new List<GameObject> { lowest.gameObject });
        }

        /// <summary>A tap on each hole showing a watermelon (not a bomb).</summary>
        private static void WhackMelons(Transform game)
        {
            foreach (Transform hole in game.Find("Holes"))
            {
                var item = hole.Find("img_Item");
                if (item.gameObject.activeSelf && item.Find("txt_Item").GetComponent<UnityEngine.UI.Text>().text != ThemeSeasonEvents.Msg(40119, "炸彈"))
                    ConsoleInput.Click(hole.gameObject);
            }
        }

        private static readonly Dictionary<Transform, float> RocketY = new Dictionary<Transform, float>();

        /// <summary>
        /// A tap on each rocket at its top: near it a rocket is drawn larger, and it is at the top once it stops rising
        /// between two looks.
        /// </summary>
        private static void BurstRockets(Transform game)
        {
            foreach (var rocket in game.Find("img_TapArea/PlayArea/FireworksLayer").Cast<RectTransform>().Where(t => t.name == "item_Rocket(Clone)").ToList())
            {
                float y = rocket.anchoredPosition.y;
                bool near = rocket.gameObject.activeSelf && rocket.Find("img_Dot").localScale.x > 1f && !rocket.Find("txt_Dud").gameObject.activeSelf;
                if (near && RocketY.TryGetValue(rocket, out float last) && y - last < 8f)
                    ConsoleInput.Click(rocket.gameObject);
                RocketY[rocket] = y;
            }
        }

        private static readonly Dictionary<string, System.Action<Transform>> Players = new Dictionary<string, System.Action<Transform>>
        {
            ["Cav_ThemeLuggage"] = StackLuggage, ["Cav_ThemeBall"] = AimBall, ["Cav_ThemeWatermelon"] = WhackMelons, ["Cav_ThemeFireworks"] = BurstRockets,
        };

        /// <summary>
        /// The timing games, played as a player watching the screen does (the crane's position, the lowest target, what
        /// pops out of a hole, a rocket at its apex mark), to their first level's clear: the server pays its coin.
        /// </summary>
        [Theory]
        [InlineData(0, "Cav_ThemeLuggage")]
        [InlineData(1, "Cav_ThemeBall")]
        [InlineData(2, "Cav_ThemeWatermelon")]
        [InlineData(3, "Cav_ThemeFireworks")]
        public void Timing_mini_game_won_from_what_its_screen_shows_pays_its_coin(int entry, string game)
        {
            long before = SeasonStarted();
            OpenSchedule();
            Play("click " + Entry + "[" + entry + "]");
            // An event with a story shows it on the first entry.
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasThemeMiniGameSelect>() || Shown<CanvasThemeStory>(), 60), "the mini-game select did not open");
            if (_run.Game.OnMain(Shown<CanvasThemeStory>))
                _run.Game.OnMain(() => ConsoleInput.Click(Object.FindObjectOfType<CanvasThemeStory>().transform.Find("btn_Skip").gameObject));
            Step("click " + Select + "LevelGrid/item_Level1", () => Game(game)?.gameObject.activeInHierarchy == true);

            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Game(game)?.gameObject.activeInHierarchy == true) Players[game](Game(game));
                return SeasonCoin() > before;
            }, 120), "the level was not won");
            long paid = _run.Game.OnMain(SeasonCoin) - before;
            Assert.True(paid >= 100, "a clear pays at least CLEAR_COIN");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"minigamerewardget\"") && l.Contains("\"Amount\":" + paid)), "the server's answer was not logged");

            Step("click " + Select + "img_ResultDim/btn_Select", () => !Object.FindObjectOfType<CanvasThemeMiniGameSelect>().transform.Find("img_ResultDim").gameObject.activeSelf);
            Step("click " + Select + "btn_Back", Shown<CanvasThemeSeasonHome>);
            Assert.True(BackHome(), "the hub did not close back to the lobby home");
        }

        private const string Lobby = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";

        private static bool Fighting() => Singleton<CacheData>.Inst.NowState == BaseService.BaseServiceState.GameNormal
            && Object.FindObjectOfType<CanvasUserCardPool>()?.cardList.Any(c => c != null && c.SkillID > 0) == true;

        private static bool RelayTipShown() =>
            Object.FindObjectOfType<CanvasRelayResultTip>()?.transform.Find("img_Panel/txt_Title").GetComponent<UnityEngine.UI.Text>().text == RelayText.Gain(1);

        /// <summary>
        /// A normal match played to its end on auto fight is a valid battle for the season: after its result the relay
        /// settlement passes a baton for the fight character (its tip shows unless that character ran today already).
        /// </summary>
        [Fact]
        public void Season_battle_played_to_its_end_passes_a_relay_baton_after_its_result()
        {
            SeasonStarted();
            int from = _run.ServerLog.Length;
            Play("click " + Lobby + "btn_SetMode", "click " + Lobby + "_lobbyFightSettingActor/_content/ModeTypeItem(Clone)[0]");
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.GetCardGameType() == 0, 30), "the normal mode was not picked");
            Step("click " + Lobby + "_lobbyFightSettingActor/btn_StartBattle", Fighting);
            _run.Game.OnMain(() => ConsoleInput.Click(Object.FindObjectOfType<CanvasAutoFight>().transform.Find("btn_Auto").gameObject));

            Assert.True(_run.Game.WaitFor(() => Singleton<RelayCache>.Inst.Get(114).TodayCharacterIDs.Count > 0
                && (RelayTipShown() || _run.ServerLog.Skip(from).Any(l => l.Contains("seasonactivityRelaysettlement") && l.Contains("ALREADY_TODAY"))), 300),
                "the relay settlement did not follow the battle's result");

            GameObject back = null;
            Assert.True(_run.Game.WaitFor(() => (back = new BaseUIController[] { Object.FindObjectOfType<CanvasVictory>(), Object.FindObjectOfType<CanvasDefeat>(), Object.FindObjectOfType<CanvasTie>() }
                .FirstOrDefault(c => c != null && c.IsCanvasShown)?.transform.Find("btn_BackLobby").gameObject) != null, 120), "no result screen");
            _run.Game.OnMain(() => ConsoleInput.Click(back));
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 120), "the result did not return to the lobby home");
        }

        /// <summary>New accounts of a server given them (--new-account) have cleared main-story stage S1C02-1, the team-vs
        /// join condition (a stage of a chapter after S1C01).</summary>
        private const string TeamVsReady = "{\"LastMainKey\":\"S1C02\",\"LastMainStage\":1,\"ClearedStages\":{\"S1C01\":[1],\"S1C02\":[1]}}";

        /// <summary>The input lines, then true once the log shows the line they lead to.</summary>
        private static bool Then(SecondGame game, string line, int seconds, params string[] input)
        {
            int from = game.Log.Length;
            game.Input(input);
            return game.WaitForLine(line, seconds, from);
        }

        /// <summary>
        /// An eligible player (its own game process and server, read through the log) joins the team-vs event from its
        /// page, plays a normal match on auto fight to its end: the team-vs settlement follows the result, the lobby entry
        /// after it offers the season's login bonus, and the page opened again shows the points.
        /// </summary>
        [Fact]
        public void Team_vs_member_scores_points_from_a_normal_match_and_its_page_shows_them()
        {
            const string TeamVs = Right + "Cav_SeasonTeamVs(Clone)/";
            string[] toTeamVs =
            {
                "click " + Character + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter", "wait 2",
                "click " + Character + "Cav_StudentSkill(Clone)/btn_Skin", "wait 2", "click " + Character + "Cav_SetSkin(Clone)/WardrobeScrollView/Viewport/Content/SkinItem3",
                "click " + Character + "Cav_SetSkin(Clone)/btn_SetSkin", "wait 3", "click " + Entry + "[0]", "wait 2", "click " + Entry + "[9]",
            };
            using var server = new OtherServer("--new-account", TeamVsReady);
            using var game = server.StartGame();
            // The lobby takes its buttons once its entry popups are through: the character button is pressed again until it leads on.
            bool ToTeamVs()
            {
                for (int i = 0; i < 20 && !Then(game, "前往位置[Character]", 5, "click " + Lobby + "btn_Character"); i++) { }
                return Then(game, "[S2C] seasonactivity|teamvsinfo", 120, toTeamVs);
            }
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 300), "the new player did not reach the lobby");

            Assert.True(ToTeamVs(), "the team-vs page did not open");
            Assert.True(Then(game, "[S2C] seasonactivity|teamvsjoin", 60, "wait 1", "click " + TeamVs + "Scroll/Viewport/Content/item_Entry(Clone)"), "no join");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"teamvsjoin\"") && l.Contains("\"e\":0") && l.Contains("\"Team\":\"RED\"")), "the server's answer was not logged");

            // Out of the page and the hub, a normal match on auto fight.
            Assert.True(Then(game, "[S2C] table|init", 120, "click " + TeamVs + "img_HintDim/btn_HintOk", "click " + TeamVs + "btn_Back", "wait 2", "click " + Hub + "btn_Back",
                "wait 2", "click " + Hub + "btn_Back", "wait 3", "click " + Lobby + "btn_SetMode", "wait 1",
                "click " + Lobby + "_lobbyFightSettingActor/_content/ModeTypeItem(Clone)[0]", "wait 1", "click " + Lobby + "_lobbyFightSettingActor/btn_StartBattle"),
                "the match did not start");
            for (int i = 0; i < 3 && !Then(game, "\"m\":\"autofight\",\"AutoFight\":true", 10, "wait 3", "click GameNormalMGR/actorScript/PublicLayer/Cav_AutoFight(Clone)/btn_Auto"); i++) { }
            Assert.True(game.WaitForLine("[S2C] table|seasonactivityTeamvssettlement", 300), "no team-vs settlement after the match");
            Assert.True(server.Logged(l => l.Contains("seasonactivityTeamvssettlement") && l.Contains("\"Team\":\"RED\"") && l.Contains("\"Reason\":\"COUNTED\"")), "the server's answer was not logged");
            string score = server.Log.Last(l => l.Contains("seasonactivityTeamvssettlement")).Split("\"Score\":")[1].Split(',')[0];
            Assert.NotEqual("0", score);

            // The result's way back (victory, defeat or tie), then the page again: its info carries the points.
            int back = game.Log.Length;
            game.Input(new[] { "Cav_Victory", "Cav_Defeat", "Cav_Tie" }.Select(r => "click GameNormalMGR/actorScript/PublicLayer/" + r + "(Clone)/btn_BackLobby").ToArray());
            Assert.True(game.WaitForLine("[BigFSM] LobbyState [onEnter]", 120, back), "the result did not return to the lobby");
            // This is the first lobby entry past the lobby guide: the season's login bonus opens by itself, its login
            // mission is claimed and the page closed.
            const string Bonus = Right + "Cav_ThemeLoginBonus(Clone)/";
            Assert.True(game.WaitForLine("\"m\":\"missionlist\",\"s\":\"113\"", 120, back), "the login bonus was not looked up at lobby entry");
            Assert.True(Then(game, "[S2C] seasonactivity|missionrewardget", 60, "wait 2", "click " + Bonus + "Scroll/Viewport/Content/item_Mission(Clone)[0]/btn_Claim"),
                "the login bonus did not open at lobby entry");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"missionrewardget\"") && l.Contains("\"MissionID\":11301") && l.Contains("\"Amount\":50")), "the server's answer was not logged");
            game.Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose", "wait 1", "click " + Bonus + "btn_Back", "wait 2");
            Assert.True(ToTeamVs(), "the team-vs page did not open again");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"teamvsinfo\"") && l.Contains("\"Team\":\"RED\",\"JoinedAt\":0,\"Score\":" + score + ",")), "the server's answer was not logged");
            Assert.DoesNotContain(game.Log, l => l.StartsWith("[Exception]"));
        }
    }
}
