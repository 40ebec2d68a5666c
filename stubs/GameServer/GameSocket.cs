using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    /// <summary>
    /// The WebSocket at /ws?token=…: one JSON text frame a packet. From the client {"t","m","s"?,…}; to the
    /// client flat {"t","m","e","ErrString","s",…}. A request this server knows is answered from the
    /// account's state; any other gets the acknowledgement built from it.
    /// </summary>
    public class GameSocket
    {
        private delegate void Handler(GameSocket socket, JsonObject request, JsonObject reply);

        private static readonly Dictionary<string, Handler> Handlers = new Dictionary<string, Handler>
        {
            ["system|time"] = (g, q, r) => r["c"] = Program.NowMs(),
            ["self|info"] = (g, q, r) => g.SelfInfo(r),
            ["system|condition"] = (g, q, r) => g.SystemCondition(r),
            ["friend|list"] = (g, q, r) => g.FriendList(r),
            ["blacklist|list"] = (g, q, r) => r["BlackList"] = new JsonArray(g._account.Blacklist.Select(g.PlayerEntry).ToArray()),
            ["groupRank|prizeList"] = (g, q, r) => g.GroupRankPrizeList(q, r),
            ["remark|userget"] = (g, q, r) => r["Remark"] = g._account.UserRemark,
            ["remark|userset"] = (g, q, r) => g.RemarkUserSet(q, r),
            ["remark|characterget"] = (g, q, r) => g.RemarkCharacterGet(q, r),
            ["remark|characterset"] = (g, q, r) => g.RemarkCharacterSet(q, r),
            ["fighting|recordList2"] = (g, q, r) => r["UnReads"] = new JsonArray(),
            ["mission|newbieList"] = (g, q, r) => g.MissionNewbieList(r),
            ["mission|collectList"] = (g, q, r) => r["List"] = g.Missions("Collect", false),
            ["activity|list"] = (g, q, r) => r["List"] = new JsonArray(),
            ["chapter|mainList"] = (g, q, r) => g.ChapterList(q, r, "ChapterMainKeys", "ChapterMains", "CHAPTER_MAIN_KEY"),
            ["chapter|characterList"] = (g, q, r) => g.ChapterList(q, r, "ChapterCharacterKeys", "ChapterCharacters", "CHAPTER_CHARACTER_KEY"),
            ["cardgame|list"] = (g, q, r) => g.CardGameList(r),
            ["collect|list"] = (g, q, r) => g.CollectList(q, r),
            ["character|list"] = (g, q, r) => g.CharacterList(q, r),
            ["skill|list"] = (g, q, r) => g.SkillList(q, r),
            ["skin|list"] = (g, q, r) => r["Skins"] = g.IdList(g._account.Skins, q, "Skins", "SKIN_ID"),
            ["card|list"] = (g, q, r) => r["Cards"] = g.IdList(g._account.Cards, q, "Cards", "CARD_ID"),
            ["icon|list"] = (g, q, r) => r["Icons"] = g.IdList(g._account.Icons, null, null, null),
            ["emoji|list"] = (g, q, r) => g.EmojiList(r),
            ["announcement|list"] = (g, q, r) => r["Announcements"] = new JsonArray(),
            ["passticket|info"] = (g, q, r) => g.PassTicketInfo(r),
            ["self|prizetype"] = (g, q, r) => g.SelfPrizeType(q, r),
            ["binding|list"] = (g, q, r) => g.BindingList(r),
            ["academy|info"] = (g, q, r) => g.AcademyInfo(q, r),
            ["self|nickname"] = (g, q, r) => g.SelfNickname(q, r),
        };

        private readonly ServerState _state;
        private readonly Account _account;
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        private GameSocket(ServerState state, Account account, WebSocket socket)
        {
            _state = state;
            _account = account;
            _socket = socket;
        }

        /// <summary>Accepts the upgrade only for a token this server issued, then serves the socket until it closes.</summary>
        public static async Task Accept(HttpContext ctx, ServerState state)
        {
            string token = ctx.Request.Query["token"];
            Account account;
            lock (state) account = state.ByWsToken(token);
            if (!ctx.WebSockets.IsWebSocketRequest || account == null)
            {
                int status = ctx.WebSockets.IsWebSocketRequest ? 401 : 400;
                Program.Log($"WS {ctx.Request.Path}?token={token} -> {status} ({(account == null ? "token not issued" : "not a WebSocket request")})");
                ctx.Response.StatusCode = status;
                return;
            }

            WebSocket socket = await ctx.WebSockets.AcceptWebSocketAsync();
            WebSocket previous;
            lock (state)
            {
                previous = account.Socket;
                account.Socket = socket;
            }
            Program.Log($"WS account {account.ID} connected");
            if (previous != null && previous.State == WebSocketState.Open)
                _ = previous.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "logged in elsewhere", CancellationToken.None);

            var session = new GameSocket(state, account, socket);
            await session.Run();
            lock (state)
            {
                if (account.Socket == socket) account.Socket = null;
            }
            Program.Log($"WS account {account.ID} closed ({socket.CloseStatus})");
        }

        private async Task Run()
        {
            JsonObject info, reconnect;
            lock (_state)
            {
                info = Reply("self", "info", "");
                SelfInfo(info);
                reconnect = Reply("room", "reconnect", "");
                RoomReconnect(reconnect);
            }
            await Send(info, "push");
            await Send(reconnect, "push");

            var buffer = new byte[64 * 1024];
            var message = new List<byte>();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                    if (!result.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.Clear();
                    await Handle(text);
                }
            }
            catch (WebSocketException e)
            {
                Program.Log($"WS account {_account.ID} dropped: {e.Message}");
            }
        }

        private async Task Handle(string text)
        {
            JsonObject request;
            try
            {
                request = JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                request = null;
            }
            string t = Str(request, "t");
            string m = Str(request, "m");
            if (request == null || t.Length == 0 || m.Length == 0)
            {
                Program.Log($"WS account {_account.ID} <- {Program.Short(text)} -> (no t/m: not answered)");
                return;
            }

            JsonObject reply = Reply(t, m, Str(request, "s"));
            lock (_state)
            {
                if (Handlers.TryGetValue(t + "|" + m, out Handler handler))
                    handler(this, request, reply);
            }
            await Send(reply, Program.Short(text));
        }

        private async Task Send(JsonObject packet, string request)
        {
            string text = packet.ToJsonString(Program.Json);
            Program.Log($"WS account {_account.ID} <- {request} -> {Program.Short(text)}");
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>The acknowledgement every answer starts from.</summary>
        private static JsonObject Reply(string t, string m, string s) => new JsonObject
        {
            ["t"] = t,
            ["m"] = m,
            ["e"] = 0,
            ["ErrString"] = "",
            ["s"] = s,
        };

        private static void Fail(JsonObject reply, string error)
        {
            reply["e"] = HttpApi.ErrEmptyField;
            reply["ErrString"] = error;
        }

        private static string Str(JsonObject obj, string name)
        {
            return obj?[name] is JsonValue v && v.TryGetValue(out string s) ? s : "";
        }

        /// <summary>An int field that may come as a number or a numeric string; null when absent.</summary>
        private static int? Int(JsonObject obj, string name)
        {
            if (obj?[name] is not JsonValue v) return null;
            if (v.TryGetValue(out int i)) return i;
            return v.TryGetValue(out string s) && int.TryParse(s, out i) ? i : null;
        }

        private static JsonArray IntsOf(JsonObject obj, string name)
        {
            return obj?[name] as JsonArray ?? new JsonArray();
        }

        #region Answers

        private void SelfInfo(JsonObject r)
        {
            Account a = _account;
            r["ID"] = a.ID;
            r["Account"] = a.Name;
            r["NickName"] = a.NickName;
            r["AvatarUrl"] = "";
            r["Icon"] = a.Icon;
            r["IconFrame"] = a.IconFrame;
            r["GoldCoin"] = a.GoldCoin;
            r["GammaCoin"] = a.GammaCoin;
            r["GammaFree"] = a.GammaFree;
            r["SkinTicket"] = a.SkinTicket;
            r["Exp"] = a.Exp;
            r["Level"] = a.Level;
            r["ClubID"] = 0;
            r["AccountDelTimeup"] = 0;
            r["RankScore"] = a.RankScore;
            r["LeagueName"] = "";
            r["FirstRecharged"] = false;
            r["SeasonID"] = a.SeasonID;
            r["ClientLog"] = false;
            r["NickNameChangeCount"] = a.NickNameChangeCount;
            r["NickNameChangeCost"] = NickNameCost(a);
            r["SystemCondition"] = new JsonObject
            {
                ["GroupRank"] = new JsonObject { ["Characters"] = a.Characters.Count, ["GameScore"] = a.RankScore },
            };
        }

        private void RoomReconnect(JsonObject r)
        {
            // No battle is ever in progress on this server.
            r["Reconnect"] = false;
            r["GameID"] = 0;
            r["List"] = new JsonArray();
            r["LoginData"] = new JsonObject
            {
                ["Account"] = _account.Name,
                ["AvatarUrl"] = "",
                ["EmailAccount"] = _account.Email,
                ["IP"] = "127.0.0.1",
                ["Nickname"] = _account.NickName,
                ["Password"] = "",
                ["QuicklyToken"] = _account.QuicklyToken,
            };
        }

        /// <summary>Every system is open for every account here.</summary>
        private void SystemCondition(JsonObject r)
        {
            foreach (string name in new[] { "PassTicket", "FirstReserve", "Store", "LobbyLinkStore", "GachaPool", "GachaPoolRecord", "SkillEther", "CardRoomType0", "CardRoomType5", "CardRoomType", "NewbieTraining", "CampusTour", "ChapterCharacter" })
                r[name] = true;
            r["CharacterList"] = new JsonObject { ["Main"] = true, ["SkillUplv"] = true, ["Emoji"] = true, ["TryOut"] = true, ["Unlock"] = true, ["Skin"] = true };
        }

        private JsonNode PlayerEntry(string name)
        {
            Account other = _state.Accounts.FirstOrDefault(x => x.Name == name);
            return new JsonObject
            {
                ["Account"] = name,
                ["AvatarUrl"] = "",
                ["Icon"] = other?.Icon ?? 0,
                ["IconFrame"] = other?.IconFrame ?? 0,
                ["NickName"] = other?.NickName ?? name,
                ["GuildName"] = "",
                ["CreateTime"] = 0,
            };
        }

        private void FriendList(JsonObject r)
        {
            r["FriendList"] = new JsonArray(_account.Friends.Select(PlayerEntry).ToArray());
            r["ApplyingList"] = new JsonArray();
            r["ToBeConfirmendList"] = new JsonArray();
        }

        /// <summary>The season's time from the Seasons table; a rank entry for each rank of the season the score reached.</summary>
        private void GroupRankPrizeList(JsonObject q, JsonObject r)
        {
            int seasonId = Int(q, "SeasonID") ?? _account.SeasonID;
            JsonObject season = _state.Spec.Settings("Seasons").FirstOrDefault(s => (int?)s["SEASON_ID"] == seasonId);
            r["SeasonID"] = seasonId;
            r["StartTime"] = (long?)season?["START_TIME"] ?? 0;
            r["EndTime"] = (long?)season?["END_TIME"] ?? 0;
            r["RankScoreMax"] = _account.RankScore;
            r["List"] = new JsonArray(_state.Spec.Settings("Ranks")
                .Where(x => (int?)x["SEASON_ID"] == seasonId && ((int?)x["RANK_START"] ?? 0) <= _account.RankScore)
                .Select(x => (JsonNode)new JsonObject { ["RankID"] = (int?)x["RANK_ID"] ?? 0, ["IsRewardGet"] = false }).ToArray());
        }

        private void RemarkUserSet(JsonObject q, JsonObject r)
        {
            if (q["Remark"] == null)
            {
                Fail(r, "Remark missing");
                return;
            }
            _account.UserRemark = Str(q, "Remark");
        }

        private void RemarkCharacterGet(JsonObject q, JsonObject r)
        {
            JsonArray ids = IntsOf(q, "CharacterID");
            r["CharacterID"] = ids.DeepClone();
            var list = new JsonArray();
            foreach (JsonNode id in ids)
            {
                if (id != null && _account.CharacterRemarks.TryGetValue((int)id, out string remark))
                    list.Add(new JsonObject { ["CharacterID"] = (int)id, ["Remark"] = remark });
            }
            r["List"] = list;
        }

        private void RemarkCharacterSet(JsonObject q, JsonObject r)
        {
            int? id = Int(q, "CharacterID");
            if (id == null || q["Remark"] == null)
            {
                Fail(r, "CharacterID or Remark missing");
                r["IsOK"] = false;
                return;
            }
            _account.CharacterRemarks[id.Value] = Str(q, "Remark");
            r["IsOK"] = true;
        }

        /// <summary>Progress of the account's missions of one category.</summary>
        private JsonArray Missions(string category, bool withLock)
        {
            var list = new JsonArray();
            foreach (var pair in _account.Missions.Where(p => p.Value.Category == category).OrderBy(p => p.Key))
            {
                var entry = new JsonObject { ["MissionID"] = pair.Key, ["Amount"] = pair.Value.Amount, ["Geted"] = pair.Value.Geted };
                if (withLock) entry["IsLock"] = pair.Value.IsLock;
                list.Add(entry);
            }
            return list;
        }

        private void MissionNewbieList(JsonObject r)
        {
            r["DayList"] = Missions("NewbieDay", true);
            r["StateList"] = Missions("NewbieState", false);
        }

        /// <summary>The chapters asked for (all of the table's when none is named), none of them done yet.</summary>
        private void ChapterList(JsonObject q, JsonObject r, string keysField, string table, string keyField)
        {
            var asked = new HashSet<string>((q[keysField] as JsonArray ?? new JsonArray()).Where(k => k != null).Select(k => (string)k));
            r[keysField] = new JsonArray(asked.Select(k => (JsonNode)k).ToArray());
            r["List"] = new JsonArray(_state.Spec.Settings(table)
                .Select(s => (string)s[keyField])
                .Where(k => k != null && (asked.Count == 0 || asked.Contains(k)))
                .Select(k => (JsonNode)new JsonObject { [keyField == "CHAPTER_MAIN_KEY" ? "ChapterMainKey" : "ChapterCharacterKey"] = k, ["IsDone"] = false })
                .ToArray());
        }

        /// <summary>The match modes this server runs; the game score is the account's. 40001 is the card game whose
        /// score the client's lobby and chapter unlocks read.</summary>
        private void CardGameList(JsonObject r)
        {
            r["List"] = new JsonArray(
                new JsonObject { ["CardgameID"] = 1, ["CardgameName"] = "Normal", ["MatchType"] = 0, ["IsRunning"] = true, ["GameScore"] = _account.RankScore },
                new JsonObject { ["CardgameID"] = 40001, ["CardgameName"] = "Ranking", ["MatchType"] = 1, ["IsRunning"] = true, ["GameScore"] = _account.RankScore });
        }

        private void CollectList(JsonObject q, JsonObject r)
        {
            var types = new HashSet<string>((q["PrizeTypes"] as JsonArray ?? new JsonArray()).Where(x => x != null).Select(x => (string)x));
            r["List"] = new JsonArray(_account.Items
                .Select(p => p.Key.Split('|'))
                .Where(k => types.Count == 0 || types.Contains(k[0]))
                .Select(k => (JsonNode)new JsonObject { ["Amount"] = _account.Items[k[0] + "|" + k[1]], ["PrizeType"] = k[0], ["TargetID"] = k[1] })
                .ToArray());
        }

        private void CharacterList(JsonObject q, JsonObject r)
        {
            int? only = Int(q, "CharacterID");
            int limit = Int(q, "Limit") ?? int.MaxValue;
            r["Characters"] = new JsonArray(_account.Characters
                .Where(c => only == null || c.CharacterID == only)
                .Take(limit)
                .Select(c => (JsonNode)new JsonObject
                {
                    ["CharacterID"] = c.CharacterID,
                    ["SkinID"] = c.SkinID,
                    ["Level"] = c.Level,
                    ["Exp"] = c.Exp,
                    ["Score"] = c.Score,
                    ["MatchEffectID"] = c.MatchEffectID,
                    ["VictoryPoseID"] = c.VictoryPoseID,
                }).ToArray());
        }

        private void SkillList(JsonObject q, JsonObject r)
        {
            var asked = new HashSet<int>(IntsOf(q, "CharacterIDs").Where(x => x != null).Select(x => (int)x));
            r["CharacterIDs"] = new JsonArray(asked.Select(x => (JsonNode)x).ToArray());
            r["Skills"] = new JsonArray(_account.Skills
                .Where(p => asked.Count == 0 || asked.Contains(p.Key))
                .Select(p => (JsonNode)new JsonObject
                {
                    ["CharacterID"] = p.Key,
                    ["Datas"] = new JsonArray(p.Value.Select(s => (JsonNode)new JsonObject
                    {
                        ["ID"] = s.Key,
                        ["Level"] = s.Value,
                        ["Currency"] = Amount("SkillCurrency", s.Key.ToString()),
                    }).ToArray()),
                }).ToArray());
        }

        /// <summary>Owned ids as [{ID}], only those of the character asked for (by the table's CHARACTER_ID) when one is.</summary>
        private JsonArray IdList(List<int> owned, JsonObject q, string table, string idField)
        {
            int? character = Int(q, "CharacterID");
            IEnumerable<int> ids = owned;
            if (character != null && table != null)
            {
                var ofCharacter = new HashSet<int>(_state.Spec.Settings(table)
                    .Where(s => (int?)s["CHARACTER_ID"] == character).Select(s => (int?)s[idField] ?? 0));
                ids = ids.Where(ofCharacter.Contains);
            }
            int limit = Int(q, "Limit") ?? int.MaxValue;
            return new JsonArray(ids.Take(limit).Select(id => (JsonNode)new JsonObject { ["ID"] = id }).ToArray());
        }

        private void EmojiList(JsonObject r)
        {
            JsonArray Of(string type) => new JsonArray(_account.Emojis.Where(e => e[1] == type)
                .Select(e => (JsonNode)new JsonObject { ["ItemName"] = e[0], ["PrizeType"] = e[1], ["TargetID"] = e[2] }).ToArray());
            r["List"] = new JsonObject { ["General"] = Of("Emoji"), ["Character"] = Of("CharacterEmoji") };
        }

        /// <summary>The pass tickets of the PassTickets table running now, at level 0 for this account.</summary>
        private void PassTicketInfo(JsonObject r)
        {
            long now = Program.NowMs();
            r["PassTickets"] = new JsonArray(_state.Spec.Settings("PassTickets")
                .Where(s => ((long?)s["START_TIME"] ?? 0) <= now && (((long?)s["END_TIME"] ?? 0) == 0 || now <= (long?)s["END_TIME"]))
                .Select(s => (JsonNode)new JsonObject
                {
                    ["PassTicketID"] = (int?)s["PASS_TICKET_ID"] ?? 0,
                    ["PassTicketType"] = (string)s["PASS_TICKET_TYPE"] ?? "",
                    ["CurrentLevel"] = 0,
                    ["CurrentExp"] = 0,
                    ["Rank"] = "",
                    ["HasClaimable"] = false,
                    ["LevelsRedeem"] = new JsonArray(),
                }).ToArray());
        }

        private void SelfPrizeType(JsonObject q, JsonObject r)
        {
            var list = new JsonArray();
            foreach (JsonNode item in q["Prizes"] as JsonArray ?? new JsonArray())
            {
                string type = Str(item as JsonObject, "PrizeType");
                string target = Str(item as JsonObject, "TargetID");
                list.Add(new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = Amount(type, target) });
            }
            r["Prizes"] = list;
        }

        /// <summary>How much of a prize the account holds.</summary>
        private long Amount(string type, string target)
        {
            Account a = _account;
            bool Owns(List<int> ids) => int.TryParse(target, out int id) && ids.Contains(id);
            switch (type)
            {
                case "GoldCoin": return a.GoldCoin;
                case "GammaCoin": return target == "2" ? a.GammaFree : a.GammaCoin;
                case "SkinTicket": return a.SkinTicket;
                case "CharacterID": return Owns(a.Characters.Select(c => c.CharacterID).ToList()) ? 1 : 0;
                case "SkinID": return Owns(a.Skins) ? 1 : 0;
                case "IconID": return Owns(a.Icons) ? 1 : 0;
                default: return a.Items.TryGetValue(type + "|" + target, out long n) ? n : 0;
            }
        }

        private void BindingList(JsonObject r)
        {
            r["IsOK"] = true;
            foreach (string kind in new[] { "Apple", "Email", "Fb", "Gmail", "Discord" })
            {
                bool bound = _account.Bindings.TryGetValue(kind, out string id);
                r[kind + "Binding"] = new JsonObject { ["IsBinding"] = bound, ["BindingID"] = bound ? id : "" };
            }
        }

        /// <summary>The first rename is free, each later one costs this many diamonds.</summary>
        private static int NickNameCost(Account a) => a.NickNameChangeCount == 0 ? 0 : 300;

        /// <summary>The academy card of the asked account (the asker's own when none is named).</summary>
        private void AcademyInfo(JsonObject q, JsonObject r)
        {
            string name = Str(q, "PlayerAccount");
            Account a = name.Length == 0 ? _account : _state.Accounts.FirstOrDefault(x => x.Name == name);
            if (a == null)
            {
                Fail(r, "no such account");
                return;
            }
            r["PlayerAccount"] = a.Name;
            r["IsSelf"] = a == _account;
            r["IsPublic"] = true;
            r["PlayerNickname"] = a.NickName;
            r["PlayerIcon"] = a.Icon;
            r["Collections"] = new JsonArray(
                new JsonObject { ["CollectionType"] = "CharacterID", ["Owned"] = a.Characters.Count, ["Total"] = _state.Spec.Rows("Characters").Count() },
                new JsonObject { ["CollectionType"] = "SkinID", ["Owned"] = a.Skins.Count, ["Total"] = _state.Spec.Rows("Skins").Count() });
        }

        /// <summary>Renames the account, paying the rename cost from free diamonds first.</summary>
        private void SelfNickname(JsonObject q, JsonObject r)
        {
            Account a = _account;
            string name = Str(q, "NewNickname").Trim();
            if (name.Length == 0)
            {
                Fail(r, "NewNickname missing");
                return;
            }
            int cost = NickNameCost(a);
            if (a.GammaFree + a.GammaCoin < cost)
            {
                r["e"] = 457;
                return;
            }
            long free = Math.Min(a.GammaFree, cost);
            a.GammaFree -= free;
            a.GammaCoin -= cost - free;
            a.NickName = name;
            a.NickNameChangeCount++;
            r["IsOk"] = true;
            r["NewNickName"] = name;
            r["NickNameChangeCount"] = a.NickNameChangeCount;
            r["NickNameChangeCost"] = NickNameCost(a);
            r["GammaCoin"] = a.GammaCoin;
            r["GammaFree"] = a.GammaFree;
        }

        #endregion
    }
}
