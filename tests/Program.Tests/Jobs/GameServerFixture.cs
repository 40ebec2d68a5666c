using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Xunit;

// The engine stand-in is one world per process: tests that run it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Starts the game's server stand-in on a free port, with its certificate where
    /// test.runsettings points SSL_CERT_FILE, and points the engine at a copy of the repository's
    /// Assets whose EnvironmentConfig names that port, and at a fresh persistent-data folder.
    /// </summary>
    public sealed class GameServerFixture : IDisposable
    {
        private static readonly Lazy<GameServerFixture> Instance = new Lazy<GameServerFixture>(() =>
        {
            var server = new GameServerFixture();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Dispose();
            return server;
        });

        /// <summary>
        /// The one server of the test run: the client trusts the certificate it read first, so a
        /// second server with a new certificate would not be trusted.
        /// </summary>
        public static GameServerFixture Shared => Instance.Value;

        public int Port { get; }
        /// <summary>Where test.runsettings (or another run's settings) points SSL_CERT_FILE.</summary>
        public static readonly string CertPath = System.Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "/tmp/program-tests/gameserver.pem";

        private readonly Process _server;

        public string PersistentDataPath { get; }

        /// <summary>The server's log lines since it started listening, one a request or answer.</summary>
        public ConcurrentQueue<string> ServerLog { get; } = new ConcurrentQueue<string>();

        private GameServerFixture()
        {
            string root = RepoRoot();
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.GetDirectoryName(CertPath));
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(root, "stubs/GameServer/bin/Debug/net10.0/GameServer.dll"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(Port.ToString());
            start.ArgumentList.Add("--cert");
            start.ArgumentList.Add(CertPath);
            var listening = new System.Threading.ManualResetEventSlim();
            _server = new Process { StartInfo = start };
            _server.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                ServerLog.Enqueue(e.Data);
                if (e.Data.StartsWith("listening")) listening.Set();
            };
            _server.Start();
            _server.BeginOutputReadLine();
            if (!listening.Wait(TimeSpan.FromSeconds(60)))
                throw new InvalidOperationException("the server stand-in did not start");

            string run = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
            PersistentDataPath = Path.Combine(run, "persistent");
            System.Environment.SetEnvironmentVariable("UNITY_ASSETS_PATH", CopyAssets(run, Port));
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", PersistentDataPath);
        }

        public void Dispose()
        {
            if (!_server.HasExited)
                _server.Kill(true);
            _server.Dispose();
        }

        /// <summary>A copy of the repository's Assets under run whose EnvironmentConfig names port; returns its path.</summary>
        internal static string CopyAssets(string run, int port)
        {
            string root = RepoRoot();
            string assets = Path.Combine(run, "Assets");
            foreach (var file in Directory.GetFiles(Path.Combine(root, "Assets"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(assets, Path.GetRelativePath(Path.Combine(root, "Assets"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var config = Path.Combine(assets, "Resources", "EnvironmentConfig.json");
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:7443", $"127.0.0.1:{port}"));
            return assets;
        }

        public static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Program.sln not found above " + AppContext.BaseDirectory);
        }
    }

}
