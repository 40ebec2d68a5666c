using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using Utility;
using Lobby;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The lobby's jobs, run by the start program against the server stand-in from the lobby home
    /// of the shared game; each test ends back at the lobby home.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class LobbyJobTests
    {
        private const string Home = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string GachaLayer = "LobbyMGR/actorScript/GachaLayer/";
        private const string Gacha = GachaLayer + "Cav_Gacha(Clone)/";
        private static readonly string[] DrawScreens =
        {
            GachaLayer + "Cav_GachaAnimation(Clone)/btn_Skip",
            "BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose",
            GachaLayer + "Cav_GachaResult3(Clone)/btn_Close",
        };
        private const string Language = "LobbyMGR/actorScript/RightLayer/Cav_Language(Clone)/";

        private readonly GameFixture _run;

        public LobbyJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        private void Input(params string[] lines)
        {
            foreach (var line in lines)
                _run.Game.Input(line);
        }

        private static bool Shown(string path)
        {
            var go = ConsoleInput.Find(path);
            return go != null && ConsoleInput.ReceivesRaycasts(go);
        }

        /// <summary>The active objects under path, for a failure message.</summary>
        private string Dump(string path) => _run.Game.OnMain(() =>
        {
            var root = ConsoleInput.Find(path);
            if (root == null) return "no object at " + path;
            return string.Join("\n", root.GetComponentsInChildren<Transform>().Select(t =>
            {
                var names = string.Join("/", t.GetComponentsInParent<Transform>().Reverse().Select(p => p.name));
                return names + " " + string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name));
            }));
        });

        /// <summary>The answers the server gave since line `since` to requests holding `request`.</summary>
        private string[] Answers(int since, string request) =>
            _run.ServerLog.Skip(since).Where(l => l.Contains(request) && l.Contains(" -> ")).ToArray();

        private void BackHome()
        {
            Input("click " + Home + "btn_Lobby");
            // The lobby takes no other button until its move's lock (half a second) is over.
            var locked = typeof(Lobby.CanvasLobby).GetField("_isLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.True(_run.Game.WaitFor(() => JobTests.HomeShown() && !(bool)locked.GetValue(Object.FindObjectOfType<Lobby.CanvasLobby>()), 60), "not back at the lobby home");
        }

        [Fact]
        public void Gacha_draw_is_paid_with_tickets()
        {
            int before = _run.ServerLog.Length;
            Assert.True(_run.Game.WaitFor(() => Shown(Home + "btn_Gacha"), 60), Dump(Home));
            Input("click " + Home + "btn_Gacha");
            Assert.True(_run.Game.WaitFor(() => Shown(Gacha + "LayerBottom/btn_Gacha1"), 60), Dump(Gacha));
            Assert.True(_run.Game.OnMain(() => ConsoleInput.Find(Gacha).GetComponentsInChildren<GachaPoolCell>().Length > 1), Dump(Gacha));

            Input("click " + Gacha + "LayerBottom/btn_Gacha1");
            Assert.True(_run.Game.WaitFor(() => Answers(before, "\"m\":\"spin\"").Length > 0, 60), Dump(Gacha));
            // One draw, paid with a ticket (a new account holds ten) and no GammaCoin, answered with its award.
            string spin = Answers(before, "\"m\":\"spin\"")[0];
            Assert.Contains("\"TicketUse\":1", spin);
            Assert.Contains("\"CoinUse\":0", spin);
            Assert.Matches("\"e\":0.*\"SpinAwards\"", spin);
            // Touch through the draw's screens (its animation, a new character, the result) until the pool is back.
            Assert.True(_run.Game.WaitFor(() => DrawScreens.Any(Shown), 60), Dump(GachaLayer));
            int skips = 0;
            Assert.True(_run.Game.WaitFor(() =>
            {
                // The animation's skip button stays up behind the result: it is touched a few times only.
                var open = DrawScreens.Reverse().FirstOrDefault(p => Shown(p) && (p != DrawScreens[0] || skips++ < 3));
                if (open == null) return Shown(Gacha + "LayerBottom/btn_Gacha1");
                ConsoleInput.Click(ConsoleInput.Find(open));
                return false;
            }, 60), Dump(GachaLayer));
            BackHome();
        }

        private const string Characters = "LobbyMGR/actorScript/CharacterLayer/";
        private const string Skill = Characters + "Cav_StudentSkill(Clone)/";

        private void OpenSkills()
        {
            Input("click " + Home + "btn_Character");
            Assert.True(_run.Game.WaitFor(() => Shown(Characters + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter"), 60), Dump(Characters));
            // The default character 100001 (a gacha draw may have added another).
            int index = _run.Game.OnMain(() => System.Array.FindIndex(
                ConsoleInput.Find(Characters + "Cav_CharacteListUI(Clone)/HavingArea").GetComponentsInChildren<Lobby.CharacterItemActor>(),
                c => ((CharacterClass)typeof(Lobby.CharacterItemActor).GetField("_info", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c)).CHARACTERS_ID == 100001));
            Input($"click {Characters}Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)[{index}]/BtnCharacter");
            Assert.True(_run.Game.WaitFor(() => Shown(Skill + "Content_Pool/SkillCellPrefab(Clone)"), 60), Dump(Characters));
        }

        private void CloseSkills()
        {
            Input("click " + Skill + "btn_CloseView");
            BackHome();
            Assert.True(_run.Game.WaitFor(() => !Shown(Skill + "btn_Emoji"), 60), Dump(Characters));
        }

        /// <summary>The click on the skill cell of that skill.</summary>
        private string SkillCell(int skill) => _run.Game.OnMain(() =>
        {
            var cells = ConsoleInput.Find(Skill + "Content_Pool").GetComponentsInChildren<Lobby.SkillCellActor>();
            return $"click {Skill}Content_Pool/SkillCellPrefab(Clone)[{System.Array.FindIndex(cells, c => c.SkillID == skill)}]";
        });

        [Fact]
        public void Skill_upgrade_pays_the_tables_gold_and_shards()
        {
            OpenSkills();
            long gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            int before = _run.ServerLog.Length;

            // A new account holds 20 shards of skill 10000101; level 1 to 2 of an R skill costs 200 gold
            // and 10 shards (SkillUpLvs).
            Input(SkillCell(10000101), "click " + Skill + "btn_LevelUp");
            Assert.True(_run.Game.WaitFor(() => JobTests.Gold() == (gold - 200).ToString(), 60), Dump(Skill) + string.Join("\n", Answers(before, "uplv")));
            Assert.Contains("\"e\":0", Answers(before, "\"m\":\"uplv\"")[0]);

            CloseSkills();
        }

        [Fact]
        public void Language_change_returns_to_the_title_in_the_new_language_and_logs_in_again()
        {
            int before = _run.ServerLog.Length;
            var locale = _run.Game.OnMain(() => LocalizationSettings.SelectedLocale);
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting),
                "click LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/_languageSwitchActor/_btnClick");
            Assert.True(_run.Game.WaitFor(() => Shown(Language + "_content"), 60), Dump(Language));
            // The item that is not the language in use (items are languages 0 and 2).
            int other = _run.Game.OnMain(() => LocalizationSettings.AvailableLocales.Locales.IndexOf(LocalizationSettings.SelectedLocale) == 0 ? 1 : 0);
            Input($"click {Language}_content/_prefab(Clone)[{other}]/_btnClick", "click " + Language + "btn_ChangeLanguage");
            Assert.True(_run.Game.WaitFor(JobTests.LoginScreenShown, 60), "the title screen did not come");
            Assert.NotEqual(locale, _run.Game.OnMain(() => LocalizationSettings.SelectedLocale));

            Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 60), "the quick login after the language change did not reach the lobby home");
            Assert.Contains(_run.ServerLog.Skip(before), l => l.Contains("/api/quickly/login"));
        }
    }
}
