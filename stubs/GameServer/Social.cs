// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: friends (search, requests, accept or refuse, delete), the blacklist, invite
    /// codes and their rewards, private chat and the score rankings, answered from the accounts' state. What one
    /// player does that another must see is pushed to that player's open socket.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The open session of each account that is online, by account id.</summary>
        private static readonly ConcurrentDictionary<int, GameSocket> Online = new ConcurrentDictionary<int, GameSocket>();

        /// <summary>The client's friend list cap (CanvasFriendList.MaxFriendCount).</summary>
        private const int MaxFriends = 50;
        /// <summary>Error codes the client's friend handlers name: no such player or friend, no such request.</summary>
        private const int ErrFriendNotExist = 504, ErrInviteNotExist = 508;
        /// <summary>Invite bind errors the client's InviteBindComment names; any other shows "code not found".</summary>
        private const int ErrBindAlready = 1103, ErrBindExpired = 1104, ErrBindNotFound = 1105, ErrBindSelf = 1106, ErrBindMutual = 1107;

        /// <summary>Invite rules (guessed: nothing in the client or the tables pins them). An invitee counts as valid once
        /// its rank score reaches the threshold; a new account may bind a code for the first BindHours after it was made.</summary>
        private const int InviteThreshold = 0, InviteBindHours = 168;
        /// <summary>The inviter's reward tiers (valid invitees needed, Prizes row) and the invitee's welcome gift.</summary>
        private static readonly (int Lv, int Count, int PrizeID)[] InviterTiers = { (1, 1, 2), (2, 3, 2), (3, 5, 1) };
        private static readonly (int Lv, int Count, int PrizeID) InviteeGift = (0, 0, 1);

        private Account Find(string name) => name.Length == 0 ? null : _state.Accounts.FirstOrDefault(a => a.Name == name);

        /// <summary>Sends packets, in order, to another account's open socket (to this one's after the answer).</summary>
        private void PushTo(Account to, params JsonObject[] packets)
        {
            if (to == _account) _pushes.AddRange(packets);
            else if (Online.TryGetValue(to.ID, out GameSocket session))
                _ = Task.Run(async () =>
                {
                    foreach (JsonObject packet in packets) await session.Send(packet, "push");
                });
        }

        /// <summary>Tells another player that its friend lists changed; s says how ("Add:account" makes the client's tip).</summary>
        private void FriendInfoUpdate(Account to, string how)
        {
            JsonObject packet = Reply("friend", "infoUpdate", how + ":" + _account.Name);
            packet["IsOK"] = true;
            PushTo(to, packet);
        }

        private static void Unfriend(Account a, Account b)
        {
            a.Friends.Remove(b.Name);
            b.Friends.Remove(a.Name);
            a.FriendRequests.Remove(b.Name);
            b.FriendRequests.Remove(a.Name);
        }

        #region Friends

        /// <summary>A player by account id, else by nickname, else by player id.</summary>
        private void FriendDetail(JsonObject q, JsonObject r)
        {
            string account = Str(q, "PlayerAccount"), nickname = Str(q, "PlayerNickname");
            int id = Int(q, "PlayerID") ?? 0;
            Account a = account.Length > 0 ? Find(account)
                : nickname.Length > 0 ? _state.Accounts.FirstOrDefault(x => x.NickName == nickname)
                : _state.Accounts.FirstOrDefault(x => x.ID == id && id > 0);
            if (a == null)
            {
                r["e"] = ErrFriendNotExist;
                r["ErrString"] = "no such player";
                return;
            }
            r["Detail"] = new JsonObject
            {
                ["Account"] = a.Name, ["AvatarUrl"] = "", ["Icon"] = a.Icon, ["IconFrame"] = a.IconFrame,
                ["NickName"] = a.NickName, ["GuildName"] = "", ["Win"] = Own(a).Count(p => p.ResultType == BattleTable.ResultVictory),
                ["Lose"] = Own(a).Count(p => p.ResultType == BattleTable.ResultDefeat),
            };
        }

        /// <summary>The account's own side of each battle record it keeps, oldest first.</summary>
        private static List<Account.RecordPlayer> Own(Account a) =>
            a.BattleRecords.AsEnumerable().Reverse().Select(b => b.Players.FirstOrDefault(p => p.Account == a.Name)).Where(p => p != null).ToList();

        /// <summary>A player's card for the profile the friend screens open: its counts over the battles the server keeps
        /// for its records, its most played character (the first owned one before any battle).</summary>
        private void ResultStatistics(JsonObject q, JsonObject r)
        {
            int id = Int(q, "PlayerID") ?? 0;
            Account a = Find(Str(q, "PlayerAccount")) ?? _state.Accounts.FirstOrDefault(x => x.ID == id && id > 0);
            if (a == null)
            {
                r["e"] = ErrFriendNotExist;
                r["ErrString"] = "no such player";
                return;
            }
            r["PlayerAccount"] = a.Name;
            r["PlayerNickname"] = a.NickName;
            r["PlayerIcon"] = a.Icon;
            List<Account.RecordPlayer> own = Own(a);
            int streak = 0;
            r["Wins"] = own.Count(p => p.ResultType == BattleTable.ResultVictory);
            r["TotalGames"] = own.Count;
            r["HighestWinStreak"] = own.Select(p => streak = p.ResultType == BattleTable.ResultVictory ? streak + 1 : 0).DefaultIfEmpty(0).Max();
            r["MostUseCharacterID"] = own.GroupBy(p => p.CharacterID).OrderByDescending(g => g.Count()).ThenByDescending(g => own.IndexOf(g.Last()))
                .Select(g => g.Key).FirstOrDefault(a.Characters.FirstOrDefault()?.CharacterID ?? 0);
            r["RankScore"] = a.RankScore;
            r["HaveSkillCount"] = a.Skills.Values.Sum(s => s.Count);
        }

        /// <summary>Asks another player to be friends: the request waits in that player's list.</summary>
        private void FriendAdd(JsonObject q, JsonObject r)
        {
            Account other = Find(Str(q, "PlayerAccount"));
            string error = other == null || other == _account ? "no such player"
                : _account.Friends.Contains(other.Name) ? "already friends"
                : other.FriendRequests.Contains(_account.Name) ? "already applied"
                : _account.Blacklist.Contains(other.Name) || other.Blacklist.Contains(_account.Name) ? "blacklisted"
                : _account.Friends.Count >= MaxFriends ? "MaxSelfFriendList"
                : other.Friends.Count >= MaxFriends ? "MaxOtherFriendList" : null;
            r["IsOk"] = error == null;
            if (error != null)
            {
                Fail(r, error);
                return;
            }
            other.FriendRequests.Add(_account.Name);
            FriendInfoUpdate(other, "Add");
        }

        /// <summary>Accepts or refuses a request this account received.</summary>
        private void FriendConfirmed(JsonObject q, JsonObject r)
        {
            Account other = Find(Str(q, "PlayerAccount"));
            bool accept = q["IsConfirmed"] is JsonValue v && v.TryGetValue(out bool b) && b;
            r["PlayerAccount"] = Str(q, "PlayerAccount");
            r["IsConfirmed"] = accept;
            r["IsOk"] = false;
            if (other == null || !_account.FriendRequests.Contains(other.Name))
            {
                r["e"] = ErrInviteNotExist;
                r["ErrString"] = "no such request";
                return;
            }
            _account.FriendRequests.Remove(other.Name);
            if (accept)
            {
                if (_account.Friends.Count >= MaxFriends || other.Friends.Count >= MaxFriends)
                {
                    Fail(r, _account.Friends.Count >= MaxFriends ? "MaxSelfFriendList" : "MaxOtherFriendList");
                    return;
                }
                Unfriend(_account, other);
                _account.Friends.Add(other.Name);
                other.Friends.Add(_account.Name);
            }
            r["IsOk"] = true;
            FriendInfoUpdate(other, accept ? "Confirmed" : "Refused");
        }

        /// <summary>Takes back a request this account sent.</summary>
        private void FriendApplyCancel(JsonObject q, JsonObject r)
        {
            Account other = Find(Str(q, "PlayerAccount"));
            r["IsOk"] = other != null && other.FriendRequests.Remove(_account.Name);
            if (!(bool)r["IsOk"])
            {
                r["e"] = ErrInviteNotExist;
                r["ErrString"] = "no such request";
                return;
            }
            FriendInfoUpdate(other, "Cancel");
        }

        private void FriendDelete(JsonObject q, JsonObject r)
        {
            Account other = Find(Str(q, "PlayerAccount"));
            r["IsOk"] = other != null && _account.Friends.Contains(other.Name);
            if (!(bool)r["IsOk"])
            {
                r["e"] = ErrFriendNotExist;
                r["ErrString"] = "not a friend";
                return;
            }
            Unfriend(_account, other);
            FriendInfoUpdate(other, "Delete");
        }

        /// <summary>Blocks a player: it stops being a friend and no request stays between the two.</summary>
        private void BlacklistAdd(JsonObject q, JsonObject r)
        {
            Account other = Find(Str(q, "PlayerAccount"));
            r["IsOk"] = other != null && other != _account;
            if (!(bool)r["IsOk"])
            {
                Fail(r, "no such player");
                return;
            }
            bool wasLinked = _account.Friends.Contains(other.Name) || _account.FriendRequests.Contains(other.Name) || other.FriendRequests.Contains(_account.Name);
            Unfriend(_account, other);
            if (!_account.Blacklist.Contains(other.Name)) _account.Blacklist.Add(other.Name);
            if (wasLinked) FriendInfoUpdate(other, "Black");
        }

        private void BlacklistDelete(JsonObject q, JsonObject r)
        {
            r["IsOk"] = _account.Blacklist.Remove(Str(q, "PlayerAccount"));
            if (!(bool)r["IsOk"]) Fail(r, "not in the blacklist");
        }

        #endregion

        #region Invites

        private static string InviteCode(Account a) => a.ID.ToString("D5");

        private List<Account> Invitees(Account a) => _state.Accounts.Where(x => x.InvitedBy == a.Name).ToList();

        private static bool InviteValid(Account a) => a.RankScore >= InviteThreshold;

        /// <summary>The invite view's data of an account: its code, its own bind, its invitees and reward tiers.</summary>
        private void InviteInfo(JsonObject r, Account a = null)
        {
            a ??= _account;
            long now = Program.NowMs();
            List<Account> invitees = Invitees(a);
            int valid = invitees.Count(InviteValid);
            Account inviter = Find(a.InvitedBy);
            r["Enable"] = true;
            r["ServerTime"] = now;
            r["MyCode"] = InviteCode(a);
            r["Threshold"] = InviteThreshold;
            r["BindHours"] = InviteBindHours;
            r["BindDeadline"] = a.CreatedAt + InviteBindHours * 3600000L;
            r["CanBind"] = inviter == null && now < (long)r["BindDeadline"];
            r["Bound"] = inviter == null ? null : new JsonObject
            {
                ["InviterAccount"] = inviter.Name, ["InviterName"] = inviter.NickName, ["InviterCode"] = InviteCode(inviter),
                ["BindTime"] = a.InviteBindTime, ["MyScore"] = a.RankScore, ["Valid"] = InviteValid(a), ["ValidTime"] = a.InviteBindTime,
            };
            r["InviteeTiers"] = new JsonArray(new JsonObject { ["Lv"] = InviteeGift.Lv, ["Count"] = InviteeGift.Count, ["PrizeID"] = InviteeGift.PrizeID, ["State"] = inviter == null ? 0 : 2 });
            r["InviterTiers"] = new JsonArray(InviterTiers.Select(t => (JsonNode)new JsonObject
            {
                ["Lv"] = t.Lv, ["Count"] = t.Count, ["PrizeID"] = t.PrizeID,
                ["State"] = a.InviteRedeemed.Contains(t.Lv) ? 2 : valid >= t.Count ? 1 : 0,
            }).ToArray());
            r["BindCount"] = invitees.Count;
            r["ValidCount"] = valid;
            r["Invitees"] = new JsonArray(invitees.Select(x => (JsonNode)new JsonObject
            {
                ["PlayerID"] = x.ID, ["Account"] = x.Name, ["NickName"] = x.NickName, ["Icon"] = x.Icon, ["IconFrame"] = x.IconFrame,
                ["AvatarUrl"] = "", ["BindTime"] = x.InviteBindTime, ["Score"] = x.RankScore, ["Valid"] = InviteValid(x), ["ValidTime"] = x.InviteBindTime,
            }).ToArray());
            r["ShareUrl"] = "";
        }

        /// <summary>Binds another account's invite code: the welcome gift is granted, the two become friends where both
        /// lists have room, and the inviter is told.</summary>
        private void InviteBind(JsonObject q, JsonObject r)
        {
            string code = Str(q, "Code").Trim();
            Account inviter = _state.Accounts.FirstOrDefault(a => InviteCode(a) == code);
            InviteInfo(r);
            int error = _account.InvitedBy.Length > 0 ? ErrBindAlready
                : !(bool)r["CanBind"] ? ErrBindExpired
                : inviter == null ? ErrBindNotFound
                : inviter == _account ? ErrBindSelf
                : inviter.InvitedBy == _account.Name ? ErrBindMutual : 0;
            if (error != 0)
            {
                r["e"] = error;
                r["ErrString"] = "bind refused";
                return;
            }
            _account.InvitedBy = inviter.Name;
            _account.InviteBindTime = Program.NowMs();
            JsonArray awards = GrantPrize(InviteeGift.PrizeID);
            int friendFail = _account.Friends.Contains(inviter.Name) ? 0
                : _account.Friends.Count >= MaxFriends ? 1 : inviter.Friends.Count >= MaxFriends ? 2 : 0;
            bool friendAdded = friendFail == 0 && !_account.Friends.Contains(inviter.Name);
            if (friendAdded)
            {
                Unfriend(_account, inviter);
                _account.Friends.Add(inviter.Name);
                inviter.Friends.Add(_account.Name);
            }
            InviteInfo(r);
            r["Bind"] = new JsonObject
            {
                ["InviterName"] = inviter.NickName, ["Awards"] = awards, ["FriendAdded"] = friendAdded,
                ["FriendFailReason"] = friendFail, ["Valid"] = InviteValid(_account),
            };
            var told = new JsonObject();
            InviteInfo(told, inviter);
            JsonObject notify = Reply("invite", "notify", "");
            notify["Type"] = 1;
            notify["NickName"] = _account.NickName;
            notify["BindCount"] = told["BindCount"]?.DeepClone();
            notify["ValidCount"] = told["ValidCount"]?.DeepClone();
            notify["HasRedeemable"] = ((JsonArray)told["InviterTiers"]).Any(t => (int)t["State"] == 1);
            PushTo(inviter, notify);
        }

        /// <summary>Grants an inviter tier's prize once its valid invitees reach the tier's count.</summary>
        private void InviteRedeem(JsonObject q, JsonObject r)
        {
            int lv = Int(q, "Lv") ?? 0;
            InviteInfo(r);
            JsonNode tier = ((JsonArray)r["InviterTiers"]).FirstOrDefault(t => (int)t["Lv"] == lv);
            if (tier == null || (int)tier["State"] != 1)
            {
                Fail(r, tier == null ? "no such tier" : "tier not claimable");
                return;
            }
            _account.InviteRedeemed.Add(lv);
            JsonArray awards = GrantPrize((int)tier["PrizeID"]);
            InviteInfo(r);
            r["Redeem"] = new JsonObject { ["Lv"] = lv, ["Awards"] = awards };
        }

        #endregion

        #region Private chat

        private JsonObject ChatEntry(Account.ChatMessage m, JsonObject into = null)
        {
            Account sender = _state.Accounts.FirstOrDefault(a => a.ID == m.SenderID);
            into ??= new JsonObject();
            into["MsgID"] = m.MsgID;
            into["SenderID"] = m.SenderID;
            into["ReceiverID"] = m.ReceiverID;
            into["SenderNickname"] = sender?.NickName ?? "";
            into["SenderIcon"] = sender?.Icon ?? 0;
            into["MsgType"] = m.MsgType;
            into["MsgContent"] = m.MsgContent;
            into["StickerName"] = m.StickerName;
            into["CreateTime"] = m.CreateTime;
            return into;
        }

        /// <summary>The unread count of an account's received messages, by sender.</summary>
        private JsonObject ChatUnread(Account a)
        {
            JsonObject packet = Reply("chat", "unread", "");
            packet["List"] = new JsonArray(a.Chats.Where(m => m.ReceiverID == a.ID && !m.Read).GroupBy(m => m.SenderID)
                .Select(g => (JsonNode)new JsonObject { ["PlayerID"] = g.Key, ["UnreadCount"] = g.Count() }).ToArray());
            return packet;
        }

        /// <summary>The newest messages with one player, older than BeforeMsgID when it is given.</summary>
        private void ChatHistory(JsonObject q, JsonObject r)
        {
            int target = Int(q, "TargetID") ?? 0, before = Int(q, "BeforeMsgID") ?? 0, limit = Int(q, "Limit") ?? 20;
            r["TargetID"] = target;
            r["List"] = new JsonArray(_account.Chats
                .Where(m => (m.SenderID == target || m.ReceiverID == target) && (before <= 0 || m.MsgID < before))
                .OrderBy(m => m.MsgID).TakeLast(Math.Max(0, limit)).Select(m => (JsonNode)ChatEntry(m)).ToArray());
        }

        /// <summary>Sends a text (MsgType 1) or sticker (2) message; the receiver gets it and its unread count, unless it
        /// blocked the sender.</summary>
        private void ChatSend(JsonObject q, JsonObject r)
        {
            int to = Int(q, "ReceiverID") ?? 0, type = Int(q, "MsgType") ?? 0;
            Account receiver = _state.Accounts.FirstOrDefault(a => a.ID == to);
            string content = Str(q, "MsgContent"), sticker = Str(q, "StickerName");
            string error = receiver == null || receiver == _account ? "no such player"
                : receiver.Blacklist.Contains(_account.Name) ? "blocked"
                : type == 1 && content.Length == 0 || type == 2 && sticker.Length == 0 || type != 1 && type != 2 ? "empty message" : null;
            if (error != null)
            {
                Fail(r, error);
                return;
            }
            var message = new Account.ChatMessage
            {
                MsgID = _state.Accounts.SelectMany(a => a.Chats).Select(m => m.MsgID).DefaultIfEmpty(0).Max() + 1,
                SenderID = _account.ID, ReceiverID = to, MsgType = type, MsgContent = content, StickerName = sticker,
                CreateTime = Program.NowMs(),
            };
            _account.Chats.Add(message);
            receiver.Chats.Add(new Account.ChatMessage
            {
                MsgID = message.MsgID, SenderID = message.SenderID, ReceiverID = to, MsgType = type, MsgContent = content,
                StickerName = sticker, CreateTime = message.CreateTime,
            });
            ChatEntry(message, r);
            PushTo(receiver, ChatEntry(message, Reply("chat", "receive", "")), ChatUnread(receiver));
        }

        /// <summary>Marks the messages from one player read; the new unread counts follow.</summary>
        private void ChatMarkRead(JsonObject q, JsonObject r)
        {
            int sender = Int(q, "SenderID") ?? 0;
            r["SenderID"] = sender;
            foreach (Account.ChatMessage m in _account.Chats.Where(m => m.SenderID == sender && m.ReceiverID == _account.ID))
                m.Read = true;
            PushTo(_account, ChatUnread(_account));
        }

        /// <summary>The players this account has chatted with, newest conversation first, each with its last message
        /// (a sticker as the chat window shows it) and the unread count.</summary>
        private void FriendMessageList(JsonObject r)
        {
            r["ChatRoomInfoList"] = new JsonArray(_account.Chats
                .GroupBy(m => m.SenderID == _account.ID ? m.ReceiverID : m.SenderID)
                .Select(g => (Other: _state.Accounts.FirstOrDefault(a => a.ID == g.Key), Last: g.OrderBy(m => m.MsgID).Last(),
                    Unread: g.Count(m => m.ReceiverID == _account.ID && !m.Read)))
                .Where(x => x.Other != null).OrderByDescending(x => x.Last.MsgID)
                .Select(x => (JsonNode)new JsonObject
                {
                    ["PlayerID"] = x.Other.ID, ["Account"] = x.Other.Name, ["AvatarUrl"] = "", ["Icon"] = x.Other.Icon,
                    ["IconFrame"] = x.Other.IconFrame, ["NickName"] = x.Other.NickName, ["LastTime"] = x.Last.CreateTime / 1000,
                    ["LastMessage"] = x.Last.MsgType == 2 ? $"[{x.Last.StickerName}]" : x.Last.MsgContent,
                    ["UnreadCount"] = x.Unread, ["IsOnline"] = Online.ContainsKey(x.Other.ID),
                }).ToArray());
        }

        #endregion

        #region Rankings

        /// <summary>Ranked rows of (account, score), best first (ties by the older account), with the asker's own row.</summary>
        private void SortList(JsonObject r, IEnumerable<(Account A, int Score)> scored, Func<Account, int, int, JsonObject> row)
        {
            var ranked = scored.OrderByDescending(x => x.Score).ThenBy(x => x.A.ID).ToList();
            r["List"] = new JsonArray(ranked.Take(100).Select((x, i) => (JsonNode)row(x.A, x.Score, i + 1)).ToArray());
            int mine = ranked.FindIndex(x => x.A == _account);
            r["My"] = mine < 0 ? row(_account, 0, 0) : row(_account, ranked[mine].Score, mine + 1);
        }

        /// <summary>Accounts by a character's score (CharacterID 0: the sum of all their characters' scores).</summary>
        private void CharacterRankSortList(JsonObject q, JsonObject r)
        {
            int character = Int(q, "CharacterID") ?? 0;
            r["CharacterID"] = character;
            SortList(r, _state.Accounts
                    .Where(a => character == 0 || a.Characters.Any(c => c.CharacterID == character))
                    .Select(a => (a, a.Characters.Where(c => character == 0 || c.CharacterID == character).Sum(c => c.Score))),
                (a, score, sort) => new JsonObject
                {
                    ["SortID"] = sort, ["Account"] = a.Name, ["Nickname"] = a.NickName, ["Icon"] = a.Icon,
                    ["CharacterScore"] = score, ["GuildName"] = "", ["CharacterID"] = character,
                });
        }

        /// <summary>The accounts of a ranked season by their rank score.</summary>
        private void GroupRankSortList(JsonObject q, JsonObject r)
        {
            int season = Int(q, "SeasonID") ?? _account.SeasonID;
            r["SeasonID"] = season;
            SortList(r, _state.Accounts.Where(a => a.RankedSeasons.ContainsKey(season)).Select(a => (a, a.RankedSeasons[season].Score)),
                (a, score, sort) => new JsonObject
                {
                    ["SortID"] = sort, ["Account"] = a.Name, ["Nickname"] = a.NickName, ["Icon"] = a.Icon, ["RankScore"] = score,
                });
        }

        #endregion
    }
}
