// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    /// <summary>
    /// The support centre under /support (the client's SupportApiClient): categories, a session token, and
    /// the tickets of the account whose WebSocket token comes in X-Game-Token.
    /// </summary>
    public static class Support
    {
        private const string Base = "/support";

        private static readonly (string Code, string Zh, string En, bool OrderId, bool Target)[] Categories =
        {
            ("ACCOUNT", "帳號問題", "Account", false, false),
            ("PAYMENT", "儲值問題", "Purchase", true, false),
            ("BUG", "遊戲異常", "Bug report", false, false),
            ("REPORT", "檢舉玩家", "Report a player", false, true),
            ("OTHER", "其他", "Other", false, false),
        };

        public static void Map(WebApplication app, ServerState state)
        {
            app.MapGet(Base + "/health", ctx => Program.Answer(ctx, "", 200, new JsonObject { ["status"] = "ok" }));
            app.MapGet(Base + "/api/v1/support/categories", ctx => Program.Answer(ctx, "", 200, CategoryList(IsEn(ctx))));
            app.MapPost(Base + "/api/v1/support/session", async ctx =>
            {
                string token = ServerState.NewToken();
                lock (state) state.SupportSessions.Add(token);
                await Program.Answer(ctx, await Program.ReadBody(ctx), 200, new JsonObject { ["token"] = token });
            });
            app.MapGet(Base + "/api/v1/support/tickets", ctx => Tickets(ctx, state));
            app.MapGet(Base + "/api/v1/support/tickets/{ticketNo}", ctx => Ticket(ctx, state));
            app.MapPost(Base + "/api/v1/support/tickets", ctx => Submit(ctx, state));
        }

        private static bool IsEn(HttpContext ctx) => ctx.Request.Query["locale"] == "en";

        private static JsonObject CategoryList(bool en) => new JsonObject
        {
            ["categories"] = new JsonArray(Categories.Select(c => (JsonNode)new JsonObject
            {
                ["code"] = c.Code,
                ["name"] = en ? c.En : c.Zh,
                ["require_order_id"] = c.OrderId,
                ["require_target"] = c.Target,
            }).ToArray()),
            ["limits"] = new JsonObject
            {
                ["subject_min"] = 2, ["subject_max"] = 100, ["body_min"] = 1, ["body_max"] = 2000, ["email_max"] = 190,
                ["email_required"] = false, ["order_id_max"] = 128, ["my_reports_page_size"] = 20,
            },
        };

        private static Account Player(HttpContext ctx, ServerState state) => state.ByWsToken(ctx.Request.Headers["X-Game-Token"]);

        private static JsonObject Summary(Account.Ticket t, bool en) => new JsonObject
        {
            ["ticket_no"] = t.TicketNo,
            ["status"] = "OPEN",
            ["status_label"] = en ? "Open" : "處理中",
            ["created_at"] = t.CreatedAt,
            ["subject"] = t.Subject,
        };

        private static async Task Tickets(HttpContext ctx, ServerState state)
        {
            bool en = IsEn(ctx);
            JsonObject answer;
            int status = 200;
            lock (state)
            {
                Account account = Player(ctx, state);
                if (account == null)
                {
                    status = 401;
                    answer = new JsonObject { ["error"] = "UNAUTHORIZED" };
                }
                else
                {
                    int perPage = Math.Max(1, int.TryParse(ctx.Request.Query["per_page"], out int p) ? p : 20);
                    int page = Math.Max(1, int.TryParse(ctx.Request.Query["page"], out int n) ? n : 1);
                    var all = account.Tickets.AsEnumerable().Reverse().ToList();
                    answer = new JsonObject
                    {
                        ["page"] = page,
                        ["total_pages"] = Math.Max(1, (all.Count + perPage - 1) / perPage),
                        ["total"] = all.Count,
                        ["items"] = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(t => (JsonNode)Summary(t, en)).ToArray()),
                    };
                }
            }
            await Program.Answer(ctx, "", status, answer);
        }

        private static async Task Ticket(HttpContext ctx, ServerState state)
        {
            bool en = IsEn(ctx);
            string ticketNo = (string)ctx.Request.RouteValues["ticketNo"];
            JsonObject answer;
            int status = 200;
            lock (state)
            {
                Account account = Player(ctx, state);
                Account.Ticket ticket = account?.Tickets.FirstOrDefault(t => t.TicketNo == ticketNo);
                if (account == null)
                {
                    status = 401;
                    answer = new JsonObject { ["error"] = "UNAUTHORIZED" };
                }
                else if (ticket == null)
                {
                    status = 404;
                    answer = new JsonObject { ["error"] = "NOT_FOUND" };
                }
                else
                {
                    answer = Summary(ticket, en);
                    answer["category_name"] = ticket.CategoryName;
                    answer["replies"] = new JsonArray(new JsonObject { ["from"] = "PLAYER", ["body"] = ticket.Body });
                }
            }
            await Program.Answer(ctx, "", status, answer);
        }

        /// <summary>Checks the fields as the client's form does (422 with a code per field) and files the ticket.</summary>
        private static async Task Submit(HttpContext ctx, ServerState state)
        {
            string text = await Program.ReadBody(ctx);
            JsonObject body;
            try
            {
                body = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                body = null;
            }

            JsonObject answer;
            int status;
            lock (state)
            {
                string session = ctx.Request.Headers["X-Support-Session"];
                Account account = Player(ctx, state);
                if (string.IsNullOrEmpty(session) || !state.SupportSessions.Contains(session))
                {
                    status = 401;
                    answer = new JsonObject { ["error"] = "SESSION_INVALID" };
                }
                else if (account == null)
                {
                    status = 401;
                    answer = new JsonObject { ["error"] = "UNAUTHORIZED" };
                }
                else
                {
                    string Field(string name) => body?[name] is JsonValue v && v.TryGetValue(out string s) ? s.Trim() : "";
                    var category = Categories.FirstOrDefault(c => c.Code == Field("category_code"));
                    var fields = new JsonObject();
                    if (category.Code == null) fields["category_code"] = "REQUIRED";
                    if (Field("body").Length == 0) fields["body"] = "REQUIRED";
                    string subject = Field("subject");
                    if (subject.Length > 0 && (subject.Length < 2 || subject.Length > 100)) fields["subject"] = "LENGTH";
                    string email = Field("contact_email");
                    if (email.Length > 0 && !email.Contains('@')) fields["contact_email"] = "INVALID";
                    if (category.OrderId && Field("order_id").Length == 0) fields["order_id"] = "REQUIRED_FOR_PAYMENT";
                    if (category.Target && Field("target_account").Length == 0) fields["target_account"] = "REQUIRED_FOR_REPORT";

                    if (fields.Count > 0)
                    {
                        status = 422;
                        answer = new JsonObject { ["error"] = "VALIDATION", ["fields"] = fields };
                    }
                    else
                    {
                        var ticket = new Account.Ticket
                        {
                            TicketNo = $"T{++state.TicketSerial:D6}",
                            Category = category.Code,
                            CategoryName = category.Zh,
                            Subject = subject.Length > 0 ? subject : category.Zh,
                            Body = Field("body"),
                            CreatedAt = DateTime.UtcNow.ToString("o"),
                        };
                        account.Tickets.Add(ticket);
                        status = 200;
                        answer = Summary(ticket, false);
                    }
                }
            }
            await Program.Answer(ctx, text, status, answer);
        }
    }
}
