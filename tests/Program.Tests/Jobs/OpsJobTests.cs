/*
 * End-to-end tests that drive a running game by input lines ("click", "type", "wait") and pass or
 * fail on what appears in the game's log, the server's log or the scene. Most tests use the shared
 * fixture's game, which Home brings to the lobby home first. The maintenance, force-update and QA
 * tests instead build an OtherServer: a stub server process on its own free port, with a temporary
 * folder for its certificate, its copied assets and its saved data. StartGame then launches a game
 * pointed at that folder. The using declarations dispose the game before the server, in reverse
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lobby;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Maintenance, force update, account deletion, the support centre and FAQ, and the server's kick of an
    /// account logged in elsewhere. A server started with another option runs as a second server stand-in with
    /// its own game process (its own certificate, settings and saved data).
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class OpsJobTests
    {
        /// <summary>
        /// Scene paths for GameObject.Find and the input lines; each ends in "/" so a child name
        /// can be appended directly, and Setting and Support are the cloned canvases under the
        /// right layer.
        /// </summary>
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Setting = Right + "Cav_Setting(Clone)/";
        private const string Support = Right + "Cav_SupportCenter(Clone)/";

        /// <summary>
        /// Gives access to the running game and its server log; every test that builds no
        /// OtherServer sends its input, waits and log checks through it.
        /// </summary>
        private readonly GameFixture _run;

        public OpsJobTests(GameFixture run)
        {
            _run = run;
        }

        /// <summary>
        /// Hands the fixture the predicates for the login screen, the guest login lines, being in
        /// the lobby and the home screen, and fails the test if the lobby home is not reached.
        /// </summary>
        private void Home() =>
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");

        /// <summary>
        /// False while no instance of T exists, so it can serve as a WaitFor predicate before the
        /// canvas is built, instead of throwing.
        /// </summary>
        private static bool Shown<T>() where T : BaseUIController
        {
            var canvas = UnityEngine.Object.FindObjectOfType<T>();
            return canvas != null && canvas.IsCanvasShown;
        }

        /// <summary>The input line that clicks the confirm button of the message box on top, or null while none is open.</summary>
        private static string ConfirmOpenBox() => JobTests.OpenBox() is string box ? "click " + box + "btn_Confirm" : null;

        /// <summary>
        /// Collects every Text under the path, including inactive ones, one per line; a path not
        /// found gives an empty string, so Contains checks just keep failing until the object
        /// appears.
        /// </summary>
        private static string Texts(string path) =>
            string.Join("\n", GameObject.Find(path)?.GetComponentsInChildren<Text>(true).Select(t => t.text) ?? Array.Empty<string>());

        /// <summary>Waits for the game's next frames: a button takes one click a frame.</summary>
        private void NextFrame()
        {
            // Reads the frame count on the game's main thread, then waits, with a limit of 30,
            // until it is at least two frames further on; for example, from frame 100 it returns
            // once frame 102 is reached.
            int frame = _run.Game.OnMain(() => Time.frameCount);
            Assert.True(_run.Game.WaitFor(() => Time.frameCount > frame + 1, 30));
        }

        [Fact]
        public void Maintenance_at_boot_shows_the_message_and_the_game_quits()
        {
            // The stub server's maintenance option is given 0; the test expects the opening to
            // stop at the maintenance check.
            using var server = new OtherServer("--maintenance-start", "0");
            using var game = server.StartGame();
            // The confirm click is sent only after the failure line, so the message box it targets
            // already exists.
            Assert.True(game.WaitForLine("[Opening] Failed after Maintain"), "the opening did not stop at the maintenance check");
            game.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm");
            Assert.True(game.WaitForExit(), "the game did not quit after the maintenance message");
            // Logged polls for up to a minute; the line must hold both the system-info path and
            // the System field with value 0.
            Assert.True(server.Logged(l => l.Contains("/api/system/info") && l.Contains("\"System\":0")), "the server's answer was not logged");
        }

        [Fact]
        public void A_newer_master_version_shows_the_force_update_box_and_the_game_quits()
        {
            // The server announces master version 9.0, which the test expects the game to treat as
            // newer than its own.
            using var server = new OtherServer("--master-version", "9.0");
            using var game = server.StartGame();
            Assert.True(game.WaitForLine("[Opening] Failed after Version"), "the opening did not stop at the version check");
            game.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm");
            Assert.True(game.WaitForExit(), "the game did not quit after the force-update box");
        }

        [Fact]
        public void The_maintenance_broadcast_kicks_the_player_when_maintenance_begins_and_the_next_login_is_refused_with_9001()
        {
            using var server = new OtherServer("--maintenance-start", "90");
            using var game = server.StartGame();
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
            // Logs in as a new guest on this server, with the same lines the shared fixture uses.
            foreach (var line in JobTests.GuestInputs) game.Input(line);
            Assert.True(game.WaitForLine("[S2C] marquee|maintainBroadcast"), "the broadcast did not arrive");
            // Waits up to 150 for the lobby state to exit, the longest wait in this test.
            Assert.True(game.WaitForLine("[BigFSM] LobbyState [onExit]", 150), "maintenance did not end the lobby");
            // Back at the login screen, the maintenance box confirmed, the touch to start's token login is refused with
            // 9001. The box comes a moment after the lobby ends (earlier input finds it, or the touch, not yet shown), so
            // the input is given again until the refusal comes.
            bool refused = false;
            // At most 20 rounds, each waiting up to 6 s for the refusal; the loop stops as soon as
            // it is seen.
            for (int i = 0; i < 20 && !refused; i++)
            {
                // One Input call carries three lines: confirm the box, wait, then touch to start.
                game.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm", "wait 1", "click CanvasTouchToStart/btn_TouchToStart");
                // server.Log is a fresh snapshot on each poll, so lines logged during the wait are
                // seen.
                refused = OtherServer.Wait(() => server.Log.Any(l => l.Contains("/api/quickly/login") && l.Contains("{\"e\":9001}")), 6);
            }
            Assert.True(refused, "the login during maintenance was not refused with 9001");
            // The server refusing is not enough; the game must also log the error code.
            Assert.True(game.WaitForLine("error_code=9001"), "the game did not take the refusal");
        }

        [Fact]
        public void Delete_account_asks_for_the_deletion_and_the_next_login_withdraws_it()
        {
            Home();
            // JobTests.RightMenu gives the path of the Setting entry in the right menu.
            _run.Game.Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting));
            _run.Game.Input("click " + Setting + "btn_AccountDelete");
            Assert.True(_run.Game.WaitFor(Shown<CanvasDeleteAccount>, 60), "the delete-account warning did not open");
            // Refused until the player ticks the agreement.
            _run.Game.Input("click " + Right + "Cav_DeleteAccount(Clone)/btn_DeleteAccount");
            // The toggle is clicked between two delete clicks; the first delete click comes before
            // it.
            _run.Game.Input("click " + Right + "Cav_DeleteAccount(Clone)/Toggle");
            // The second delete click must fall in a later frame than the toggle click.
            NextFrame();
            _run.Game.Input("click " + Right + "Cav_DeleteAccount(Clone)/btn_DeleteAccount");
            Assert.True(_run.Game.WaitFor(Shown<CanvasDeleteAccountTip>, 60), "the tip did not open");
            // No lock request may reach the server before the tip's own button is pressed.
            Assert.DoesNotContain(_run.ServerLog, l => l.Contains("\"m\":\"lock\""));
            _run.Game.Input("click " + Right + "Cav_DeleteAccountTip(Clone)/btn_DeleteAccount");
            // Requires both the message canvas and a positive AccountDelTimeup in the cached self
            // info, so the server's answer has reached the client's state.
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasDeleteAccountMessage>() && Singleton<CacheData>.Inst.SelfInfo.AccountDelTimeup > 0, 60), "the pending deletion was not shown");

            _run.Game.Input("click LobbyMGR/actorScript/OtherLayer/Cav_DeleteAccountMessage(Clone)/btn_Close");
            _run.Game.Input("click " + Setting + "btn_LogOut");
            _run.Game.Input("click " + Right + "LogOut(Clone)/btn_LogOut");
            Assert.True(_run.Game.WaitFor(JobTests.LoginScreenShown, 60), "the logout did not reach the login screen");
            // Touch to start logs in again from the saved data, and the pending deletion message
            // must appear once more.
            _run.Game.Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(Shown<CanvasDeleteAccountMessage>, 90), "the next login did not show the pending deletion");
            _run.Game.Input("click LobbyMGR/actorScript/OtherLayer/Cav_DeleteAccountMessage(Clone)/btn_Unlock");
            // The withdrawal counts only when the timeup is back to 0 and a message box is open.
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.SelfInfo.AccountDelTimeup == 0 && ConfirmOpenBox() != null, 60), "the deletion was not withdrawn");
            // ConfirmOpenBox searches the scene, so it runs on the main thread; the line it
            // returns is then sent as input.
            _run.Game.Input(_run.Game.OnMain(ConfirmOpenBox));
            // Ends with no box open and the lobby home shown.
            Assert.True(_run.Game.WaitFor(() => ConfirmOpenBox() == null && JobTests.HomeShown(), 60), "the lobby home did not come back");
        }

        [Fact]
        public void Support_centre_refuses_an_empty_report_then_files_it_and_shows_it_in_the_list()
        {
            Home();
            _run.Game.Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting));
            _run.Game.Input("click " + Setting + "btn_SupportCenter");
            Assert.True(_run.Game.WaitFor(Shown<CanvasSupportCenter>, 60), "the support centre did not open");
            _run.Game.Input("click " + Support + "Form/btn_Category");
            Assert.True(_run.Game.WaitFor(() => GameObject.Find(Support + "Page/Content/CategoryRow(Clone)") != null, 60), "the categories were not shown");
            _run.Game.Input("click " + Support + "Page/Content/CategoryRow(Clone)[2]");
            // The footer is pressed while the body is still empty.
            _run.Game.Input("click " + Support + "btn_Footer");
            // The refusal is recognised by a bullet ("• ") among the page's texts.
            Assert.True(_run.Game.WaitFor(() => Texts(Support + "Page/Content").Contains("• "), 60), "an empty report was not refused");
            // An empty report must send nothing to the tickets endpoint.
            Assert.DoesNotContain(_run.ServerLog, l => l.Contains("POST /support/api/v1/support/tickets"));

            _run.Game.Input("click " + Support + "btn_Footer");
            // Keeps the typing at least two frames after the footer click.
            NextFrame();
            _run.Game.Input("type " + Support + "Form/Body/input The lobby froze after a spin.");
            _run.Game.Input("click " + Support + "btn_Footer");
            // A filed report is recognised by the text "#T" in the page.
            Assert.True(_run.Game.WaitFor(() => Texts(Support + "Page/Content").Contains("#T"), 60), "the report was not filed");
            // A further footer press is expected to lead to the list holding the new card.
            _run.Game.Input("click " + Support + "btn_Footer");
            Assert.True(_run.Game.WaitFor(() => GameObject.Find(Support + "List/Items/ReportCard(Clone)") != null, 60), "the list did not show the report");
            _run.Game.Input("click " + Support + "List/Items/ReportCard(Clone)");
            Assert.True(_run.Game.WaitFor(() => Texts(Support + "Detail/Content").Contains("The lobby froze after a spin."), 60), "the detail did not show the report");

            _run.Game.Input("click " + Support + "btn_Close");
            _run.Game.Input("click " + Setting + "btn_CloseView");
            // Both canvases must end hidden.
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasSupportCenter>() && !Shown<CanvasSetting>(), 60), "the screens did not close");
        }

        [Fact]
        public void Faq_opens_from_the_settings_and_closes()
        {
            Home();
            _run.Game.Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting));
            _run.Game.Input("click " + Setting + "btn_FAQ");
            Assert.True(_run.Game.WaitFor(Shown<CanvasFAQ>, 60), "the FAQ did not open");
            _run.Game.Input("click " + Right + "Cav_FAQ(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            _run.Game.Input("click " + Setting + "btn_CloseView");
            // Closing the FAQ's background and the settings view must leave neither canvas shown.
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasFAQ>() && !Shown<CanvasSetting>(), 60), "the screens did not close");
        }

        [Fact]
        public void A_login_of_the_same_account_elsewhere_kicks_this_game_which_logs_in_again()
        {
            Home();
            // As a player may, the kick's message is confirmed as soon as it takes a touch, and then Touch-to-Start is
            // touched in the first frame it takes one.
            bool confirmed = false, touched = false;
            // Runs every frame. While a box is open it clicks that box's confirm button and sets
            // confirmed. With no box, it clicks Touch to Start only after a confirm, and only
            // once. Each click waits for the button to take raycasts. For example: the kick's box
            // is confirmed in one frame; in a later frame with no box, Touch to Start is clicked
            // and touched becomes true, after which the handler does nothing.
            Action touch = () =>
            {
                string box = JobTests.OpenBox();
                var button = ConsoleInput.Find(box != null ? box + "btn_Confirm" : "CanvasTouchToStart/btn_TouchToStart");
                if ((box == null && !confirmed) || touched || !ConsoleInput.ReceivesRaycasts(button)) return;
                ConsoleInput.Click(button);
                confirmed = true;
                touched = box == null;
            };
            // Removed in the finally block, so the handler stops running even when an assertion
            // fails.
            Engine.OnFrame += touch;
            try
            {
                // Returns the log of that second start, which must hold the lobby entry line.
                string log = _run.SecondStart(new[] { "click CanvasTouchToStart/btn_TouchToStart" }, "[BigFSM] LoginState [onEnter]", "[BigFSM] LobbyState [onEnter]");
                Assert.Contains("[BigFSM] LobbyState [onEnter]", log);
                // The server must have logged an answer carrying the kick.
                Assert.True(_run.ServerLogged(l => l.Contains("\"t\":\"kick\"")), "the server's answer was not logged");
                Assert.True(_run.Game.WaitFor(() => touched, 60), "the kick's message and then the login screen did not take a touch");
                // After the touch, the token login must reach the lobby and its home.
                Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 90), "the token login after the kick did not reach the lobby home");
            }
            finally { Engine.OnFrame -= touch; }
        }

        [Fact]
        public void Qa_tools_open_from_the_lobby_with_the_skill_test_flag_outside_local_and_open_the_student_skills()
        {
            // The shared game runs Local with IsSkillTest false: no QA entry.
            Home();
            // Searches inactive objects too; First throws if no btn_QA exists, and the assertion
            // checks the button's own active flag.
            Assert.False(_run.Game.OnMain(() => UnityEngine.Object.FindObjectOfType<CanvasLobby>().GetComponentsInChildren<Transform>(true).First(t => t.name == "btn_QA").gameObject.activeSelf));

            using var server = new OtherServer("--skill-test");
            // Written before StartGame, into the folder the game's assets path points at.
            server.UseConfig("start/EnvironmentConfig.PreProduction.json");
            using var game = server.StartGame();
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
            foreach (var line in JobTests.GuestInputs) game.Input(line);
            // A new account plays the tutorial first; its last step returns to the lobby.
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 240), "the lobby did not open");
            Assert.True(game.WaitForLine("[S2C] signin|record"), "the lobby's sign-in did not run");
            // The item popup and the monthly sign-in are closed before the QA button is clicked.
            game.Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            game.Input("click LobbyMGR/actorScript/RightLayer/Cav_MonthlySign(Clone)/btn_CloseView");
            game.Input("click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_QA");
            // The QA screen is built on the click: its chat entry opens the chat list, which asks for the player's conversations; closed, the QA screen opens again.
            bool listed = false;
            // Up to 20 clicks, each waiting up to 5 s for a messagelist answer with e 0.
            for (int i = 0; i < 20 && !listed; i++)
            {
                game.Input("click BaseMGR/Layer/Cav_QA(Clone)/Button_Chat");
                listed = OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"m\":\"messagelist\",\"e\":0")), 5);
            }
            Assert.True(listed, "the QA chat entry did not open the chat list");
            // Closes the chat list and opens the QA screen again in one Input call.
            game.Input("click LobbyMGR/actorScript/LobbyLayer/Cav_ChatList(Clone)/btn_Close", "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_QA");
            // Its student-skill entry is clicked again until the student skills ask the server.
            bool opened = false;
            // Up to 30 clicks. The game log is checked, for 1 s, only when the 2 s server check
            // fails, because || stops at the first true.
            for (int i = 0; i < 30 && !opened; i++)
            {
                game.Input("click BaseMGR/Layer/Cav_QA(Clone)/Button_StudentSkill");
                // The page asks for the character's remark, or, holding it already, loads its skills' icons.
                opened = OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"s\":\"StudentSkillDefault\"")), 2) || game.WaitForLine("[SkillTextureCacheData]", 1);
            }
            Assert.True(opened, "the QA entry did not open the student skills");
        }

        /// <summary>
        /// A second server stand-in with more options, with its certificate, settings (a copy of Assets naming its
        /// port) and saved data of its own.
        /// </summary>
        internal sealed class OtherServer : IDisposable
        {
            private readonly Process _server;
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
            private readonly int _port;
            /// <summary>
            /// Filled by the output handler on another thread, hence a concurrent queue.
            /// </summary>
            private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();

            /// <summary>
            /// Each read copies the queue into a new array, so callers can enumerate it while lines
            /// keep arriving.
            /// </summary>
            public string[] Log => _log.ToArray();

            /// <summary>Whether a line that holds is in the log within a minute: the server's output reaches the test apart from a
            /// game's, so the answer to a packet a game has just shown may come a moment later.</summary>
            public bool Logged(Func<string, bool> line) => Wait(() => _log.Any(line), 60);

            public OtherServer(params string[] options)
            {
                // Port 0 makes the OS pick a free port; its number is read and the listener is
                // released for the stub server.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                _port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // Runs the stub server's DLL with its port and a certificate path inside this
                // folder, followed by the caller's options.
                _server = Start(Path.Combine(GameServerFixture.RepoRoot(), "stubs/GameServer/bin/Debug/net10.0/GameServer.dll"), _log,
                    new[] { "--port", _port.ToString(), "--cert", Path.Combine(_dir, "cert.pem") }.Concat(options));
                // Readiness is the first output line starting with "listening", waited for up to
                // 60 s.
                if (!Wait(() => _log.Any(l => l.StartsWith("listening")), 60))
                    throw new InvalidOperationException("the second server stand-in did not start");

                // Copies the assets into the folder only after the server is listening, with the
                // settings naming this port.
                GameServerFixture.CopyAssets(_dir, _port);
            }

            /// <summary>The game's settings become that EnvironmentConfig (a path from the repository), naming this server.</summary>
            public void UseConfig(string config) =>
                File.WriteAllText(Path.Combine(_dir, "Assets", "Resources", "EnvironmentConfig.json"),
                    File.ReadAllText(Path.Combine(GameServerFixture.RepoRoot(), config)).Replace("127.0.0.1:7443", $"127.0.0.1:{_port}"));

            /// <summary>A game process pointed at this server (its own environment: settings, saved data, certificate);
            /// another saved-data folder is another player.</summary>
            public SecondGame StartGame(string data = "persistent") => new SecondGame(Path.Combine(_dir, data), new System.Collections.Generic.Dictionary<string, string>
            {
                ["UNITY_ASSETS_PATH"] = Path.Combine(_dir, "Assets"),
                ["SSL_CERT_FILE"] = Path.Combine(_dir, "cert.pem"),
            });

            internal static Process Start(string dll, ConcurrentQueue<string> log, System.Collections.Generic.IEnumerable<string> args)
            {
                // Runs from the repository root with stdout and stdin redirected; UseShellExecute
                // must be false for redirection.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false, WorkingDirectory = GameServerFixture.RepoRoot() };
                start.ArgumentList.Add(dll);
                foreach (var a in args) start.ArgumentList.Add(a);
                var process = new Process { StartInfo = start };
                // A null Data marks the end of the stream and is not queued.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
                process.Start();
                // Reading must begin after Start; each line then reaches the handler
                // asynchronously.
                process.BeginOutputReadLine();
                return process;
            }

            /// <summary>
            /// Polls every 100 ms until the condition holds or the time runs out; with 0 seconds it
            /// returns false without checking, and with 6 it makes about 60 checks.
            /// </summary>
            internal static bool Wait(Func<bool> condition, int seconds)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    if (condition()) return true;
                    System.Threading.Thread.Sleep(100);
                }
                return false;
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, and only when the server has not already
                // exited.
                if (!_server.HasExited) _server.Kill(true);
                _server.Dispose();
            }
        }
    }
}
