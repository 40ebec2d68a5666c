// Stand-in of the game's server: HTTPS and WebSocket on 127.0.0.1 with a small per-account state in memory (kept in a file with --state),
// answering the client's requests from that state and the request (the real server is not rebuilt).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public static class Program
    {
        public static int Port;
        /// <summary>The maintenance window (Unix ms; 0 = none): --maintenance-start seconds after the start, --maintenance-minutes long.</summary>
        public static long MaintenanceStart, MaintenanceEnd;
        /// <summary>Whether time (Unix ms) is inside the maintenance window.</summary>
        public static bool Maintaining(long time) => MaintenanceStart > 0 && time >= MaintenanceStart && time < MaintenanceEnd;
        /// <summary>--master-version: the lowest app version the pipes allow (empty = no version section).</summary>
        public static string MasterVersion = "";
        /// <summary>--skill-test: the pipes' IsSkillTest.</summary>
        public static bool SkillTest;
        /// <summary>--ranked-start-score: the score an account starts a ranked season with (default 0).</summary>
        public static int RankedStartScore;

        /// <summary>JSON text as sent: non-ASCII characters kept as they are.</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static async Task Main(string[] args)
        {
            Port = int.Parse(Option(args, "--port", "GAMESERVER_PORT", "7443"));
            string certPath = Path.GetFullPath(Option(args, "--cert", "GAMESERVER_CERT", Path.Combine(Path.GetTempPath(), "gameserver", "cert.pem")));
            string dataDir = Path.GetFullPath(Option(args, "--data", "GAMESERVER_DATA", Path.Combine(AppContext.BaseDirectory, "data")));

            string statePath = Option(args, "--state", "GAMESERVER_STATE", "");
            string maintenance = Option(args, "--maintenance-start", "GAMESERVER_MAINTENANCE_START", "");
            if (maintenance.Length > 0)
            {
                MaintenanceStart = NowMs() + long.Parse(maintenance) * 1000;
                MaintenanceEnd = MaintenanceStart + long.Parse(Option(args, "--maintenance-minutes", "GAMESERVER_MAINTENANCE_MINUTES", "60")) * 60000;
            }
            MasterVersion = Option(args, "--master-version", "GAMESERVER_MASTER_VERSION", "");
            SkillTest = Array.IndexOf(args, "--skill-test") >= 0;
            RankedStartScore = int.Parse(Option(args, "--ranked-start-score", "GAMESERVER_RANKED_START_SCORE", "0"));

            var state = new ServerState(new SpecData(dataDir));
            if (statePath.Length > 0)
            {
                state.StatePath = Path.GetFullPath(statePath);
                state.Load();
            }
            string newAccount = Option(args, "--new-account", "GAMESERVER_NEW_ACCOUNT", "");
            if (newAccount.Length > 0) state.NewAccountFields = JsonNode.Parse(newAccount).AsObject();
            state.DiscordUser = Option(args, "--discord-user", "GAMESERVER_DISCORD_USER", state.DiscordUser);
            string cbtDays = Option(args, "--cbt", "GAMESERVER_CBT", "");
            if (cbtDays.Length > 0) state.OpenCbt(double.Parse(cbtDays, System.Globalization.CultureInfo.InvariantCulture));
            X509Certificate2 cert = MakeCertificate(certPath);

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port, l => l.UseHttps(cert)));
            var app = builder.Build();
            app.UseWebSockets();

            HttpApi.Map(app, state);
            Support.Map(app, state);
            app.Map("/ws", ctx => GameSocket.Accept(ctx, state));
            // The hotfix manifest names no platform: no hotfix is held.
            app.MapGet("/HotFix/versions.json", () => "{}");
            // Anything else is not found.
            app.MapFallback(ctx =>
            {
                Log($"HTTP {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> 404");
                ctx.Response.StatusCode = 404;
                return Task.CompletedTask;
            });

            await app.StartAsync();
            Log($"certificate {certPath}, data {dataDir} ({state.Spec.TableCount} tables)"
                + (state.StatePath == null ? "" : $", state {state.StatePath} ({state.Accounts.Count} accounts)"));
            Console.WriteLine($"listening https://127.0.0.1:{Port}");
            await app.WaitForShutdownAsync();
            lock (state) state.Save();
        }

        /// <summary>A command-line option (--name value), else the environment variable, else the default.</summary>
        private static string Option(string[] args, string name, string env, string fallback)
        {
            int i = Array.IndexOf(args, name);
            if (i >= 0 && i + 1 < args.Length) return args[i + 1];
            string value = System.Environment.GetEnvironmentVariable(env);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>Self-signed certificate for 127.0.0.1/localhost; its PEM goes to path so clients can trust it.</summary>
        private static X509Certificate2 MakeCertificate(string path)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, made.ExportCertificatePem() + "\n");
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }

        private static readonly object LogLock = new object();

        /// <summary>One line to standard output.</summary>
        public static void Log(string line)
        {
            lock (LogLock) Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {line.Replace('\n', ' ').Replace("\r", "")}");
        }

        /// <summary>Text for a log line, cut to a readable length.</summary>
        public static string Short(string text, int max = 400)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= max ? text : text.Substring(0, max) + $"…({text.Length} chars)";
        }

        public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Reads the request body as text.</summary>
        public static async Task<string> ReadBody(HttpContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        /// <summary>Writes a JSON answer and logs the request and the answer on one line.</summary>
        public static async Task Answer(HttpContext ctx, string requestText, int status, JsonNode body, string logBody = null)
        {
            string text = body?.ToJsonString(Program.Json) ?? "";
            string request = string.IsNullOrEmpty(requestText) ? "" : " " + Short(requestText);
            Log($"HTTP {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString}{request} -> {status} {logBody ?? Short(text)}");
            ctx.Response.StatusCode = status;
            if (body == null) return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(text);
        }
    }
}
