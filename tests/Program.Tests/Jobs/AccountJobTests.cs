using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The player's fight deck (the character page's deck list and its deploy) and the account level's rewards, run
    /// by the start program from the lobby home.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class AccountJobTests
    {
        private const string Home = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string Characters = "LobbyMGR/actorScript/CharacterLayer/";
        private const string Skill = Characters + "Cav_StudentSkill(Clone)/";

        private readonly GameFixture _run;

        public AccountJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        private static bool Shown(string path)
        {
            var go = ConsoleInput.Find(path);
            return go != null && ConsoleInput.ReceivesRaycasts(go);
        }

        /// <summary>The character remark a `remark|characterset` request line carries, unpacked.</summary>
        private static string Remark(string request)
        {
            using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(Regex.Match(request, "\"Remark\":\"([^\"]+)\"").Groups[1].Value)), CompressionMode.Decompress);
            using var text = new StreamReader(zip, Encoding.UTF8);
            return text.ReadToEnd();
        }

        [Fact]
        public void Fight_deck_picked_from_the_deck_list_is_saved_in_use_and_the_character_deploys_to_the_lobby()
        {
            // The lobby drops a press in its lock after a return: pressed again until the roster opens.
            const string Roster = Characters + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter";
            var press = System.Diagnostics.Stopwatch.StartNew();
            _run.Game.Input("click " + Home + "btn_Character");
            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Shown(Roster)) return true;
                if (press.Elapsed.TotalSeconds > 5 && Shown(Home + "btn_Character")) { press.Restart(); ConsoleInput.Click(ConsoleInput.Find(Home + "btn_Character")); }
                return false;
            }, 60), "the roster did not open");
            _run.Game.Input("click " + Roster);
            Assert.True(_run.Game.WaitFor(() => Shown(Skill + "btn_DeckSelect"), 60), "the character page did not open");

            // The deck list offers the six decks; the second is taken and saved as the one in use. The page takes no touch
            // within 0.3 s of the last one: a touch is given again (a second apart) until its result shows.
            int from = _run.ServerLog.Length, frames = 0;
            using var log = new GameLog();
            bool Touch(string path, Func<bool> done)
            {
                if (done()) return true;
                if (frames++ % 10 == 0 && Shown(path)) ConsoleInput.Click(ConsoleInput.Find(path));
                return false;
            }
            Assert.True(_run.Game.WaitFor(() => Touch(Skill + "btn_DeckSelect", () => Shown(Skill + "Popup_DeckList/btn_DeckOption6")), 60), "the deck list did not open");
            Assert.True(_run.Game.WaitFor(() => Touch(Skill + "Popup_DeckList/btn_DeckOption2",
                () => _run.ServerLog.Skip(from).Any(l => l.Contains("\"m\":\"characterset\"") && l.Contains(" -> "))), 60), "the deck was not saved");
            string remark = Remark(log.Lines.Last(l => l.StartsWith("[C2S]") && l.Contains("\"m\":\"characterset\"")));
            Assert.Equal(new[] { 1 }, Newtonsoft.Json.Linq.JObject.Parse(remark)["SkillDatas"].Where(d => (bool)d["isUsing"]).Select(d => (int)d["Index"]));

            // Setting the character to fight plays its deploy, whose finish closes the page and returns to the lobby home.
            static bool Deploying() => UnityEngine.Object.FindObjectOfType<CanvasFightDeploy>() is CanvasFightDeploy d && d.IsCanvasShown;
            static bool PageShown() => UnityEngine.Object.FindObjectOfType<CanvasStudentSkill>()?.IsCanvasShown ?? false;
            Assert.True(_run.Game.WaitFor(() => Touch(Skill + "btn_SetFight", () => Deploying() || !PageShown()), 60), "the deploy did not start");
            Assert.True(_run.Game.WaitFor(() => JobTests.HomeShown() && !Deploying() && !PageShown(), 60), "the deploy did not return to the lobby home");
            Assert.Equal(100001, _run.Game.OnMain(() => Singleton<UserEditorHandler>.Inst.FightCharacterID));
        }

        [Fact]
        public void Account_level_reached_claims_its_reward()
        {
            // A new account of this server holds the rank score of level 2 (100; its prize 1 is 100 gold).
            using var server = new OpsJobTests.OtherServer("--new-account", "{\"RankScore\":100}");
            using var game = server.StartGame("level");
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 300), "the tutorial did not end at the lobby");
            const string Level = "LobbyMGR/actorScript/OtherLayer/Cav_AccountUpLv(Clone)/";
            bool Until(string line, params string[] input)
            {
                int from = game.Log.Length;
                for (int i = 0; i < 20; i++)
                {
                    game.Input(input);
                    if (game.WaitForLine(line, 6, from)) return true;
                }
                return false;
            }
            Assert.True(Until("[S2C] accountuplv|prizelist", "click " + Home + "btn_AccountUpLv"), "the account level did not open");
            Assert.True(Until("[S2C] accountuplv|prizeredeem", "click " + Level + "btn_AllGet"), "nothing was claimed");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"prizeredeem\"") && l.Contains("\"PrizeredeemLvs\":[2]")
                && Regex.IsMatch(l, "\"List\":\\[\\{\"PrizeredeemLv\":2,\"Awards\":\\[\\{\"PrizeID\":1,\"PrizeType\":\"GoldCoin\",\"TargetID\":\"0\",\"Amount\":100")), "the server's answer was not logged");
            Assert.DoesNotContain(game.Log, l => l.StartsWith("[Exception]"));
        }
    }
}
