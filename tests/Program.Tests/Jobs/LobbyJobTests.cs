using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using Utility;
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
        private const string Gacha = "LobbyMGR/actorScript/GachaLayer/Cav_Gacha(Clone)/";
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
            Assert.True(_run.Game.WaitFor(JobTests.HomeShown, 60), "not back at the lobby home");
        }

        [Fact]
        public void Gacha_draw_is_paid_with_tickets()
        {
            int before = _run.ServerLog.Length;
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
            BackHome();
        }

        [Fact]
        public void Language_change_returns_to_the_title_in_the_new_language_and_logs_in_again()
        {
            int before = _run.ServerLog.Length;
            var locale = _run.Game.OnMain(() => LocalizationSettings.SelectedLocale);
            Input("click " + JobTests.RightCell(_run.Game, Lobby.RightListName.Setting),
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
