using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The new player's tutorial: the shared start plays it (JobTests.TutorialInputs); a second game stops in it and
    /// starts again where it stopped, and its nickname step answers an empty and a refused name.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class TutorialJobTests
    {
        private readonly GameFixture _run;

        public TutorialJobTests(GameFixture run)
        {
            _run = run;
        }

        [Fact]
        public void A_new_guest_plays_the_tutorial_to_the_lobby_under_the_name_given_with_its_fight_deck()
        {
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");

            var state = _run.Game.OnMain(() =>
            {
                int fighter = Singleton<UserEditorHandler>.Inst.FightCharacterID;
                var deck = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(fighter)?.SkillDatas.FirstOrDefault(d => d.isUsing);
                return (Singleton<UserEditorHandler>.Inst.TutorialStatus, Singleton<CacheData>.Inst.SelfInfo.NickName, deck?.SkillList.Count(id => id != 0) ?? 0);
            });
            Assert.Equal(0, state.TutorialStatus);
            // The name the nickname step sent is the one the server gave back and the lobby shows (HomeShown).
            Assert.Contains(_run.ServerLog, l => l.Contains("\"m\":\"nickname\"") && l.Contains("\"NewNickName\":\"" + state.NickName + "\"") && l.Contains("\"IsOk\":true"));
            Assert.Equal(8, state.Item3);
        }

        [Fact]
        public void A_player_who_stops_after_the_tutorial_battles_starts_again_at_the_nickname_where_an_empty_or_refused_name_is_answered()
        {
            string persistent;
            using (var first = new SecondGame())
            {
                persistent = first.PersistentDataPath;
                Assert.True(first.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
                first.Input(JobTests.GuestInputs.TakeWhile(l => !l.Contains("EndTutorial")).ToArray());
                // The battles done, the step that follows is saved (TutorialStatus 99, the nickname): the player stops there.
                Assert.True(WaitForStatus(first, 99), "the end of the tutorial battles was not saved");
            }
            using var again = new SecondGame(persistent);
            Assert.True(again.WaitForLine("[BigFSM] LoginState [onEnter]"), "the second start did not reach the login screen");
            string nick = "GameNormalMGR/actorScript/PublicLayer/Cav_TutorialNickNameStep0(Clone)/";
            const string Box = "CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm";
            // "wait 3": a name press locks the button for 3 s (CanvasTutorialNickNameStep0.Unlock), a game rule.
            again.Input(new[] { "click CanvasTouchToStart/btn_TouchToStart" }
                .Concat(JobTests.Tap(nick + "btn_touch")).Concat(JobTests.Tap(nick + "btn_touch")).Append("waitfor " + nick + "SetNickname 180")
                .Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(Box)).Append("wait 3")
                .Append("type " + nick + "InputField admin1").Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(Box)).Append("wait 3")
                .Append("type " + nick + "InputField Resumed1").Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(nick + "btn_touch"))
                .Concat(JobTests.Tap("BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose")).ToArray());
            Assert.True(again.WaitForLine("[BigFSM] LobbyState [onEnter]", 180), "the resumed tutorial did not reach the lobby:\n" + string.Join("\n", again.Log));
            var log = again.Log;
            // Resumed at the nickname step: no tutorial battle in this start.
            Assert.DoesNotContain(log, l => l.Contains("tutorial_battle_start"));
            var results = log.Where(l => l.StartsWith("[FirebaseAnalytics] player_name_result")).ToArray();
            Assert.Equal(3, results.Length);
            Assert.Contains("reject_reason=length", results[0]);
            Assert.Contains("reject_reason=other", results[1]);
            Assert.Contains("success=1", results[2]);
            Assert.Single(log, l => l.Contains("[C2S] {\"t\":\"self\",\"m\":\"nickname\""));
        }

        /// <summary>Waits until the game saves the tutorial status given in its user remark (gzip + Base64 JSON).</summary>
        private static bool WaitForStatus(SecondGame game, int status)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 120)
            {
                foreach (string line in game.Log.Where(l => l.StartsWith("[C2S] {\"t\":\"remark\",\"m\":\"userset\"")))
                {
                    string remark = ((string)JObject.Parse(line.Substring(6))["Remark"]).Replace('-', '+').Replace('_', '/');
                    remark += new string('=', (4 - remark.Length % 4) % 4);
                    using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(remark)), CompressionMode.Decompress);
                    if ((int?)JObject.Parse(new StreamReader(zip).ReadToEnd())["TutorialStatus"] == status) return true;
                }
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }
    }
}
