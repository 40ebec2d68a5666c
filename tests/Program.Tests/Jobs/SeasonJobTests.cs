using System.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Xunit;
using Object = UnityEngine.Object;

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
            Assert.Contains(_run.ServerLog, l => l.Contains("\"m\":\"missionrewardget\"") && l.Contains("\"Amount\":50"));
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
            Assert.Contains(_run.ServerLog, l => l.Contains("\"m\":\"minigamefinish\"") && l.Contains("\"BestStar\":3"));
            Assert.Contains(_run.ServerLog, l => l.Contains("\"m\":\"minigamerewardget\"") && l.Contains("\"Amount\":160"));

            Step("click " + Select + "img_ResultDim/btn_Select", () => !Object.FindObjectOfType<CanvasThemeMiniGameSelect>().transform.Find("img_ResultDim").gameObject.activeSelf);
            Step("click " + Select + "btn_Back", Shown<CanvasThemeSeasonHome>);
            Assert.True(BackHome(), "the hub did not close back to the lobby home");
        }
    }
}
