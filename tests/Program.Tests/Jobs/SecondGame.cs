using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Another run of the start program as its own process, on the test server, with the persistent
    /// data folder it is given (a new one, so a new player, when none is): driven by console input
    /// lines on its standard input and read through the log on its standard output.
    /// </summary>
    public sealed class SecondGame : IDisposable
    {
        private readonly Process _program;
        private readonly List<string> _log = new List<string>();

        public string PersistentDataPath { get; }

        public SecondGame(string persistentDataPath = null, IDictionary<string, string> environment = null)
        {
            _ = GameServerFixture.Shared;   // the server, and the settings that point a game at it
            PersistentDataPath = persistentDataPath
                ?? Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"), "persistent");
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
                WorkingDirectory = GameServerFixture.RepoRoot(),
            };
            start.ArgumentList.Add(typeof(Start.Program).Assembly.Location);
            start.Environment["UNITY_PERSISTENT_DATA_PATH"] = PersistentDataPath;
            foreach (var pair in environment ?? new Dictionary<string, string>())
                start.Environment[pair.Key] = pair.Value;
            _program = Process.Start(start);
            _program.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_log)
                {
                    _log.Add(e.Data);
                    Monitor.PulseAll(_log);
                }
            };
            _program.BeginOutputReadLine();
        }

        /// <summary>The log lines so far.</summary>
        public string[] Log
        {
            get { lock (_log) return _log.ToArray(); }
        }

        /// <summary>A console input line: "click path", "type path text", "wait seconds".</summary>
        public void Input(params string[] lines)
        {
            foreach (var line in lines)
                _program.StandardInput.WriteLine(line);
            _program.StandardInput.Flush();
        }

        /// <summary>Waits for a log line after the first <paramref name="from"/> lines that contains the text.</summary>
        public bool WaitForLine(string text, int timeoutSeconds = 120, int from = 0)
        {
            var clock = Stopwatch.StartNew();
            lock (_log)
            {
                while (!_log.Skip(from).Any(l => l.Contains(text)))
                {
                    var left = TimeSpan.FromSeconds(timeoutSeconds) - clock.Elapsed;
                    if (left <= TimeSpan.Zero || _program.HasExited) return false;
                    Monitor.Wait(_log, left);
                }
                return true;
            }
        }

        public bool WaitForExit(int seconds = 60) => _program.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (!_program.HasExited)
                _program.Kill(true);
            _program.WaitForExit();
            _program.Dispose();
        }
    }
}
