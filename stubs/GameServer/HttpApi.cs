// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    /// <summary>
    /// The HTTP API under /api: pipes, spec tables, the logins, the email account flow, system info, app
    /// version and the client log upload. Answers carry <c>e</c> (0 = done) as the client's APIs read it.
    /// </summary>
    public static class HttpApi
    {
        /// <summary>A field the request needs is missing or empty.</summary>
        public const int ErrEmptyField = 1;
        /// <summary>The quick-login or WebSocket token was not issued by this server.</summary>
        public const int ErrUnknownToken = 10;
        /// <summary>Email login: no such account or wrong password (the client's EmailLoginState.ErrLoginFailed).</summary>
        public const int ErrLoginFailed = 11;
        /// <summary>Email verify: no code was sent for the address (client's VerifyModule/RegisterModule 801).</summary>
        public const int ErrVerifyFailed = 801;
        /// <summary>Email verify: the code does not match; email create: the address already has an account (802).</summary>
        public const int ErrVerifyMismatch = 802;
        public const int ErrEmailExists = 802;
        /// <summary>Email create: no code can be sent to that address (client's RegisterModule 803).</summary>
        public const int ErrVerifySend = 803;
        /// <summary>CBT login: empty activation code (client's LoginSession.ErrorInvalidCode).</summary>
        public const int ErrInvalidCode = 1001;
        /// <summary>A login inside the maintenance window (the client's E_ERROR_CODE.ServerMaintaining).</summary>
        public const int ErrServerMaintaining = 9001;
        /// <summary>Discord login: the state was not issued here (client's DiscordAuthText.ErrorStateInvalid).</summary>
        public const int ErrStateInvalid = 1111;

        public static void Map(WebApplication app, ServerState state)
        {
            app.MapGet("/api/pipes", ctx => Get(ctx, () => Pipes(ctx)));
            app.MapGet("/health", ctx => Get(ctx, () => new JsonObject { ["status"] = "ok", ["time"] = Program.NowMs() }));
            app.MapGet("/api/system/info", ctx => Get(ctx, () => SystemInfo(state)));
            app.MapGet("/api/app/version", ctx => Get(ctx, () => AppVersion(ctx)));

            Post(app, "/api/spec", state, (s, req) => new JsonObject { ["e"] = 0, ["c"] = s.Spec.SpecList(req["ClubPlanUpLvIDs"] as JsonArray) });
            Post(app, "/api/device/login", state, (s, req) => Login(s, "device", Str(req, "DeviceID"), null));
            Post(app, "/api/cbt/login", state, (s, req) => CbtLogin(s, req));
            Post(app, "/api/gmail/login", state, (s, req) => Login(s, "gmail", Str(req, "UserId"), "Gmail", Str(req, "Email")));
            Post(app, "/api/fb/login", state, (s, req) => Login(s, "fb", Str(req, "UserId"), "Fb"));
            Post(app, "/api/apple/login", state, (s, req) => Login(s, "apple", Str(req, "User"), "Apple"));
            Post(app, "/api/quickly/login", state, (s, req) => QuicklyLogin(s, req));
            Post(app, "/api/discord/state", state, (s, req) => DiscordState(s));
            Post(app, "/api/discord/login", state, (s, req) => DiscordLogin(s, req));
            Post(app, "/api/email/login", state, (s, req) => EmailLogin(s, req));
            Post(app, "/api/email/create", state, (s, req) => EmailCreate(s, req));
            Post(app, "/api/email/verify", state, (s, req) => EmailVerify(s, req));
            Post(app, "/api/email/forgotpassword", state, (s, req) => EmailForgotPassword(s, req));
            Post(app, "/api/email/forgotpasswordverify", state, (s, req) => EmailForgotPasswordVerify(s, req));
            app.MapPost("/api/clientlog", ctx => ClientLog(ctx, state));
        }

        private static Task Get(HttpContext ctx, Func<JsonObject> answer) => Program.Answer(ctx, "", 200, answer());

        /// <summary>A POST of a JSON object answered under the state's lock, which then saves the state (logins
        /// and email accounts change it here); a body that is not a JSON object gets 400.</summary>
        private static void Post(WebApplication app, string path, ServerState state, Func<ServerState, JsonObject, JsonObject> handler)
        {
            app.MapPost(path, async ctx =>
            {
                string text = await Program.ReadBody(ctx);
                JsonObject request;
                try
                {
                    request = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject;
                }
                catch (JsonException)
                {
                    request = null;
                }
                if (request == null)
                {
                    await Program.Answer(ctx, text, 400, new JsonObject { ["e"] = ErrEmptyField, ["message"] = "body is not a JSON object" });
                    return;
                }
                JsonObject answer;
                lock (state)
                {
                    answer = handler(state, request);
                    state.Save();
                }
                string log = path == "/api/spec" ? $"{{\"e\":0,\"c\":{{{((JsonObject)answer["c"]).Count} tables}}}}" : null;
                await Program.Answer(ctx, text, 200, answer, log);
            });
        }

        private static string Str(JsonObject req, string name)
        {
            return req[name] is JsonValue v && v.TryGetValue(out string s) ? s.Trim() : "";
        }

        private static JsonObject Error(int e) => new JsonObject { ["e"] = e };

        private static JsonObject Pipes(HttpContext ctx) => new JsonObject
        {
            ["e"] = 0,
            ["demoPipe"] = "",
            ["pipes"] = new JsonArray(ctx.Request.Host.Value),
            ["version"] = Program.MasterVersion.Length == 0 ? null : new JsonObject
            {
                ["Master"] = new JsonObject { ["Ios"] = Program.MasterVersion, ["Android"] = Program.MasterVersion, ["AppleStore"] = "", ["GoogleStore"] = "" },
            },
            ["IsSkillTest"] = Program.SkillTest,
            ["legalUrl"] = "",
            ["privacyUrl"] = "",
            ["termsUrl"] = "",
        };

        /// <summary>System 0 (closed) inside the maintenance window, with its end as MaintenanceTimeup.</summary>
        private static JsonObject SystemInfo(ServerState state)
        {
            long now = Program.NowMs();
            bool closed = Program.Maintaining(now);
            return new JsonObject
            {
                ["e"] = 0,
                ["c"] = new JsonObject { ["System"] = closed ? 0 : 1, ["MaintenanceTimeup"] = closed ? Program.MaintenanceEnd : 0, ["CbtStart"] = state.CbtStart, ["CbtEnd"] = state.CbtEnd, ["ServerTime"] = now },
            };
        }

        private static JsonObject AppVersion(HttpContext ctx)
        {
            string version = System.Environment.GetEnvironmentVariable("GAMESERVER_APP_VERSION");
            if (string.IsNullOrEmpty(version)) version = "1.0.0";
            return new JsonObject
            {
                ["e"] = "0",
                ["ios"] = version,
                ["android"] = version,
                ["googlestore"] = "",
                ["applestore"] = "",
                ["ip"] = ctx.Connection.RemoteIpAddress?.ToString() ?? "",
            };
        }

        /// <summary>The answer of every login: the account's quick-login token and a new WebSocket token (none during maintenance).</summary>
        private static JsonObject LoggedIn(ServerState s, Account account) => Program.Maintaining(Program.NowMs()) ? Error(ErrServerMaintaining) : new JsonObject
        {
            ["e"] = 0,
            ["QuicklyToken"] = account.QuicklyToken,
            ["WsToken"] = s.IssueWsToken(account),
        };

        /// <summary>Login with an outside identity: one account per (kind, id), made on first login.</summary>
        private static JsonObject Login(ServerState s, string kind, string id, string binding, string bindingId = null)
        {
            if (id.Length == 0) return Error(ErrEmptyField);
            Account account = s.AccountFor(kind + ":" + id);
            if (binding != null) account.Bindings[binding] = string.IsNullOrEmpty(bindingId) ? id : bindingId;
            return LoggedIn(s, account);
        }

        /// <summary>The activation code comes as DeviceID; a code this server holds (in any grouping) opens its own account.</summary>
        private static JsonObject CbtLogin(ServerState s, JsonObject req)
        {
            string code = CbtKey(Str(req, "DeviceID"));
            if (code.Length == 0 || !s.CbtCodes.Any(held => CbtKey(held) == code)) return Error(ErrInvalidCode);
            return LoggedIn(s, s.AccountFor("cbt:" + code));
        }

        private static string CbtKey(string code) => string.Concat(code.Where(char.IsLetterOrDigit)).ToUpperInvariant();

        private static JsonObject QuicklyLogin(ServerState s, JsonObject req)
        {
            string token = Str(req, "QuicklyToken");
            if (token.Length == 0) return Error(ErrEmptyField);
            Account account = s.ByQuicklyToken(token);
            return account == null ? Error(ErrUnknownToken) : LoggedIn(s, account);
        }

        private static JsonObject DiscordState(ServerState s)
        {
            string state = ServerState.NewToken();
            s.DiscordStates.Add(state);
            return new JsonObject
            {
                ["e"] = 0,
                ["State"] = state,
                ["AuthorizeURL"] = $"https://127.0.0.1:{Program.Port}/api/discord/authorize?state={state}",
            };
        }

        /// <summary>A state issued here logs in once, as the Discord user who authorized it (the stand-in's one user).</summary>
        private static JsonObject DiscordLogin(ServerState s, JsonObject req)
        {
            string state = Str(req, "State");
            if (state.Length == 0) return Error(ErrEmptyField);
            if (!s.DiscordStates.Remove(state)) return Error(ErrStateInvalid);
            Account account = s.AccountFor("discord:" + s.DiscordUser);
            account.Bindings["Discord"] = s.DiscordUser;
            JsonObject answer = LoggedIn(s, account);
            answer["LoginToken"] = state;
            return answer;
        }

        private static JsonObject EmailLogin(ServerState s, JsonObject req)
        {
            string email = Str(req, "EmailAccount").ToLowerInvariant();
            string password = Str(req, "Password");
            if (email.Length == 0 || password.Length == 0) return Error(ErrLoginFailed);
            if (!s.ByLogin.TryGetValue("email:" + email, out Account account) || account.Password != password)
                return Error(ErrLoginFailed);
            return LoggedIn(s, account);
        }

        /// <summary>Sends (logs) a verification code for a new address.</summary>
        private static JsonObject EmailCreate(ServerState s, JsonObject req)
        {
            string email = Str(req, "EmailAccount").ToLowerInvariant();
            if (!email.Contains('@')) return Error(ErrVerifySend);
            if (s.ByLogin.ContainsKey("email:" + email)) return Error(ErrEmailExists);
            SendCode(s, email);
            return new JsonObject { ["e"] = 0, ["IsOK"] = true };
        }

        /// <summary>The code sent for the address plus a password make the email account.</summary>
        private static JsonObject EmailVerify(ServerState s, JsonObject req)
        {
            string email = Str(req, "EmailAccount").ToLowerInvariant();
            string password = Str(req, "Password");
            if (email.Length == 0 || password.Length == 0 || !s.EmailCodes.TryGetValue(email, out string code)) return Error(ErrVerifyFailed);
            if (Str(req, "VerifyCode") != code) return Error(ErrVerifyMismatch);
            s.EmailCodes.Remove(email);
            Account account = s.AccountFor("email:" + email);
            account.Email = email;
            account.Password = password;
            account.Bindings["Email"] = email;
            return new JsonObject { ["e"] = 0, ["IsOK"] = true };
        }

        private static JsonObject EmailForgotPassword(ServerState s, JsonObject req)
        {
            string email = Str(req, "EmailAccount").ToLowerInvariant();
            if (email.Length == 0) return Error(ErrEmptyField);
            if (!s.ByLogin.ContainsKey("email:" + email)) return Error(ErrLoginFailed);
            SendCode(s, email);
            return new JsonObject { ["e"] = 0, ["IsOK"] = true };
        }

        private static JsonObject EmailForgotPasswordVerify(ServerState s, JsonObject req)
        {
            string email = Str(req, "EmailAccount").ToLowerInvariant();
            string password = Str(req, "NewPassword");
            if (password.Length == 0) return Error(ErrEmptyField);
            if (!s.EmailCodes.TryGetValue(email, out string code) || !s.ByLogin.TryGetValue("email:" + email, out Account account))
                return Error(ErrVerifyFailed);
            if (Str(req, "VerifyCode") != code) return Error(ErrVerifyMismatch);
            s.EmailCodes.Remove(email);
            account.Password = password;
            return new JsonObject { ["e"] = 0, ["IsOK"] = true };
        }

        /// <summary>No mail leaves this server: the code is written to the log for whoever plays.</summary>
        internal static void SendCode(ServerState s, string email)
        {
            string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            s.EmailCodes[email] = code;
            Program.Log($"MAIL to {email}: verification code {code}");
        }

        /// <summary>The body is the log compressed by the client's Gzip; the token is the WebSocket token.</summary>
        private static async Task ClientLog(HttpContext ctx, ServerState state)
        {
            string body = await Program.ReadBody(ctx);
            Account account;
            lock (state) account = state.ByWsToken(ctx.Request.Query["token"]);
            string log = body.Length == 0 ? null : SpecData.Decompress(body.Trim().Trim('"'));
            int e = account == null ? ErrUnknownToken : string.IsNullOrEmpty(log) ? ErrEmptyField : 0;
            string note = log == null ? "" : $" [account {account?.ID}: log of {log.Length} chars: {Program.Short(log, 200)}]";
            await Program.Answer(ctx, $"({body.Length} chars){note}", 200, new JsonObject { ["e"] = e });
        }
    }
}
