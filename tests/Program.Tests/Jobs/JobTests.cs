using System.Linq;
using BaseService;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The jobs a new player passes through, run by the start program against the server
    /// stand-in: boot, guest login, lobby entry, and quick login on the next start.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class JobTests
    {
        // What a player does on the first start: touch to start, choose the guest login, agree to
        // the privacy policy, and confirm; a new account then plays the tutorial (TutorialInputs).
        internal static string[] GuestInputs => new[]
        {
            "click CanvasTouchToStart/btn_TouchToStart",
            "wait 2",
            "click CanvasLogin/btn_GuestLogin",
            "wait 2",
            "click CanvasPrivacyPolicy/toggle_Agree",
            "click CanvasPrivacyPolicy/btn_Login",
            "wait 2",
            "click CanvasGuestLogin/btn_Confirm",
        }.Concat(TutorialInputs("N" + System.Random.Shared.Next(10000, 99999))).ToArray();

        private const string Game = "GameNormalMGR/actorScript/PublicLayer/";
        private const string Nick = Game + "Cav_TutorialNickNameStep0(Clone)/";

        /// <summary>
        /// A new player's way through the tutorial, short: both tutorial battles skipped by their skip buttons, the
        /// end-of-tutorial touch, the nickname step (the name given), the starting character's screen, the lobby guide
        /// skipped, and the starting character set as the fight character on its page (which returns to the home).
        /// Each touch first waits for its object to show (Tap), not for a fixed time: a busy machine loads slowly.
        /// </summary>
        internal static string[] TutorialInputs(string name) => Tap(Game + "Cav_BattleTutorialStep0(Clone)/btn_skip")
            .Concat(Tap(Game + "Cav_BattleTutorialStep2(Clone)/btn_skip"))
            .Concat(Tap(Game + "cav_Table(Clone)/EndTutorial"))
            .Concat(NicknameInputs(name))
            .Concat(Tap("BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose"))
            .Concat(Tap("BaseMGR/Layer/Cav_Guide(Clone)/btn_skip"))
            .Concat(Tap("LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_Character"))
            .Concat(Tap("LobbyMGR/actorScript/CharacterLayer/Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter"))
            .Concat(Tap("LobbyMGR/actorScript/CharacterLayer/Cav_StudentSkill(Clone)/btn_SetFight"))
            .ToArray();

        /// <summary>
        /// The nickname step: two touches through its lines (the touch button hides between them), the name on the
        /// plaque once it shows (SetNickname), then the touch that ends it (shown once the server has taken the name).
        /// </summary>
        internal static string[] NicknameInputs(string name) => Tap(Nick + "btn_touch")
            .Concat(Tap(Nick + "btn_touch"))
            .Concat(new[] { "waitfor " + Nick + "SetNickname 180", "type " + Nick + "InputField " + name })
            .Concat(Tap(Nick + "btn_Enter"))
            .Concat(Tap(Nick + "btn_touch"))
            .ToArray();

        /// <summary>A touch on an object once it shows and takes touches (the input device's waitfor, 180 s at most).</summary>
        internal static string[] Tap(string path) => new[] { "waitfor " + path + " 180", "click " + path };

        /// <summary>The game's log line when the tutorial's last step (the fight character's page) has gone back to the lobby.</summary>
        internal const string TutorialPlayedLine = "[CharacterEditorSkill]  >>>>>  前往位置[Lobby]";

        /// <summary>The tutorial's play-through has ended at the lobby home: tutorial and guide done, a fight character set.</summary>
        internal static bool TutorialPlayed() =>
            Singleton<UserEditorHandler>.Inst.TutorialStatus == 0 && Singleton<UserEditorHandler>.Inst.GuideStatePoint == CanvasGuide.GuideDoneKey
            && Singleton<UserEditorHandler>.Inst.FightCharacterID != 0 && Singleton<CacheData>.Inst.GetNowPosition() == NowPosition.Lobby;

        private readonly GameFixture _run;

        public JobTests(GameFixture run)
        {
            _run = run;
        }

        internal static bool LoginScreenShown()
        {
            var touch = Object.FindObjectOfType<CanvasTouchToStart>();
            return Singleton<CacheData>.Inst.NowState == BaseServiceState.Login && touch != null && touch.gameObject.activeInHierarchy;
        }

        internal static bool InLobby() => Singleton<CacheData>.Inst.NowState == BaseServiceState.Lobby;

        internal static Text Node(Component root, string name) =>
            root.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.name == name);

        internal static bool HomeShown()
        {
            var info = Object.FindObjectOfType<CanvasUserInformation>();
            var name = info == null ? null : Node(info, "txt_NickName");
            return name != null && name.text == Singleton<CacheData>.Inst.SelfInfo.NickName && !string.IsNullOrEmpty(name.text);
        }

        [Fact]
        public void Boot_reaches_the_login_screen_with_the_servers_domain_pipes_and_tables()
        {
            Assert.True(_run.Boot(LoginScreenShown), "the first start did not reach the login screen");

            var state = _run.Game.OnMain(() => (
                Singleton<StaticData>.Inst.Domain,
                Singleton<StaticData>.Inst.PipesInfo != null,
                Singleton<CharacterTable>.Inst.FindDataByID(100001) != null));
            Assert.Equal($"127.0.0.1:{_run.Server.Port}", state.Domain);
            Assert.True(state.Item2, "pipes were not fetched");
            Assert.True(state.Item3, "the spec tables were not loaded");
        }

        [Fact]
        public void Guest_login_saves_the_token_and_opens_the_game_socket()
        {
            Assert.True(_run.GuestLogin(LoginScreenShown, GuestInputs, InLobby), "the guest login did not reach the lobby");

            var state = _run.Game.OnMain(() => (
                LocalConfig.Inst.GetData().Token,
                MonoSingleton<WebSocketService>.Inst.IsOpen));
            Assert.False(string.IsNullOrEmpty(state.Token));
            Assert.True(state.IsOpen);
            Assert.True(_run.ServerLogged(l => l.Contains("/api/device/login")), "the server's answer was not logged");
        }

        [Fact]
        public void Lobby_home_shows_the_players_name_and_gold_from_the_server()
        {
            Assert.True(_run.LobbyHome(LoginScreenShown, GuestInputs, InLobby, HomeShown), "the lobby home screen was not shown");

            var shown = _run.Game.OnMain(() =>
            {
                var info = Object.FindObjectOfType<CanvasUserInformation>();
                var wallet = Object.FindObjectOfType<CanvasUserWallet>();
                var covering = new BaseUIController[] { Object.FindObjectOfType<CanvasLoading>(), Object.FindObjectOfType<CanvasCharacterUI>() }
                    .Where(c => c.GetComponent<CanvasGroup>().alpha > 0).Select(c => c.name).ToArray();
                return (Node(info, "txt_NickName").text, wallet.transform.Find("_goldWalletActor/_amount").GetComponent<Text>().text, covering);
            });
            Assert.Equal(_run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.NickName), shown.Item1);
            // The gold the server sent at login (a new account's 1000, less what a job test of another
            // class that ran first has spent).
            Assert.Equal(_run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.GoldCoin).ToString(), new string(shown.Item2.Where(char.IsDigit).ToArray()));
            Assert.Empty(shown.covering);
        }

        internal const string Lobby = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/RightLoopVerticalScroll/Viewport/Content/";
        private const string Mail = "LobbyMGR/actorScript/LeftLayer/Cav_MailMessage(Clone)/";

        /// <summary>
        /// The input path of the lobby's right-menu cell that shows an entry (a RightListName value): the pooled cells
        /// change places as entries unlock, so a cell is found by what it shows.
        /// </summary>
        internal static string RightMenu(GameRun game, string entry) => game.OnMain(() =>
        {
            var cell = Object.FindObjectsOfType<RightIconItem>().First(c => c.gameObject.activeInHierarchy && c.CurrentName == entry).transform;
            var same = Enumerable.Range(0, cell.parent.childCount).Select(cell.parent.GetChild).Where(t => t.name == cell.name).ToList();
            return Lobby + $"{cell.name}[{same.IndexOf(cell)}]";
        });

        /// <summary>The buttons' path of the message box on screen, or null.</summary>
        internal static string OpenBox()
        {
            var box = Object.FindObjectsOfType<MessageBox>().FirstOrDefault(b => b.gameObject.activeInHierarchy);
            if (box == null) return null;
            int index = box.transform.parent.Cast<Transform>().Where(t => t.name == box.name).ToList().IndexOf(box.transform);
            return $"CanvasMessageBox/Content/{box.name}[{index}]/img_Frame/Bottom/Buttons/";
        }

        internal static string Gold() =>
            new string(Object.FindObjectOfType<CanvasUserWallet>().transform.Find("_goldWalletActor/_amount").GetComponent<Text>().text.Where(char.IsDigit).ToArray());

        [Fact]
        public void Mail_claim_adds_the_mails_gold_to_the_wallet()
        {
            Assert.True(_run.LobbyHome(LoginScreenShown, GuestInputs, InLobby, HomeShown), "the lobby home screen was not shown");
            long before = long.Parse(_run.Game.OnMain(Gold));

            // A new account's welcome mail holds 100 gold on the server stand-in.
            foreach (var line in new[]
            {
                "click " + RightMenu(_run.Game, RightListName.Mail),
                "click " + Mail + "MailList/LoopVerticalScroll/Viewport/Content/MailItem(Clone)/_btnToggle",
                "click " + Mail + "MailList/LoopVerticalScroll/Viewport/Content/MailItem(Clone)/_btnGet",
                "click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose",
                "click " + Mail + "BackgroundCloseFullScreenScaler/btn_BackgroundClose",
            })
                _run.Game.Input(line);

            Assert.True(_run.Game.WaitFor(() => Gold() == (before + 100).ToString(), 60), "the wallet did not gain the mail's gold");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"awardget\"")), "the server's answer was not logged");
        }

        [Fact]
        public void Logout_from_the_settings_returns_to_the_login_screen_and_the_token_logs_in_again()
        {
            Assert.True(_run.LobbyHome(LoginScreenShown, GuestInputs, InLobby, HomeShown), "the lobby home screen was not shown");
            int before = _run.ServerLog.Length;

            LogOut(_run.Game);

            _run.Game.Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(InLobby, 60), "the quick login after the logout did not reach the lobby");
            Assert.True(_run.ServerLogged(l => l.Contains("/api/quickly/login"), before), "the server's answer was not logged");
        }

        internal static void LogOut(GameRun game)
        {
            game.Input("click " + RightMenu(game, RightListName.Setting));
            game.Input("click LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/btn_LogOut");
            game.Input("click LobbyMGR/actorScript/RightLayer/LogOut(Clone)/btn_LogOut");
            Assert.True(game.WaitFor(LoginScreenShown, 60), "the logout did not reach the login screen");
        }

        [Fact]
        public void Second_start_logs_in_with_the_saved_token_without_the_guest_button()
        {
            Assert.True(_run.LobbyHome(LoginScreenShown, GuestInputs, InLobby, HomeShown), "the lobby home screen was not shown");
            // This game logs out first: logged in, it would take the account back from the second
            // start (each login closes the account's other socket) and the second start would stay
            // at the login.
            LogOut(_run.Game);
            int before = _run.ServerLog.Length;

            // With a saved token the login state logs in by itself once its scene has loaded: no touch is given.
            string log = _run.SecondStart(new string[0], "[BigFSM] LoginState [onEnter]", "[BigFSM] LobbyState [onEnter]");

            Assert.True(log.Contains("[BigFSM] LobbyState [onEnter]"), "the second start did not enter the lobby; its log:\n" + log);
            var requests = _run.ServerLog.Skip(before).ToArray();
            Assert.Contains(requests, l => l.Contains("/api/quickly/login"));
            Assert.DoesNotContain(requests, l => l.Contains("/api/device/login"));

            _run.Game.Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(() => InLobby() && HomeShown(), 60), "this game did not log in again after the second start");
        }
    }
}
