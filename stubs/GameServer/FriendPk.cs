// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// The friend PK, as the game server stand-in plays it. A player invites an online friend (friendFight|invite), the
    /// friend hears of it (friendFight|inviteNotify) and answers; a refusal is told to the inviter (user|quit with the
    /// reason), an accept opens the character setting on both sides (table|waitMatchSet). Once both have set a
    /// character (user|normalMatchSet, each side's choice relayed to the other), both get room|normalMatch and play one
    /// table by the normal match's rules (Battle.cs), each socket playing its own side; every table packet goes to both.
    /// The 3v3 PK (MatchType 5) is played as the ranked match (RankedMatch.cs) between the two: each side sets its three
    /// characters (user|groupMatchSet), both get room|groupMatch and set their order, then each round is one table of the
    /// two sides' characters of that round, and each side gets its own table|finish.
    /// A friendly match moves no score and gives no prize.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>How long an invite waits for its answer and the setting for both characters (guessed).</summary>
        private const int PkInviteMs = 30000, PkSetMs = 60000;

        /// <summary>One friend PK: the invite, then the setting of both characters, then its table.</summary>
        private class PkRoom
        {
            public int TableID;
            public string Password = "";
            public int MatchType;
            public Account Inviter;
            public Account Invitee;
            public bool Accepted;
            public long Timeup;
            /// <summary>The sides set so far, by account name; then the ready and fighting ones.</summary>
            public readonly Dictionary<string, BattleTable.Side> Sides = new Dictionary<string, BattleTable.Side>();
            /// <summary>A 3v3 PK's match of each side (its picks, then its order), by account name.</summary>
            public readonly Dictionary<string, RankedMatch> Groups = new Dictionary<string, RankedMatch>();
            public readonly HashSet<string> Ready = new HashSet<string>();
            public readonly HashSet<string> Fighting = new HashSet<string>();
            public BattleTable Table;

            public Account Other(Account a) => a == Inviter ? Invitee : Inviter;
        }

        private static readonly List<PkRoom> PkRooms = new List<PkRoom>();
        private static int _pkSerial;
        private PkRoom _pk;

        /// <summary>This socket's side of the running table: the player's own (the second side is a bot's or, in a PK,
        /// the friend's).</summary>
        private BattleTable.Side Me => MineOf(_table);

        private BattleTable.Side MineOf(BattleTable table) => table.Bot.Account == _account.Name ? table.Bot : table.User;

        /// <summary>The account's PK still on: an invite, a setting within its time, or a table not ended.</summary>
        private PkRoom PkOf(Account a) => PkRooms.FirstOrDefault(p => (p.Inviter == a || p.Invitee == a)
            && (p.Table != null ? !p.Table.Ended : !p.Accepted || p.Timeup > Program.NowMs()));

        /// <summary>This socket's running match is its side of a 3v3 PK.</summary>
        private bool PkGroup => _pk != null && _pk.Groups.TryGetValue(_account.Name, out RankedMatch m) && m == _ranked;

        private GameSocket SessionOf(Account a) => a == _account ? this : Online.TryGetValue(a.ID, out GameSocket s) ? s : null;

        /// <summary>An invite of an online friend to a 1v1 (MatchType 0) or 3v3 (MatchType 5) PK.</summary>
        private void FriendFightInvite(JsonObject q, JsonObject r)
        {
            int playerId = Int(q, "PlayerID") ?? 0;
            int matchType = Int(q, "MatchType") ?? 0;
            Account friend = _state.Accounts.FirstOrDefault(a => a.ID == playerId);
            r["MatchType"] = matchType;
            if (friend == null || !_account.Friends.Contains(friend.Name))
            {
                r["e"] = ErrFriendNotExist;
                return;
            }
            PkRoom mine = PkOf(_account);
            if (mine != null && !mine.Accepted && mine.Timeup > Program.NowMs())
                Fail(r, "Not Timeup ReInvite");
            else if (!Online.ContainsKey(friend.ID))
                Fail(r, "Friend Not Onlive");
            else if (matchType is not (0 or MatchTypeRanked) || mine != null || PkOf(friend) != null)
                Fail(r, "Friend Cant Join Your Game");
            if (Str(r, "ErrString").Length > 0) return;
            PkRooms.RemoveAll(p => p.Inviter == _account && !p.Accepted);
            var room = new PkRoom
            {
                TableID = ++_pkSerial, Password = Battles.Next(100000, 1000000).ToString(), MatchType = matchType,
                Inviter = _account, Invitee = friend, Timeup = Program.NowMs() + PkInviteMs,
            };
            PkRooms.Add(room);
            r["Timeup"] = room.Timeup;
            JsonObject notify = Reply("friendFight", "inviteNotify", "");
            notify["InviterPlayerID"] = _account.ID;
            notify["InviterPlayerAccount"] = _account.Name;
            notify["InviterPlayerNickname"] = _account.NickName;
            notify["InviterPlayerIcon"] = _account.Icon;
            notify["ListenLauchID"] = 0;
            notify["TableID"] = room.TableID;
            notify["Password"] = room.Password;
            notify["Timeup"] = room.Timeup;
            notify["MatchType"] = matchType;
            PushTo(friend, notify);
            _ = PkInviteTimeout(room);
        }

        /// <summary>An invite left unanswered is withdrawn at its time-up; the inviter is told.</summary>
        private async Task PkInviteTimeout(PkRoom room)
        {
            await Task.Delay(PkInviteMs);
            lock (_state)
            {
                if (room.Accepted || !PkRooms.Remove(room)) return;
                if (Online.TryGetValue(room.Inviter.ID, out GameSocket inviter)) _ = inviter.Send(PkQuit("FriendInviteTimeup"), "push");
            }
        }

        private static JsonObject PkQuit(string reason)
        {
            JsonObject quit = Reply("user", "quit", reason);
            quit["IsOK"] = true;
            return quit;
        }

        /// <summary>The invitee's answer: a refusal (or a busy player's) ends the invite and the inviter is told why; an
        /// accept opens the character setting on both sides.</summary>
        private void FriendFightAnswer(JsonObject q, JsonObject r)
        {
            bool reject = q["IsReject"] is JsonValue v && v.TryGetValue(out bool b) && b;
            bool busy = q["IsBusy"] is JsonValue w && w.TryGetValue(out bool c) && c;
            PkRoom room = PkRooms.FirstOrDefault(p => p.TableID == (Int(q, "TableID") ?? 0) && p.Password == Str(q, "Password")
                && p.Invitee == _account && !p.Accepted);
            r["IsReject"] = reject;
            if (room == null || room.Timeup <= Program.NowMs())
            {
                r["e"] = ErrInviteNotExist;
                r["ErrString"] = "invite not found";
                return;
            }
            if (reject)
            {
                PkRooms.Remove(room);
                PushTo(room.Inviter, PkQuit(busy ? "FriendBusyFight" : "FriendRejectFight"));
                return;
            }
            room.Accepted = true;
            room.Timeup = Program.NowMs() + PkSetMs;
            foreach (Account a in new[] { room.Inviter, room.Invitee })
            {
                JsonObject wait = Reply("table", "waitMatchSet", "");
                wait["Timeup"] = room.Timeup;
                wait["TimeDuration"] = PkSetMs / 1000;
                PushTo(a, wait);
            }
        }

        /// <summary>A side's character for the PK: told to both; once both are set, both are matched (room|normalMatch)
        /// on one table, the inviter's side first.</summary>
        private void UserNormalMatchSet(JsonObject q, JsonObject r)
        {
            PkRoom room = PkOf(_account);
            int characterId = Int(q, "SelectCharacterID") ?? 0;
            Account.OwnedCharacter owned = _account.Characters.FirstOrDefault(c => c.CharacterID == characterId);
            if (room == null || !room.Accepted || room.Table != null || owned == null)
            {
                Fail(r, owned == null ? "character not owned" : "no friend PK to set");
                return;
            }
            List<int> asked = IntsOf(q, "SelectSkillIDs").Where(x => x != null).Select(x => (int)x).ToList();
            room.Sides[_account.Name] = new BattleTable.Side
            {
                Account = _account.Name, NickName = _account.NickName, PlayerID = _account.ID, CharacterID = characterId,
                CharacterLv = owned.Level, SkinID = owned.SkinID, CardID = FirstCard(characterId), Icon = _account.Icon, IconFrame = _account.IconFrame,
                Skills = SkillsOf(characterId, asked),
            };
            r["Account"] = _account.Name;
            r["SelectCharacterID"] = characterId;
            r["IsOk"] = true;
            JsonObject told = Reply("user", "normalMatchSet", "");
            foreach (var field in new[] { "Account", "SelectCharacterID", "IsOk" }) told[field] = r[field].DeepClone();
            if (room.Sides.Count < 2)
            {
                PushTo(room.Other(_account), told);
                return;
            }

            room.Table = new BattleTable(_state.Spec, System.Threading.Interlocked.Increment(ref _roundSerial), RandomScene(),
                room.Sides[room.Inviter.Name], room.Sides[room.Invitee.Name], Battles);
            long now = Program.NowMs();
            foreach (Account a in new[] { room.Inviter, room.Invitee })
            {
                GameSocket session = SessionOf(a);
                if (session == null) continue;
                session._table = room.Table;
                session._story = null;
                session._pk = room;
                JsonObject match = Reply("room", "normalMatch", "");
                match["MatchType"] = room.MatchType;
                match["State"] = room.Table.State;
                match["SceneID"] = room.Table.SceneID;
                match["CurRoundCount"] = 1;
                match["ReadyDuration"] = MatchReadyMs;
                match["ReadyTimeup"] = now + MatchReadyMs;
                match["TimeDuration"] = BattleTable.FightMs;
                match["Players"] = new JsonArray(MatchPlayer(room.Table.User, room.Inviter.RankScore), MatchPlayer(room.Table.Bot, room.Invitee.RankScore));
                if (a == _account) PushTo(a, match);
                else PushTo(a, told, match);
            }
        }

        /// <summary>A side's three characters for a 3v3 PK: told to both; once both are set, each side gets room|groupMatch
        /// (its own picks first) and sets its order as in the ranked match.</summary>
        private void UserGroupMatchSet(JsonObject q, JsonObject r)
        {
            PkRoom room = PkOf(_account);
            if (room is not { Accepted: true, Table: null, MatchType: MatchTypeRanked })
            {
                Fail(r, "no 3v3 friend PK to set");
                return;
            }
            List<BattleTable.Side> sides = GroupSides(q, r);
            if (sides == null) return;
            room.Groups[_account.Name] = new RankedMatch { User = sides };
            r["Account"] = _account.Name;
            r["IsOk"] = true;
            r["Selects"] = q["Selects"]?.DeepClone();
            JsonObject told = Reply("user", "groupMatchSet", "");
            foreach (var field in new[] { "Account", "IsOk", "Selects" }) told[field] = r[field]?.DeepClone();
            if (room.Groups.Count < 2)
            {
                PushTo(room.Other(_account), told);
                return;
            }

            long tableId = System.Threading.Interlocked.Increment(ref _roundSerial);
            int sceneId = RandomScene();
            foreach (Account a in new[] { room.Inviter, room.Invitee })
            {
                GameSocket session = SessionOf(a);
                if (session == null) continue;
                RankedMatch match = room.Groups[a.Name];
                match.TableID = tableId;
                match.SceneID = sceneId;
                match.Bot = room.Groups[room.Other(a).Name].User;
                session._ranked = match;
                session._pk = room;
                JsonObject matched = session.GroupMatched(match, Reply("room", "groupMatch", ""));
                if (a == _account) PushTo(a, matched);
                else PushTo(a, told, matched);
            }
            _ = PkOrderClock(room);
        }

        /// <summary>At the end of the order screen's clock a side not yet ready takes its picked order, as in the ranked match
        /// (its own pushes go out with its next answer, the heartbeat's at the latest).</summary>
        private async Task PkOrderClock(PkRoom room)
        {
            await Task.Delay(RankedReadyMs);
            lock (_state)
                foreach (Account a in new[] { room.Inviter, room.Invitee })
                    if (room.Groups[a.Name].Phase == RankedMatch.Ordering && !room.Ready.Contains(a.Name) && SessionOf(a) is { } s && s._pk == room)
                        s.PkOrderSet();
        }

        /// <summary>A 3v3 PK side's order is set: once both are, each side's foes take the other's order and each side gets
        /// table|animation; the inviter's socket then opens each round for both (PkRound).</summary>
        private void PkOrderSet()
        {
            _pk.Ready.Add(_account.Name);
            if (_pk.Ready.Count < 2) return;
            _pk.Ready.Clear();
            foreach (Account a in new[] { _pk.Inviter, _pk.Invitee })
            {
                _pk.Groups[a.Name].Bot = _pk.Groups[_pk.Other(a).Name].User;
                GameSocket session = SessionOf(a);
                if (session != null) PushTo(a, session.RankedAnimation(_pk.Groups[a.Name]));
            }
        }

        /// <summary>A 3v3 PK round opened on the inviter's socket: the friend's socket plays the same table as its own round
        /// and gets the same room|normalMatch.</summary>
        private void PkRound(RankedMatch match, JsonObject room)
        {
            _pk.Table = match.Table;
            _pk.Ready.Clear();
            _pk.Fighting.Clear();
            GameSocket friend = SessionOf(_pk.Invitee);
            if (friend?._ranked == null) return;
            friend._table = friend._ranked.Table = match.Table;
            friend._ranked.Round = match.Round;
            friend._story = null;
            PushTo(_pk.Invitee, room);
        }

        /// <summary>user|quit: an invite not yet answered is withdrawn; a PK left before its table is dismissed and the
        /// friend is told (the reason is a guess: the client shows its "room dismissed" text for it).</summary>
        private void PkLeave()
        {
            PkRoom room = PkOf(_account);
            _pk = null;
            if (room == null || room.Table != null) return;
            PkRooms.Remove(room);
            if (room.Accepted) PushTo(room.Other(_account), PkQuit("FriendQuitFight"));
        }

        /// <summary>A PK side is ready: its own table|init (the inviter named, as a PK's init does).</summary>
        private void PkReady(JsonObject q, JsonObject r)
        {
            var asked = IntsOf(q, "Skills").Where(x => x != null).Select(x => (int)x).Where(x => x != 0).ToList();
            if (asked.Count > 0) Me.Skills = SkillsOf(Me.CharacterID, asked);
            _pk.Ready.Add(_account.Name);
            if (_pk.Ready.Count == 2) _table.State = BattleTable.StateReady;
            r["IsOK"] = true;
            r["UseSkills"] = new JsonArray(Me.Skills.Select(x => (JsonNode)new JsonArray(x[0], x[1])).ToArray());
            JsonObject init = TableInit();
            init["FriendInviterAccount"] = _pk.Inviter.Name;
            _pushes.Add(init);
        }

        /// <summary>Both PK sides' battle scenes are up: the clock starts for both (table|fight to each) and one loop
        /// runs the table.</summary>
        private void PkReadyFight(JsonObject r)
        {
            _pk.Fighting.Add(_account.Name);
            r["IsOK"] = true;
            if (_pk.Fighting.Count < 2 || _table.State != BattleTable.StateReady) return;
            _pushes.Add(_table.Fight(Program.NowMs()));
            _ = RunTable(_table);
        }

        /// <summary>Sends a packet; a table packet of a running PK also goes to the friend's socket (its result and init
        /// are each side's own).</summary>
        private async Task SendTable(JsonObject packet)
        {
            await Send(packet, "push");
            PkRoom room = _pk;
            if (room?.Table == null || (string)packet["t"] != "table" || (string)packet["m"] is "result" or "init" or "finish") return;
            if (Online.TryGetValue(room.Other(_account).ID, out GameSocket friend)) await friend.Send(packet, "push");
        }

        /// <summary>The results of an ended PK: each side's own table|result (and table|finish when a 3v3 PK is decided), the
        /// friend's sent to its socket.</summary>
        private IEnumerable<JsonObject> PkSettled(BattleTable table)
        {
            Account other = _pk.Other(_account);
            if (Online.TryGetValue(other.ID, out GameSocket friend) && friend._table == table)
                PushTo(other, friend.PkResults(table));
            return PkResults(table);
        }

        private JsonObject[] PkResults(BattleTable table)
        {
            JsonObject result = Settle(table);
            return _ranked?.Table == table && _ranked.Finish != null ? new[] { result, _ranked.Finish } : new[] { result };
        }
    }
}
