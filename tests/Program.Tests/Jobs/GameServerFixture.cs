using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The engine stand-in is one world per process: tests that run it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Starts the game's server stand-in on the port the shipped EnvironmentConfig names, with its
    /// certificate where test.runsettings points SSL_CERT_FILE, and points the engine at the
    /// repository's Assets and at a fresh persistent-data folder.
    /// </summary>
    public sealed class GameServerFixture : IDisposable
    {
        public const int Port = 7443;
        public const string CertPath = "/tmp/program-tests/gameserver.pem";

        private readonly Process _server;

        public string PersistentDataPath { get; }

        public GameServerFixture()
        {
            string root = RepoRoot();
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
            _server = Process.Start(start);
            string line;
            while ((line = _server.StandardOutput.ReadLine()) != null && !line.StartsWith("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("the server stand-in did not start");
            _server.OutputDataReceived += (_, _) => { };
            _server.BeginOutputReadLine();

            PersistentDataPath = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N"));
            System.Environment.SetEnvironmentVariable("UNITY_ASSETS_PATH", Path.Combine(root, "Assets"));
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", PersistentDataPath);
        }

        public void Dispose()
        {
            if (!_server.HasExited)
                _server.Kill(true);
            _server.Dispose();
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Program.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Program.sln not found above " + AppContext.BaseDirectory);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameServerFixture>
    {
    }
}
