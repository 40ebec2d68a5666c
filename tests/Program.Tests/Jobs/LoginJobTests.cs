/*
 * Drives the game program through scripted input lines (click, type, wait, focus, cancel) on fresh
 * devices against a game server, then checks the server's log for the answer each login path got.
 * NewDevice builds each device's environment variables, copying and rewriting the Assets only when
 * another environment or port is asked for. Code polls the server log for mailed verification
 * codes, and Connected reads the accounts whose socket connected. Each test marks the server log's
 * length first and looks only at the lines after it. Later tests build on earlier ones: the
 * binding refuses the address the email test registered, and the Discord login reaches the account
 * bound there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The logins other than the guest's and the account binding, each run by a new device (a program of its
    /// own with its own saved data, as a new player starts it) on the shared server.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class LoginJobTests
    {
        /// <summary>
        /// Log lines the game prints on entering a state; they are passed to SecondStart beside the
        /// inputs, and the tests look for them in the output it returns.
        /// </summary>
        private const string Lobby = "[BigFSM] LobbyState [onEnter]";
        private const string Tutorial = "[BigFSM] GameNormalState [onEnter]";
        private const string LoginReady = "[BigFSM] LoginState [onEnter]";
        /// <summary>
        /// UI path prefixes of the account-manage and bind canvases, joined with a child name to
        /// form an input line.
        /// </summary>
        private const string Manage = "LobbyMGR/actorScript/RightLayer/Cav_AccountManage(Clone)/";
        private const string Bind = "LobbyMGR/actorScript/RightLayer/Cav_BindAccount(Clone)/";

        // A new player on the login screen, the privacy policy agreed by its toggle.
        private static readonly string[] Agreed =
        {
            "click CanvasTouchToStart/btn_TouchToStart",
            "wait 2",
            "click CanvasLogin/Toggle_agree",
            "click CanvasPrivacyPolicy/toggle_Agree",
            "click CanvasPrivacyPolicy/btn_Login",
        };

        /// <summary>
        /// The collection-wide fixture, so every test here shares one server and its growing log.
        /// </summary>
        private readonly GameFixture _run;

        public LoginJobTests(GameFixture run)
        {
            _run = run;
            _ = run.Server;   // the shared server, and the Assets copy that names its port, come first
        }

        /// <summary>A new device: its own saved data, the shared server's Assets, or a copy in another environment; an Apple one (macOS player) signs in with Apple.</summary>
        private static Dictionary<string, string> NewDevice(string environment = null, string deviceId = null, string port = null, bool apple = false)
        {
            // A random folder name gives each device its own persistent data, so no saved login
            // carries over from an earlier device.
            string dir = Path.Combine(Path.GetTempPath(), "program-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "persistent"));
            // Writing a given id makes this device share the identity of an earlier one; the
            // binding test relies on this for its later Google login.
            if (deviceId != null) File.WriteAllText(Path.Combine(dir, "persistent", "device-id.txt"), deviceId);
            var env = new Dictionary<string, string> { ["UNITY_PERSISTENT_DATA_PATH"] = Path.Combine(dir, "persistent") };
            // Set only for Apple devices, so the game runs as a macOS player.
            if (apple) env["UNITY_PLATFORM"] = "OSXPlayer";
            // With neither environment nor port, the device uses the shared Assets as they are and
            // nothing is copied.
            if (environment == null && port == null) return env;
            string assets = System.Environment.GetEnvironmentVariable("UNITY_ASSETS_PATH");
            // The whole Assets tree is copied with its relative paths; the target folder is new,
            // so no copy meets an existing file.
            foreach (var file in Directory.GetFiles(assets, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(dir, "Assets", Path.GetRelativePath(assets, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var config = Path.Combine(dir, "Assets", "Resources", "EnvironmentConfig.json");
            string text = File.ReadAllText(config);
            // Every quoted "Local" becomes the given name, so NewDevice("Master01") turns "Local"
            // into "Master01".
            if (environment != null) text = text.Replace("\"Local\"", $"\"{environment}\"");
            if (port != null) text = Regex.Replace(text, @"127\.0\.0\.1:\d+", "127.0.0.1:" + port);
            File.WriteAllText(config, text);
            // The device reads the rewritten copy instead of the shared Assets.
            env["UNITY_ASSETS_PATH"] = Path.Combine(dir, "Assets");
            return env;
        }

        /// <summary>The newest verification code the server mailed to the address since the log line <paramref name="after"/>.</summary>
        private string Code(string email, int after)
        {
            // Polls up to 600 times, sleeping 100 ms after each miss, so it waits about a minute
            // for the mail.
            for (int i = 0; i < 600; i++, Thread.Sleep(100))
            {
                // The newest matching line after the mark wins, so a code mailed again replaces an
                // older one.
                var line = _run.ServerLog.Skip(after).LastOrDefault(l => l.Contains($"MAIL to {email}: verification code"));
                // The code is the last space-separated word of the mail line.
                if (line != null) return line.Split(' ').Last();
            }
            return "";
        }

        /// <summary>The accounts whose game socket connected since the log line <paramref name="after"/>.</summary>
        private int[] Connected(int after) => _run.ServerLog.Skip(after)
            .Select(l => Regex.Match(l, @"WS account (\d+) connected")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// Registers a new email account on a new Master01 device, first submitting a wrong code,
        /// then plays the tutorial to the lobby and returns the game's output.
        /// </summary>
        private string Email(int after, string email)
        {
            var lines = new[]
            {
                "click CanvasTouchToStart/btn_TouchToStart",
                "wait 2",
                "click CanvasLogin/btn_AccountLogin",
                "click CanvasLoginSelect/AccountLoginPage/btn_Register",
                $"type CanvasRegister/layout_Register/inputField_Email {email}",
                "type CanvasRegister/layout_Register/inputField_Password Abc12345",
                "click CanvasRegister/layout_Register/btn_Register",
                "click CanvasPrivacyPolicy/toggle_Agree",
                "click CanvasPrivacyPolicy/btn_Login",
            };
            // A lazy iterator: Code runs only when the inputs reach that line, after the register
            // click has made the server mail the code.
            IEnumerable<string> Verify()
            {
                // A code the server has not sent; the first test expects the verify answer e 802
                // for it.
                yield return "type CanvasRegister/layout_Verify/inputField_Code 000000";
                yield return "click CanvasRegister/layout_Verify/btn_Submit";
                yield return "wait 2";
                yield return "type CanvasRegister/layout_Verify/inputField_Code " + Code(email, after);
                yield return "click CanvasRegister/layout_Verify/btn_Submit";
                yield return "click CanvasRegister/layout_Finish/btn_EnterAcademy";
            }
            // The new account plays the tutorial before the lobby.
            return _run.SecondStart(lines.Concat(Verify()).Concat(JobTests.TutorialInputs("N" + System.Random.Shared.Next(10000, 99999))), LoginReady, Lobby, 240, NewDevice("Master01"));
        }

        /// <summary>
        /// Registers e1, resets its password, and checks that only the new password logs in.
        /// </summary>
        [Fact]
        public void Email_register_with_a_wrong_code_once_then_forgot_and_reset_logs_in_with_the_new_password_only()
        {
            // The mark passed to Email, so both registration and reset lines count in the answers
            // below.
            int before = _run.ServerLog.Length;
            Assert.Contains(Lobby, Email(before, "e1@mail.test"));
            // A second mark so Code in Forgot takes the reset mail, not the registration code
            // mailed earlier.
            int reset = _run.ServerLog.Length;

            // Lazy for the same reason as Verify: the reset code is read only after btn_Send has
            // run.
            IEnumerable<string> Forgot()
            {
                yield return "click CanvasTouchToStart/btn_TouchToStart";
                yield return "wait 2";
                yield return "click CanvasLogin/btn_AccountLogin";
                yield return "click CanvasLoginSelect/AccountLoginPage/btn_ForgotPassword";
                yield return "type CanvasForgotPassword/layout_Send/inputField_Email e1@mail.test";
                yield return "click CanvasForgotPassword/layout_Send/btn_Send";
                yield return "type CanvasForgotPassword/layout_Verify/inputField_Code " + Code("e1@mail.test", reset);
                yield return "type CanvasForgotPassword/layout_Verify/inputField_Password New12345";
                yield return "click CanvasForgotPassword/layout_Verify/btn_Submit";
                yield return "type CanvasForgotPassword/layout_Finish/inputField_Email e1@mail.test";
                // The old password is tried first and expected to fail with login e 11 before the
                // new one is typed.
                yield return "type CanvasForgotPassword/layout_Finish/inputField_Password Abc12345";
                yield return "click CanvasForgotPassword/layout_Finish/btn_EnterAcademy";
                yield return "wait 2";
                yield return "type CanvasForgotPassword/layout_Finish/inputField_Password New12345";
                yield return "click CanvasForgotPassword/layout_Finish/btn_EnterAcademy";
            }
            Assert.Contains(Lobby, _run.SecondStart(Forgot(), LoginReady, Lobby, 180, NewDevice("Master01")));

            // For each /api/email/ line, pairs the endpoint name with the e of its 200 answer, as
            // "verify 802".
            var answers = _run.ServerLog.Skip(before).Where(l => l.Contains("/api/email/")).Select(l => Regex.Match(l, @"/api/email/(\w+).*-> 200 \{""e"":(\d+)").Groups)
                .Select(g => g[1].Value + " " + g[2].Value).ToArray();
            // Traced: register (create 0), the wrong code (verify 802), the mailed code (verify
            // 0), entering (login 0), the reset mail and code (forgotpassword 0,
            // forgotpasswordverify 0), the old password (login 11), the new one (login 0).
            Assert.Equal(new[] { "create 0", "verify 802", "verify 0", "login 0", "forgotpassword 0", "forgotpasswordverify 0", "login 11", "login 0" }, answers);
        }

        /// <summary>
        /// Binds each method to a guest on an Apple device, is refused e1 and binds e2, then logs
        /// into that account by Google and by email.
        /// </summary>
        [Fact]
        public void Binding_from_the_settings_binds_each_method_to_the_guest_and_refuses_an_address_another_account_holds()
        {
            int before = _run.ServerLog.Length;
            // An Apple device, so the Apple bind is tried under the macOS platform setting as
            // well.
            var device = NewDevice(apple: true);
            // Lazy, so the wait for today's sign-in and the code lookup happen only as the inputs
            // reach them.
            IEnumerable<string> Binds()
            {
                foreach (var line in JobTests.GuestInputs)
                    yield return line;
                // The tutorial's last step returns to the lobby, whose entry signs today: the settings open after it.
                for (int i = 0; i < 1800 && !_run.ServerLog.Skip(before).Any(l => l.Contains("\"m\":\"signed\"")); i++)
                    Thread.Sleep(100);
                // The focus lines give the game a focus loss and return after the Discord bind, as
                // Discord login also does.
                foreach (var line in new[]
                {
                    "wait 8",
                    // A new player's right menu in list order: the settings are the eighth entry.
                    "click " + JobTests.Lobby + "RightIconItem(Clone)[7]",
                    "click LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/btn_BindAccount",
                    "click " + Manage + "btn_BindGoogle",
                    "click " + Manage + "btn_BindFacebook",
                    "click " + Manage + "btn_BindApple",
                    "click " + Manage + "btn_BindDiscord",
                    "wait 1",
                    "focus false",
                    "focus true",
                    "wait 3",
                    "click " + Manage + "btn_SetAccount",
                    // e1 has its own account (the email test): refused; e2 is bound.
                    "type " + Bind + "layout_Register/inputField_Email e1@mail.test",
                    "type " + Bind + "layout_Register/inputField_Password Abc12345",
                    "click " + Bind + "layout_Register/toggle_Agree",
                    "click " + Bind + "layout_Register/btn_RegisterEmail",
                    "wait 1",
                    "type " + Bind + "layout_Register/inputField_Email e2@mail.test",
                    "click " + Bind + "layout_Register/btn_RegisterEmail",
                })
                    yield return line;
                // Looked up after e2's register click, from the mark before the whole test; e1 was
                // refused, so this expects no mail to e2 before the register click.
                yield return "type " + Bind + "layout_Verify/inputField_Code " + Code("e2@mail.test", before);
                yield return "click " + Bind + "layout_Verify/btn_Submit";
                // Keeps the input sequence open until the server has answered BindEmailFinish, for
                // up to about a minute.
                for (int i = 0; i < 600 && !_run.ServerLog.Skip(before).Any(l => l.Contains("\"s\":\"BindEmailFinish\"") && l.Contains(" -> ")); i++)
                    Thread.Sleep(100);
            }
            // The bind list's answer is the end marker instead of the lobby.
            _run.SecondStart(Binds(), LoginReady, "\"s\":\"BindEmailFinish\"", 180, device);

            var log = _run.ServerLog.Skip(before).ToArray();
            // The last answered BindEmailFinish line carries the account's binding list.
            var list = log.LastOrDefault(l => l.Contains("\"s\":\"BindEmailFinish\"") && l.Contains(" -> "));
            // Each of the five methods needs a binding answer with e 0.
            foreach (var bind in new[] { "gmail", "fb", "apple", "discord", "emailverify" })
                Assert.Contains(log, l => l.Contains($"{{\"t\":\"binding\",\"m\":\"{bind}\",\"e\":0,"));
            // Every entry of the list is bound: true is present and false absent.
            Assert.Contains("\"IsBinding\":true", list);
            Assert.DoesNotContain("\"IsBinding\":false", list);
            // The e1 bind is answered with e 1110, since e1 already has its own account.
            Assert.Contains(log, l => l.Contains("\"m\":\"email\",\"EmailAccount\":\"e1@mail.test\"") && l.Contains("\"e\":1110"));

            // A later login by Google on that device, and by the email and its password anywhere, reaches the same account.
            int guest = Connected(before).First();
            // A mark so Connected counts only the two later logins.
            int later = _run.ServerLog.Length;
            // The id the game saved in the first device's data, reused so the Google login comes
            // from the same device.
            string id = File.ReadAllText(Path.Combine(device["UNITY_PERSISTENT_DATA_PATH"], "device-id.txt"));
            // A new device sharing that id signs in with Google.
            Assert.Contains(Lobby, _run.SecondStart(Agreed.Append("click CanvasLogin/btn_GoogleLogin"), LoginReady, Lobby, 120, NewDevice(null, id)));
            // A fresh Master01 device logs in with e2 and its password.
            Assert.Contains(Lobby, _run.SecondStart(Agreed.Concat(new[]
            {
                "click CanvasLogin/btn_AccountLogin",
                "click CanvasLoginSelect/AccountLoginPage/btn_Login",
                "type CanvasAccountLogin/inputField_Email e2@mail.test",
                "type CanvasAccountLogin/inputField_Password Abc12345",
                "click CanvasAccountLogin/btn_AccountLogin",
            }), LoginReady, Lobby, 120, NewDevice("Master01")));
            // Both later logins reach the guest's account, the first one connected after the
            // test's mark.
            Assert.Equal(new[] { guest, guest }, Connected(later));
        }

        /// <summary>
        /// For each provider, the cancelled first sign-in is expected to log its failure line and
        /// not reach the server; the retry makes an account.
        /// </summary>
        [Theory]
        [InlineData("btn_GoogleLogin", "/api/gmail/login", "method=google, success=0")]
        [InlineData("btn_FBLogin", "/api/fb/login", "method=facebook, success=0")]
        [InlineData("btn_AppleLogin", "/api/apple/login", "method=apple, success=0")]
        public void A_sign_in_cancelled_once_fails_then_the_next_one_makes_its_account_and_reaches_the_lobby(string button, string api, string failed)
        {
            int before = _run.ServerLog.Length;
            // "cancel" makes the first sign-in fail; two seconds later the same button signs in,
            // and the new account plays the tutorial.
            string log = _run.SecondStart(Agreed.Concat(new[] { "cancel", "click CanvasLogin/" + button, "wait 2", "click CanvasLogin/" + button })
                .Concat(JobTests.TutorialInputs("N" + System.Random.Shared.Next(10000, 99999))), LoginReady, Lobby, 240, NewDevice(apple: button == "btn_AppleLogin"));

            Assert.Contains(failed, log);
            Assert.Contains(Lobby, log);
            // Only the second attempt sent its login request.
            Assert.Single(_run.ServerLog.Skip(before), l => l.Contains(api));
            // Exactly one account connected, the new one.
            Assert.Single(Connected(before));
        }

        /// <summary>
        /// Discord login opens a URL and returns when the app regains focus.
        /// </summary>
        [Fact]
        public void Discord_login_returns_by_the_focus_and_reaches_the_account_bound_to_the_discord_user()
        {
            int before = _run.ServerLog.Length;
            // The last Discord binding in the whole server log, made by the binding test; Last
            // throws if it never ran.
            var bound = _run.ServerLog.Select(l => Regex.Match(l, @"WS account (\d+) <- \{""t"":""binding"",""m"":""discord""")).Last(m => m.Success);

            // Losing and regaining focus stands for the return from the browser.
            string log = _run.SecondStart(Agreed.Concat(new[] { "click CanvasLogin/btn_DiscordLogin", "wait 1", "focus false", "focus true" }), LoginReady, Lobby, 120, NewDevice());

            // The login URL points at the local server.
            Assert.Contains("[Application.OpenURL] https://127.0.0.1", log);
            Assert.Contains(Lobby, log);
            Assert.True(_run.ServerLogged(l => l.Contains("/api/discord/login"), before), "the server's answer was not logged");
            // The connected account is the one that bound the Discord user.
            Assert.Equal(new[] { int.Parse(bound.Groups[1].Value) }, Connected(before));
        }

        /// <summary>
        /// Starts its own server with a CBT window, so the shared server and its log are not used.
        /// </summary>
        [Fact]
        public void Cbt_window_refuses_a_wrong_code_and_a_code_the_server_holds_logs_in()
        {
            // A server of its own, started with a CBT window; the device trusts its certificate and names its port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port, which is released so the server can listen on
            // it.
            probe.Start();
            string port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            // The path given to the server's --cert and, below, to the device's SSL_CERT_FILE.
            string cert = Path.Combine(Path.GetTempPath(), "program-tests", Path.GetRandomFileName() + ".pem");
            // Output is redirected so the server's log lines can be collected.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(GameServerFixture.RepoRoot(), "stubs/GameServer/bin/Debug/net10.0/GameServer.dll"), "--port", port, "--cert", cert, "--cbt", "1" })
                start.ArgumentList.Add(arg);
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using var server = System.Diagnostics.Process.Start(start);
            // The handler is attached before BeginOutputReadLine so no early line is missed.
            server.OutputDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
            server.BeginOutputReadLine();
            try
            {
                // Waits up to about a minute for the server's "listening" line.
                for (int i = 0; i < 600 && !log.Any(l => l.StartsWith("listening")); i++)
                    Thread.Sleep(100);
                // The first token after "codes " in the server's output is taken as a valid code.
                string code = Regex.Match(string.Join("\n", log), @"codes (\S+)").Groups[1].Value;
                // A port makes NewDevice copy the Assets and point them at this server.
                var device = NewDevice(null, null, port);
                device["SSL_CERT_FILE"] = cert;

                // The tutorial state is the end marker, as a new account goes there.
                string game = _run.SecondStart(Agreed.Concat(new[]
                {
                    "type CanvasLogin/CbtLogin/InputField_CbtCode WRONG-CODE-0000",
                    "click CanvasLogin/CbtLogin/btn_CbtConfirm",
                    "wait 2",
                    "type CanvasLogin/CbtLogin/InputField_CbtCode " + code,
                    "click CanvasLogin/CbtLogin/btn_CbtConfirm",
                    "wait 2",
                    "click CanvasLogin/CbtLogin/btn_CbtEnter",
                }), LoginReady, Tutorial, 120, device);

                // A new account goes from the login to the tutorial's battle scene.
                Assert.Contains(Tutorial, game);
                // The e of each 200 answer to /api/cbt/login, in log order.
                var answers = log.Where(l => l.Contains("/api/cbt/login")).Select(l => Regex.Match(l, @"-> 200 \{""e"":(\d+)").Groups[1].Value);
                // The wrong code gets 1001; the right code's confirm and the enter both get 0.
                Assert.Equal(new[] { "1001", "0", "0" }, answers);
            }
            finally
            {
                // Kills the server and its child processes even when an assertion failed.
                server.Kill(true);
            }
        }
    }
}
