using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lobby;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// One player's way through the game, from a first start to the lobby and a second start,
    /// taken once: each step runs the steps before it and keeps what a test checks.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public GameServerFixture Server => GameServerFixture.Shared;

        private GameRun _game;
        private readonly object _lock = new object();
        private bool? _booted, _guest, _lobby;

        public GameRun Game
        {
            get
            {
                lock (_lock)
                {
                    _ = Server;   // the server, and the settings that point the game at it, come first
                    return _game ??= new GameRun();
                }
            }
        }

        /// <summary>The first start has reached the login screen.</summary>
        public bool Boot(Func<bool> loginScreenShown)
        {
            lock (_lock)
            {
                _booted ??= Game.WaitFor(loginScreenShown, 120);
                return _booted.Value;
            }
        }

        /// <summary>The player's input on the login screens, then the lobby.</summary>
        public bool GuestLogin(Func<bool> loginScreenShown, string[] inputs, Func<bool> inLobby)
        {
            lock (_lock)
            {
                if (_guest == null)
                {
                    _guest = false;
                    if (Boot(loginScreenShown))
                    {
                        foreach (var line in inputs)
                            Game.Input(line);
                        // A new account plays the tutorial on its way (JobTests.TutorialInputs).
                        _guest = Game.WaitFor(inLobby, 180) && Game.WaitFor(JobTests.TutorialPlayed, 120);
                    }
                }
                return _guest.Value;
            }
        }

        public bool LobbyHome(Func<bool> loginScreenShown, string[] inputs, Func<bool> inLobby, Func<bool> homeShown)
        {
            lock (_lock)
            {
                _lobby ??= GuestLogin(loginScreenShown, inputs, inLobby) && Game.WaitFor(homeShown, 60) && CloseEntrySignIn();
                return _lobby.Value;
            }
        }

        /// <summary>
        /// The monthly sign-in the lobby opens at entry signs today and shows its prizes: a player closes the prizes,
        /// then the sign-in page.
        /// </summary>
        private bool CloseEntrySignIn()
        {
            const string Page = "LobbyMGR/actorScript/RightLayer/Cav_MonthlySign(Clone)/btn_CloseView";
            static bool Shown<T>() where T : BaseUIController => UnityEngine.Object.FindObjectOfType<T>() is T c && c.IsCanvasShown;
            if (!Game.WaitFor(() => !LobbyLoginPopupQueue.IsBusy || Shown<Utility.CanvasItem>(), 60)) return false;
            if (Game.OnMain(Shown<Utility.CanvasItem>))
            {
                Game.Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
                if (!Game.WaitFor(() => !Shown<Utility.CanvasItem>(), 60)) return false;
            }
            if (Game.OnMain(() => CanvasMonthlySign.IsOpened)) Game.Input("click " + Page);
            return Game.WaitFor(() => !CanvasMonthlySign.IsOpened && !LobbyLoginPopupQueue.IsBusy, 60);
        }

        /// <summary>
        /// Starts the program a second time, as its own process on the same saved data (or with
        /// the environment given, such as its own UNITY_PERSISTENT_DATA_PATH), gives it the inputs
        /// once its log shows readyLine, and returns its log once untilLine is seen (or after the
        /// time-out). Each input line is taken from inputs when it is sent, so a line may wait for
        /// what the server logs; inputs given as an array are given again each time the input
        /// device reports it dropped them because their object was not up yet.
        /// </summary>
        public string SecondStart(IEnumerable<string> inputs, string readyLine, string untilLine, int timeoutSeconds = 180,
            IDictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                WorkingDirectory = GameServerFixture.RepoRoot(),
            };
            start.ArgumentList.Add(typeof(Start.Program).Assembly.Location);
            foreach (var pair in environment ?? new Dictionary<string, string>())
                start.Environment[pair.Key] = pair.Value;
            var log = new System.Text.StringBuilder();
            using var program = Process.Start(start);
            var seen = new ManualResetEventSlim();
            var ready = new SemaphoreSlim(0);
            program.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (log) log.AppendLine(e.Data);
                if (e.Data.Contains(readyLine) || e.Data.Contains("input: ")) ready.Release();
                if (e.Data.Contains(untilLine)) seen.Set();
            };
            program.BeginOutputReadLine();
            var clock = Stopwatch.StartNew();
            bool sent = false;
            while (!seen.IsSet && clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                if (!ready.Wait(TimeSpan.FromMilliseconds(200)) || (sent && !(inputs is string[]))) continue;
                sent = true;
                foreach (var line in inputs)
                {
                    program.StandardInput.WriteLine(line);
                    program.StandardInput.Flush();
                }
            }
            program.Kill(true);
            program.WaitForExit();
            lock (log) return log.ToString();
        }

        public string[] ServerLog => Server.ServerLog.ToArray();

        /// <summary>Whether a server line after the first `since` that holds is read within a minute: the server's output reaches
        /// the test through its own pipe, apart from the game, so its answer to a packet the game has just shown may come a moment later.</summary>
        public bool ServerLogged(Func<string, bool> line, int since = 0) => OpsJobTests.OtherServer.Wait(() => Server.ServerLog.Skip(since).Any(line), 60);

        public void Dispose()
        {
            _game?.Dispose();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
