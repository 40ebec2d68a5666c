// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>A club the server stand-in holds (kept in the --state file): its settings, members and applications.</summary>
    public partial class Club
    {
        public int ClubID;
        public string Name = "";
        public int BadgeID;
        /// <summary>0 free, 1 review, 2 closed (the client's SocietiesJoinType).</summary>
        public int JoinType;
        public long ScoreThreshold;
        public string Intro = "";
        public string Notice = "";
        public int Level = 1;
        public long Exp;
        public long Fund;
        public long Train;
        public long CreatedAt = Program.NowMs();
        public List<Member> Members = new List<Member>();
        /// <summary>Accounts that applied and wait for a review, with when.</summary>
        public Dictionary<int, long> Applies = new Dictionary<int, long>();
        public List<Log> Logs = new List<Log>();
        /// <summary>The club's plan level (ClubPlanUpLvs CLUB_PLAN_LEVEL), and the plan bought this week, by whom.</summary>
        public int PlanLevel = 1;
        public long PlanWeek;
        public int PlanBought;
        public string PlanActivator = "";
        public long PlanActivateTime;
        /// <summary>The dispatch direction recommended to the members: its place in ClubDispatches from 1, 0 none.</summary>
        public int RecommendDirection;
        /// <summary>The fund spent on plans in the week CostWeek, and the days (yyyyMMdd) each member entered the club
        /// room: the weekly evaluation's inputs.</summary>
        public long CostWeek;
        public long WeekCost;
        public Dictionary<int, List<string>> ActiveDays = new Dictionary<int, List<string>>();
        /// <summary>The club chat, oldest first.</summary>
        public List<Chat> Chats = new List<Chat>();
        /// <summary>The skill-card exchange's orders (ClubExchange.cs), the last order id, and the slots bought.</summary>
        public List<ExchangeOrder> Exchanges = new List<ExchangeOrder>();
        public long ExchangeSerial;
        public int ExchangeSlotLevel;

        public class Member
        {
            public int AccountID;
            /// <summary>0 member, 1 cadre, 2 vice leader, 3 leader (the client's SocietiesRole).</summary>
            public int Role;
            public long JoinTime = Program.NowMs();
            public long Contribution;
        }

        public class Log
        {
            public string Nickname = "";
            /// <summary>1 join, 2 leave, 3 kick (the client's log list).</summary>
            public int Action;
            public long Time = Program.NowMs();
        }

        public class Chat
        {
            public long MsgID;
            public int PlayerID;
            /// <summary>1 text, 2 sticker (the client's chat send).</summary>
            public int MsgType;
            public string Content = "";
            public long Time = Program.NowMs();
        }

        public Member Leader => Members.FirstOrDefault(m => m.Role == 3);
    }

    /// <summary>
    /// Part of the game server stand-in: clubs. Finding, creating, applying to, joining and leaving a club
    /// (clubgroup|…), the club room (room|obs 42000) and the club's own packets (club|…), answered from the clubs
    /// and accounts the server holds. What one member does that another must see is pushed to that member.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The club room's id (ClientSend.ClubRoomID).</summary>
        private const int ClubRoomID = 42000;
        /// <summary>The diamonds a club costs (SocietiesDefine.CreateCostDiamond) and the members it holds (guessed;
        /// the client falls back to 30 when none is sent).</summary>
        public const int ClubCreateCost = 300, ClubMemberMax = 30;
        /// <summary>Error codes of the client's SocietiesErrorText, by the text each shows.</summary>
        public const int ErrClubNotFound = 420102, ErrClubName = 420103, ErrClubDiamond = 420104, ErrClubJoined = 420105,
            ErrClubFull = 420106, ErrClubScore = 420107, ErrClubNameTaken = 420108, ErrClubClosed = 420109, ErrClubRight = 420111,
            ErrPlanFund = 420401, ErrShopCoin = 420501, ErrShopSoldOut = 420502, ErrDispatchBad = 420801, ErrDispatchBusy = 420802,
            ErrDispatchNoClub = 420806;

        private Club MyClub => _state.Clubs.FirstOrDefault(c => c.ClubID == _account.ClubID && _account.ClubID > 0);

        private Account AccountOf(int id) => _state.Accounts.FirstOrDefault(a => a.ID == id);

        /// <summary>Why this account may not join (or apply to) the club, or 0: the club's join type, its room and the
        /// score it asks for.</summary>
        public static int JoinRefusal(Club club, Account account)
        {
            if (club == null) return ErrClubNotFound;
            if (account.ClubID > 0) return ErrClubJoined;
            if (club.JoinType == 2) return ErrClubClosed;
            if (club.Members.Count >= ClubMemberMax) return ErrClubFull;
            if (club.ScoreThreshold > 0 && account.RankScore < club.ScoreThreshold) return ErrClubScore;
            return 0;
        }

        /// <summary>Whether a member of that role may act on another's: only a higher role may, and a kick or a
        /// review needs at least a cadre.</summary>
        public static bool MayManage(Club.Member actor, Club.Member target) =>
            actor != null && actor.Role >= 1 && (target == null || actor.Role > target.Role);

        private static void ClubError(JsonObject r, int error)
        {
            r["e"] = error;
            r["ErrString"] = "";
        }

        /// <summary>The Club shape of the lists, search and detail.</summary>
        private JsonObject ClubEntry(Club club)
        {
            return new JsonObject
            {
                ["ClubID"] = club.ClubID,
                ["Name"] = club.Name,
                ["BadgeID"] = club.BadgeID,
                ["Level"] = club.Level,
                ["MemberCount"] = club.Members.Count,
                ["MemberMax"] = ClubMemberMax,
                ["ClubScore"] = club.Members.Sum(m => (long)(AccountOf(m.AccountID)?.RankScore ?? 0)),
                ["ClubPower"] = club.Members.Count,
                ["JoinType"] = club.JoinType,
                ["ScoreThreshold"] = club.ScoreThreshold,
                ["MasterNickname"] = AccountOf(club.Leader?.AccountID ?? 0)?.NickName ?? "",
                ["ApplyState"] = club.Applies.ContainsKey(_account.ID) ? "1" : "0",
                ["Intro"] = club.Intro,
            };
        }

        /// <summary>clubgroup|recommendlist {SortType}: 2 free clubs, 3 review clubs, else every club open to joining.</summary>
        private void ClubRecommendList(JsonObject q, JsonObject r)
        {
            // A member asking for clubs to join is told it has one (the client then rechecks self|info and enters it).
            if (_account.ClubID > 0) { ClubError(r, ErrClubJoined); return; }
            int sort = Int(q, "SortType") ?? 4;
            r["SortType"] = sort;
            r["List"] = new JsonArray(_state.Clubs
                .Where(c => sort == 2 ? c.JoinType == 0 : sort == 3 ? c.JoinType == 1 : c.JoinType != 2)
                .OrderByDescending(c => c.Members.Count).Take(20).Select(c => (JsonNode)ClubEntry(c)).ToArray());
        }

        /// <summary>clubgroup|search {Name}: the club of that name, or its id.</summary>
        private void ClubSearch(JsonObject q, JsonObject r)
        {
            string name = Str(q, "Name").Trim();
            Club club = _state.Clubs.FirstOrDefault(c => c.Name == name || c.ClubID.ToString() == name);
            r["Name"] = name;
            if (club == null) ClubError(r, ErrClubNotFound);
            else r["Info"] = ClubEntry(club);
        }

        private void ClubDetail(JsonObject q, JsonObject r)
        {
            Club club = _state.Clubs.FirstOrDefault(c => c.ClubID == (Int(q, "ClubID") ?? 0));
            if (club == null)
            {
                ClubError(r, ErrClubNotFound);
                return;
            }
            r["ClubID"] = club.ClubID;
            r["Info"] = ClubEntry(club);
            r["Intro"] = club.Intro;
            r["Notice"] = club.Notice;
        }

        /// <summary>clubgroup|create: a name no other club holds, 1 to 16 wide (the client checks the same), for the
        /// diamonds the client shows; the creator leads it.</summary>
        private void ClubCreate(JsonObject q, JsonObject r)
        {
            string name = Str(q, "Name").Trim();
            if (_account.ClubID > 0) { ClubError(r, ErrClubJoined); return; }
            if (name.Length == 0 || name.Length > 16) { ClubError(r, ErrClubName); return; }
            if (_state.Clubs.Any(c => c.Name == name)) { ClubError(r, ErrClubNameTaken); return; }
            if (_account.GammaCoin < ClubCreateCost) { ClubError(r, ErrClubDiamond); return; }
            _account.GammaCoin -= ClubCreateCost;
            var club = new Club
            {
                ClubID = ++_state.ClubSerial,
                Name = name,
                BadgeID = Int(q, "BadgeID") ?? 0,
                JoinType = Math.Clamp(Int(q, "JoinType") ?? 0, 0, 2),
                ScoreThreshold = Int(q, "ScoreThreshold") ?? 0,
                Intro = Str(q, "Intro"),
            };
            _state.Clubs.Add(club);
            JoinClub(club, _account, 3);
            r["Name"] = club.Name;
            r["BadgeID"] = club.BadgeID;
            r["JoinType"] = club.JoinType;
            r["ScoreThreshold"] = club.ScoreThreshold;
            r["Intro"] = club.Intro;
            r["ClubID"] = club.ClubID;
            r["Cost"] = ClubCreateCost;
        }

        private void JoinClub(Club club, Account account, int role)
        {
            foreach (Club other in _state.Clubs) other.Applies.Remove(account.ID);
            club.Members.Add(new Club.Member { AccountID = account.ID, Role = role });
            club.Logs.Add(new Club.Log { Nickname = account.NickName, Action = 1 });
            account.ClubID = club.ClubID;
        }

        /// <summary>clubgroup|apply {ClubID}: a free club is joined at once, a review club keeps the application for its
        /// managers (told by tableclub|notify NewApply).</summary>
        private void ClubApply(JsonObject q, JsonObject r)
        {
            Club club = _state.Clubs.FirstOrDefault(c => c.ClubID == (Int(q, "ClubID") ?? 0));
            int refusal = JoinRefusal(club, _account);
            if (refusal != 0) { ClubError(r, refusal); return; }
            r["ClubID"] = club.ClubID;
            if (club.JoinType == 0)
            {
                JoinClub(club, _account, 0);
                r["Joined"] = true;
                return;
            }
            club.Applies[_account.ID] = Program.NowMs();
            r["Joined"] = false;
            NotifyClub(club, 6, 0, "", m => m.Role >= 1);
        }

        /// <summary>clubgroup|quickjoin: the free club with the most members that takes this player.</summary>
        private void ClubQuickJoin(JsonObject r)
        {
            Club club = _state.Clubs.Where(c => c.JoinType == 0 && JoinRefusal(c, _account) == 0)
                .OrderByDescending(c => c.Members.Count).FirstOrDefault();
            if (club == null) { ClubError(r, _account.ClubID > 0 ? ErrClubJoined : ErrClubNotFound); return; }
            JoinClub(club, _account, 0);
            r["ClubID"] = club.ClubID;
            r["Name"] = club.Name;
        }

        /// <summary>clubgroup|applylist: the clubs this player applied to.</summary>
        private void ClubMyApplies(JsonObject r)
        {
            r["Applies"] = new JsonArray(_state.Clubs.Where(c => c.Applies.ContainsKey(_account.ID)).Select(c =>
            {
                JsonObject entry = ClubEntry(c);
                entry["ApplyTime"] = c.Applies[_account.ID];
                return (JsonNode)entry;
            }).ToArray());
        }

        private void ClubApplyCancel(JsonObject q, JsonObject r)
        {
            Club club = _state.Clubs.FirstOrDefault(c => c.ClubID == (Int(q, "ClubID") ?? 0));
            if (club == null || !club.Applies.Remove(_account.ID)) { ClubError(r, ErrClubNotFound); return; }
            r["ClubID"] = club.ClubID;
        }

        /// <summary>room|obs of the club room: a member enters its club's table and gets the club's info with it (the
        /// client's info page waits for that first snapshot and asks for none while the room is being entered).</summary>
        private void ClubRoomObs(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            r["RoomID"] = ClubRoomID;
            r["TableID"] = Int(q, "TableID") ?? 0;
            if (club == null || club.ClubID != (Int(q, "TableID") ?? 0)) { ClubError(r, ErrClubNotFound); return; }
            string today = DateTime.UtcNow.ToString("yyyyMMdd");
            if (!club.ActiveDays.TryGetValue(_account.ID, out List<string> days)) club.ActiveDays[_account.ID] = days = new List<string>();
            if (!days.Contains(today)) days.Add(today);
            var info = Reply("club", "info", "");
            ClubInfo(info);
            _pushes.Add(info);
        }

        /// <summary>club|info: the player's club as SocietiesMyInfo reads it (HasClub false without one).</summary>
        private void ClubInfo(JsonObject r)
        {
            Club club = MyClub;
            r["Unlocked"] = true;
            r["HasClub"] = club != null;
            if (club == null) return;
            Club.Member me = club.Members.First(m => m.AccountID == _account.ID);
            Account leader = AccountOf(club.Leader?.AccountID ?? 0);
            JsonObject entry = ClubEntry(club);
            foreach (string field in new[] { "ClubID", "Name", "BadgeID", "Level", "MemberCount", "MemberMax", "ClubScore", "ClubPower", "JoinType", "ScoreThreshold", "MasterNickname", "Intro" })
                r[field] = entry[field]?.DeepClone();
            r["Level"] = ClubLevel(club).Level;
            r["Exp"] = club.Exp;
            r["ExpNext"] = ClubLevel(club).Next;
            r["MasterID"] = leader?.ID ?? 0;
            r["Notice"] = club.Notice;
            r["MyRole"] = me.Role;
            r["Fund"] = club.Fund;
            r["TrainValue"] = club.Train;
            r["CosmeticCoin"] = ClubCoin;
            r["PlanLevel"] = club.PlanLevel;
            r["ExchangeSlotLevel"] = club.ExchangeSlotLevel;
            r["ExchangeSlots"] = ExchangeSlotsDefault + club.ExchangeSlotLevel;
            r["UnlockShop"] = true;
            r["RedDot"] = new JsonObject { ["Info"] = club.Applies.Count > 0 && me.Role >= 1 };
        }

        /// <summary>club|memberlist: the members, leader first (the client sorts them again).</summary>
        private void ClubMemberList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            string[] powers = { "Normal", "Manager", "Vice", "Master" };
            r["List"] = new JsonArray(club.Members.OrderByDescending(m => m.Role).Select(m =>
            {
                Account a = AccountOf(m.AccountID);
                return (JsonNode)new JsonObject
                {
                    ["PlayerID"] = a.ID,
                    ["Account"] = a.Name,
                    ["NickName"] = a.NickName,
                    ["AvatarUrl"] = "",
                    ["Icon"] = a.Icon,
                    ["IconFrame"] = a.IconFrame,
                    ["CharacterID"] = a.Characters.FirstOrDefault()?.CharacterID ?? 0,
                    ["CharacterSkinID"] = a.Characters.FirstOrDefault()?.SkinID ?? 0,
                    ["Level"] = a.Level,
                    ["Power"] = powers[m.Role],
                    ["GameScore"] = a.RankScore,
                    ["Contribution"] = m.Contribution,
                    ["IsOnline"] = Online.ContainsKey(a.ID),
                    ["JoinTime"] = m.JoinTime,
                    ["IsFriend"] = _account.Friends.Contains(a.Name),
                };
            }).ToArray());
        }

        /// <summary>club|leave: a member leaves (a leader must hand the club on first, as the client tells it).</summary>
        private void ClubLeave(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            Club.Member me = club.Members.First(m => m.AccountID == _account.ID);
            if (me.Role == 3 && club.Members.Count > 1) { ClubError(r, ErrClubRight); return; }
            club.Members.Remove(me);
            club.Logs.Add(new Club.Log { Nickname = _account.NickName, Action = 2 });
            _account.ClubID = 0;
            if (club.Members.Count == 0) _state.Clubs.Remove(club);
        }

        private Club.Member MemberOf(Club club, int accountId) => club?.Members.FirstOrDefault(m => m.AccountID == accountId);

        /// <summary>club|appoint {PlayerID,Role}: a higher role sets a lower member's role below its own; the leader
        /// naming another leader hands the club on and takes that member's former role.</summary>
        private void ClubAppoint(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            Club.Member me = MemberOf(club, _account.ID), target = MemberOf(club, Int(q, "PlayerID") ?? 0);
            int role = Math.Clamp(Int(q, "Role") ?? 0, 0, 3);
            if (target == null) { ClubError(r, ErrClubNotFound); return; }
            if (!MayManage(me, target) || (role >= me.Role && me.Role != 3)) { ClubError(r, ErrClubRight); return; }
            if (role == 3) me.Role = target.Role;
            target.Role = role;
            r["PlayerID"] = target.AccountID;
            r["Role"] = role;
            JsonObject push = Reply("tableclub", "appoint", "");
            push["PlayerID"] = target.AccountID;
            push["Role"] = role;
            PushTo(AccountOf(target.AccountID), push);
        }

        /// <summary>club|kick {PlayerID}: a cadre or higher removes a member of a lower role, who is told.</summary>
        private void ClubKick(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            Club.Member target = MemberOf(club, Int(q, "PlayerID") ?? 0);
            if (target == null) { ClubError(r, ErrClubNotFound); return; }
            if (!MayManage(MemberOf(club, _account.ID), target)) { ClubError(r, ErrClubRight); return; }
            Account kicked = AccountOf(target.AccountID);
            club.Members.Remove(target);
            club.Logs.Add(new Club.Log { Nickname = kicked.NickName, Action = 3 });
            kicked.ClubID = 0;
            r["PlayerID"] = kicked.ID;
            JsonObject push = Reply("tableclub", "kick", "");
            push["PlayerID"] = kicked.ID;
            PushTo(kicked, push);
        }

        /// <summary>club|applylist: the players waiting for the club's review (for a cadre or higher).</summary>
        private void ClubApplyList(JsonObject r)
        {
            Club club = MyClub;
            if (!MayManage(MemberOf(club, _account.ID), null)) { ClubError(r, ErrClubRight); return; }
            r["List"] = new JsonArray(club.Applies.Select(p =>
            {
                Account a = AccountOf(p.Key);
                return (JsonNode)new JsonObject
                {
                    ["PlayerID"] = a.ID, ["Account"] = a.Name, ["NickName"] = a.NickName, ["AvatarUrl"] = "", ["Icon"] = a.Icon,
                    ["IconFrame"] = a.IconFrame, ["Level"] = a.Level, ["GameScore"] = a.RankScore, ["JoinTime"] = p.Value,
                    ["LoginTime"] = p.Value,
                };
            }).ToArray());
        }

        /// <summary>club|applyreview {ApplyID,Accept}: a cadre or higher takes (if the club still may) or refuses an
        /// application; the other members are told (the applicant finds its club when it next asks for clubs to join).</summary>
        private void ClubApplyReview(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            int id = Int(q, "ApplyID") ?? 0;
            bool accept = q["Accept"] is JsonValue v && v.TryGetValue(out bool b) && b;
            if (!MayManage(MemberOf(club, _account.ID), null)) { ClubError(r, ErrClubRight); return; }
            Account applicant = AccountOf(id);
            if (applicant == null || !club.Applies.Remove(id)) { ClubError(r, ErrClubNotFound); return; }
            if (accept)
            {
                int refusal = applicant.ClubID > 0 ? ErrClubJoined : club.Members.Count >= ClubMemberMax ? ErrClubFull : 0;
                if (refusal != 0) { ClubError(r, refusal); return; }
                JoinClub(club, applicant, 0);
            }
            r["ApplyID"] = id;
            r["Accept"] = accept;
            foreach (Club.Member m in club.Members.Where(m => m.AccountID != _account.ID && m.AccountID != id))
            {
                JsonObject push = Reply("tableclub", "applyreview", "");
                push["ApplyID"] = id;
                push["Accept"] = accept;
                PushTo(AccountOf(m.AccountID), push);
            }
        }

        /// <summary>club|recruitset, textset, badgeset: a vice leader or the leader changes how the club recruits, its
        /// texts or its badge.</summary>
        private void ClubSet(JsonObject q, JsonObject r, string what)
        {
            Club club = MyClub;
            Club.Member me = MemberOf(club, _account.ID);
            if (me == null || me.Role < 2) { ClubError(r, ErrClubRight); return; }
            if (what == "recruit")
            {
                club.ScoreThreshold = Int(q, "ScoreThreshold") ?? club.ScoreThreshold;
                club.JoinType = Math.Clamp(Int(q, "JoinType") ?? club.JoinType, 0, 2);
                r["ScoreThreshold"] = club.ScoreThreshold;
                r["JoinType"] = club.JoinType;
            }
            else if (what == "text")
            {
                if (q["Intro"] != null) club.Intro = Str(q, "Intro");
                if (q["Notice"] != null) club.Notice = Str(q, "Notice");
                r["Intro"] = club.Intro;
                r["Notice"] = club.Notice;
            }
            else
            {
                club.BadgeID = Int(q, "BadgeID") ?? club.BadgeID;
                r["BadgeID"] = club.BadgeID;
            }
        }

        /// <summary>club|loglist: who joined, left or was kicked (kept 7 days: guessed).</summary>
        private void ClubLogList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long since = Program.NowMs() - 7 * DayMs;
            r["List"] = new JsonArray(club.Logs.Where(l => l.Time >= since).OrderByDescending(l => l.Time)
                .Select(l => (JsonNode)new JsonObject { ["Nickname"] = l.Nickname, ["Action"] = l.Action, ["Time"] = l.Time }).ToArray());
            r["KeepDays"] = 7;
        }

        /// <summary>The chat row the client reads, with the sender's name and role as they are now.</summary>
        private JsonObject ChatEntry(Club club, Club.Chat chat, JsonObject into)
        {
            Account sender = AccountOf(chat.PlayerID);
            into["MsgID"] = chat.MsgID;
            into["PlayerID"] = chat.PlayerID;
            into["Nickname"] = sender?.NickName ?? "";
            into["Avatar"] = "";
            into["Role"] = MemberOf(club, chat.PlayerID)?.Role ?? 0;
            into["MsgType"] = chat.MsgType;
            into["Content"] = chat.Content;
            into["Time"] = chat.Time;
            return into;
        }

        /// <summary>club|chathistory: the club's last 100 messages.</summary>
        private void ClubChatHistory(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["List"] = new JsonArray(club.Chats.Skip(Math.Max(0, club.Chats.Count - 100)).Select(c => (JsonNode)ChatEntry(club, c, new JsonObject())).ToArray());
        }

        /// <summary>club|chatsend {MsgType,Content}: kept in the club and pushed to the other members (tableclub|chatsend).</summary>
        private void ClubChatSend(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            string content = Str(q, "Content");
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            if (content.Length == 0) { ClubError(r, ErrClubName); return; }
            var chat = new Club.Chat { MsgID = club.Chats.Select(c => c.MsgID).DefaultIfEmpty().Max() + 1, PlayerID = _account.ID, MsgType = Int(q, "MsgType") ?? 1, Content = content };
            club.Chats.Add(chat);
            ChatEntry(club, chat, r);
            foreach (Club.Member m in club.Members.Where(m => m.AccountID != _account.ID))
                PushTo(AccountOf(m.AccountID), ChatEntry(club, chat, Reply("tableclub", "chatsend", "")));
        }

        /// <summary>The week a club's plan runs in: whole weeks since the Unix epoch's Thursday, as a number.</summary>
        private static long WeekID(long ms) => ms / (7 * DayMs);

        /// <summary>The club level its experience reaches (ClubUpLvs EXP_TOTAL), and that level's row after it.</summary>
        private (int Level, long Next) ClubLevel(Club club)
        {
            var rows = _state.Spec.Settings("ClubUpLvs").OrderBy(r => (int?)r["CLUB_LEVEL"] ?? 0).ToList();
            int level = rows.Where(r => ((long?)r["EXP_TOTAL"] ?? 0) <= club.Exp).Select(r => (int?)r["CLUB_LEVEL"] ?? 1).DefaultIfEmpty(1).Max();
            long next = rows.Where(r => ((int?)r["CLUB_LEVEL"] ?? 0) == level + 1).Select(r => (long?)r["EXP_TOTAL"] ?? 0).FirstOrDefault();
            return (level, next);
        }

        /// <summary>club|levelinfo: the club's level and experience, and each level of ClubUpLvs, reached or not.</summary>
        private void ClubLevelInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (level, next) = ClubLevel(club);
            r["Level"] = level;
            r["Exp"] = club.Exp;
            r["ExpNext"] = next;
            r["List"] = new JsonArray(_state.Spec.Settings("ClubUpLvs").Select(row => (JsonNode)new JsonObject
            {
                ["Level"] = (int?)row["CLUB_LEVEL"] ?? 0,
                ["DescMsgID"] = (int?)row["SUBTITLE_MSG_ID"] ?? 0,
                ["Unlocked"] = ((int?)row["CLUB_LEVEL"] ?? 0) <= level,
            }).ToArray());
        }

        /// <summary>The dispatch directions the server offers (data/server/ClubDispatches), with the club-coin prize
        /// of ClubPrizes' DISPATCH_COIN group.</summary>
        private JsonArray DispatchDirections()
        {
            int coinPrize = _state.Spec.Settings("ClubPrizes").Where(p => (string)p["REWARD_GROUP"] == "DISPATCH_COIN")
                .Select(p => (int?)p["PRIZE_ID"] ?? 0).FirstOrDefault();
            return new JsonArray(_state.Spec.Settings("ClubDispatches").Select(d => (JsonNode)new JsonObject
            {
                ["Direction"] = (string)d["DIRECTION"] ?? "",
                ["ResourceType"] = (int?)d["RESOURCE_TYPE"] ?? 0,
                ["ResourceAmount"] = (long?)d["RESOURCE_AMOUNT"] ?? 0,
                ["DurationMs"] = (long?)d["DURATION_MS"] ?? 0,
                ["Awards"] = PrizeAwards(coinPrize),
                ["Recommended"] = false,
            }).ToArray());
        }

        /// <summary>A Prizes row as awards, without granting it.</summary>
        private JsonArray PrizeAwards(int prizeId)
        {
            JsonObject prize = _state.Spec.Settings("Prizes").FirstOrDefault(p => (int?)p["PRIZE_ID"] == prizeId);
            return new JsonArray((prize?["PRIZE_SETTING"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => (JsonNode)new JsonObject
            {
                ["PrizeType"] = (string)i["PRIZE_TYPE"] ?? "", ["TargetID"] = (string)i["TARGET_ID"] ?? "0", ["Amount"] = (long?)i["QUANTITY"] ?? 0,
            }).ToArray());
        }

        /// <summary>The account's dispatch slot: idle, running until its end, or done.</summary>
        private JsonObject DispatchSlot()
        {
            Account.DispatchSlot d = _account.Dispatch;
            int state = d.Direction.Length == 0 ? 0 : Program.NowMs() < d.EndTime ? 1 : 2;
            return new JsonObject { ["State"] = state, ["Direction"] = d.Direction, ["CharacterID"] = d.CharacterID, ["StartTime"] = d.StartTime, ["EndTime"] = d.EndTime };
        }

        private void ClubValues(Club club, JsonObject r)
        {
            r["ClubFund"] = club.Fund;
            r["ClubExp"] = club.Exp;
            r["TrainValue"] = club.Train;
            r["TrainBonus"] = 0;
        }

        /// <summary>club|dispatchinfo: the directions, the player's slot and the club's values.</summary>
        private void ClubDispatchInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrDispatchNoClub); return; }
            r["WeekID"] = WeekID(Program.NowMs());
            r["ServerNow"] = Program.NowMs();
            r["Slot"] = DispatchSlot();
            r["DirList"] = DispatchDirections();
            r["RecommendDirection"] = club.RecommendDirection;
            r["CanSetRecommend"] = MemberOf(club, _account.ID).Role >= 2;
            ClubValues(club, r);
            r["TrainNextValue"] = 0;
            r["ClaimedCount"] = _account.Dispatch.Claimed;
        }

        /// <summary>club|dispatchstart {Direction,CharacterID}: an owned character goes out one direction while the slot is
        /// free.</summary>
        private void ClubDispatchStart(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            string direction = Str(q, "Direction");
            int character = Int(q, "CharacterID") ?? 0;
            JsonObject dir = _state.Spec.Settings("ClubDispatches").FirstOrDefault(d => (string)d["DIRECTION"] == direction);
            if (club == null) { ClubError(r, ErrDispatchNoClub); return; }
            if (dir == null || _account.Characters.All(c => c.CharacterID != character)) { ClubError(r, ErrDispatchBad); return; }
            if (_account.Dispatch.Direction.Length > 0) { ClubError(r, ErrDispatchBusy); return; }
            long now = Program.NowMs();
            _account.Dispatch = new Account.DispatchSlot
            {
                Direction = direction, CharacterID = character, StartTime = now, EndTime = now + ((long?)dir["DURATION_MS"] ?? 0), Claimed = _account.Dispatch.Claimed,
            };
            r["Direction"] = direction;
            r["CharacterID"] = character;
            r["Slot"] = DispatchSlot();
        }

        /// <summary>club|dispatchrecommend {Direction}: a vice leader or the leader recommends a direction to the club (an
        /// empty one withdraws it); the other members are told.</summary>
        private void ClubDispatchRecommend(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            string direction = Str(q, "Direction");
            int place = _state.Spec.Settings("ClubDispatches").ToList().FindIndex(d => (string)d["DIRECTION"] == direction) + 1;
            if (club == null) { ClubError(r, ErrDispatchNoClub); return; }
            if (MemberOf(club, _account.ID).Role < 2) { ClubError(r, ErrClubRight); return; }
            if (place == 0 && direction.Length > 0) { ClubError(r, ErrDispatchBad); return; }
            club.RecommendDirection = place;
            r["Direction"] = place;
            NotifyClub(club, 18, place, direction);
        }

        /// <summary>club|dispatchclaim: a finished dispatch adds its resource to the club (fund, experience or training)
        /// and gives the player the club-coin prize; the slot is free again.</summary>
        private void ClubDispatchClaim(JsonObject r)
        {
            Club club = MyClub;
            Account.DispatchSlot d = _account.Dispatch;
            if (club == null) { ClubError(r, ErrDispatchNoClub); return; }
            if (d.Direction.Length == 0 || Program.NowMs() < d.EndTime) { ClubError(r, ErrDispatchBusy); return; }
            JsonObject dir = _state.Spec.Settings("ClubDispatches").First(x => (string)x["DIRECTION"] == d.Direction);
            int type = (int?)dir["RESOURCE_TYPE"] ?? 0;
            long amount = (long?)dir["RESOURCE_AMOUNT"] ?? 0;
            int level = ClubLevel(club).Level;
            if (type == 1) club.Fund += amount;
            else if (type == 2) club.Exp += amount;
            else club.Train += amount;
            MemberOf(club, _account.ID).Contribution += amount;
            // Experience that reaches a new level (ClubUpLvs) is told to the other members (ClubLevelUp).
            if (ClubLevel(club).Level > level) NotifyClub(club, 3, ClubLevel(club).Level, "");
            r["Direction"] = d.Direction;
            r["CharacterID"] = d.CharacterID;
            r["Awards"] = GrantPrize(_state.Spec.Settings("ClubPrizes").Where(p => (string)p["REWARD_GROUP"] == "DISPATCH_COIN")
                .Select(p => (int?)p["PRIZE_ID"] ?? 0).FirstOrDefault());
            // Every EXCHANGE_R_PER_DISPATCH-th claim (the client's 3: the dispatch screen's voucher progress) brings an R
            // exchange voucher (one: guessed).
            if ((d.Claimed + 1) % ExchangeRPerDispatch == 0)
            {
                Grant("ClubSkillExchangeVoucher", "1", 1);
                ((JsonArray)r["Awards"]).Add(new JsonObject { ["PrizeType"] = "ClubSkillExchangeVoucher", ["TargetID"] = "1", ["Amount"] = 1 });
            }
            r["ResourceType"] = type;
            r["ResourceAmount"] = amount;
            ClubValues(club, r);
            _account.Dispatch = new Account.DispatchSlot { Claimed = d.Claimed + 1 };
            r["Slot"] = DispatchSlot();
        }

        private const int ExchangeRPerDispatch = 3;

        /// <summary>The club coin a member holds (the club shop's currency).</summary>
        private long ClubCoin => Amount("ClubMedal", "0");

        /// <summary>The club shop's shelves: the Stores rows of the club shop screen, with what this player bought.</summary>
        private IEnumerable<JsonObject> ClubShelves() =>
            _state.Spec.Settings("Stores").Where(s => (string)s["PURCHASE_LOCATION"] == "社團商店介面" && ((int?)s["ON_SALE"] ?? 1) != 0);

        /// <summary>club|shoplist: the shelves, their price in club coin and the purchases left.</summary>
        private void ClubShopList(JsonObject r)
        {
            if (MyClub == null) { ClubError(r, ErrClubNotFound); return; }
            r["SkinCoin"] = ClubCoin;
            r["ServerNow"] = Program.NowMs();
            r["FixedSlot"] = ClubShelves().Count();
            r["RotateSlot"] = 0;
            r["List"] = new JsonArray(ClubShelves().Select(s =>
            {
                int id = (int?)s["STORE_ID"] ?? 0, limit = (int?)s["PURCHASE_COUNT"] ?? 0;
                _account.StoreBought.TryGetValue(id, out int bought);
                return (JsonNode)new JsonObject
                {
                    ["ShelfID"] = id, ["SlotType"] = 1, ["Price"] = (long?)s["ITEM_PRICE"] ?? 0, ["PrizeID"] = (int?)s["PRIZE_ID"] ?? 0,
                    ["LimitTotal"] = limit, ["LimitCount"] = limit > 0 ? limit - bought : -1, ["LimitMax"] = limit, ["Bought"] = limit > 0 && bought >= limit,
                    ["ItemType"] = (string)s["ITEM_TYPE"] ?? "",
                };
            }).ToArray());
        }

        /// <summary>club|shopbuy {ShelfID,Count}: the shelf's prize for its price in club coin, within its limit.</summary>
        private void ClubShopBuy(JsonObject q, JsonObject r)
        {
            int id = Int(q, "ShelfID") ?? 0, count = Math.Max(1, Int(q, "Count") ?? 1);
            JsonObject shelf = ClubShelves().FirstOrDefault(s => (int?)s["STORE_ID"] == id);
            if (MyClub == null || shelf == null) { ClubError(r, ErrClubNotFound); return; }
            int limit = (int?)shelf["PURCHASE_COUNT"] ?? 0;
            _account.StoreBought.TryGetValue(id, out int bought);
            long price = ((long?)shelf["ITEM_PRICE"] ?? 0) * count;
            if (limit > 0 && bought + count > limit) { ClubError(r, ErrShopSoldOut); return; }
            if (ClubCoin < price) { ClubError(r, ErrShopCoin); return; }
            Grant("ClubMedal", "0", -price);
            _account.StoreBought[id] = bought + count;
            var awards = new JsonArray();
            for (int i = 0; i < count; i++)
                foreach (JsonNode a in GrantPrize((int?)shelf["PRIZE_ID"] ?? 0)) awards.Add(a.DeepClone());
            r["ShelfID"] = id;
            r["Amount"] = count;
            r["Price"] = price;
            r["SkinCoin"] = ClubCoin;
            r["BoughtCount"] = bought + count;
            r["Awards"] = awards;
        }

        /// <summary>club|planlist: the plan levels (ClubPlanUpLvs) up to the club's, the one bought this week and the fund.</summary>
        private void ClubPlanList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long week = WeekID(Program.NowMs());
            bool bought = club.PlanWeek == week;
            r["WeekID"] = week;
            r["ServerNow"] = Program.NowMs();
            r["ResetTime"] = (week + 1) * 7 * DayMs;
            r["ClubFund"] = club.Fund;
            r["PlanLevel"] = club.PlanLevel;
            r["SelectedPlanLevel"] = bought ? club.PlanBought : 0;
            r["CanManage"] = MemberOf(club, _account.ID).Role >= 2;
            r["ActivateTime"] = bought ? club.PlanActivateTime : 0;
            r["ActivatorName"] = bought ? club.PlanActivator : "";
            r["List"] = new JsonArray(_state.Spec.Settings("ClubPlanUpLvs").Select(p => (JsonNode)new JsonObject
            {
                ["PlanLevel"] = (int?)p["CLUB_PLAN_LEVEL"] ?? 0,
                ["PlanCost"] = (long?)p["PLAN_COST"] ?? 0,
                ["PlanPrizeID"] = (int?)p["PLAN_PRIZE_ID"] ?? 0,
                ["Unlocked"] = ((int?)p["CLUB_PLAN_LEVEL"] ?? 0) <= club.PlanLevel,
                ["Selected"] = bought && club.PlanBought == ((int?)p["CLUB_PLAN_LEVEL"] ?? 0),
            }).ToArray());
        }

        private JsonObject PlanRow(int level) => _state.Spec.Settings("ClubPlanUpLvs").FirstOrDefault(p => (int?)p["CLUB_PLAN_LEVEL"] == level);

        /// <summary>club|planbuy {PlanLevel}: a vice leader or the leader spends the fund on one unlocked plan a week.</summary>
        private void ClubPlanBuy(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            int level = Int(q, "PlanLevel") ?? 0;
            JsonObject row = PlanRow(level);
            if (club == null || row == null || level > club.PlanLevel) { ClubError(r, ErrClubNotFound); return; }
            if (MemberOf(club, _account.ID).Role < 2) { ClubError(r, ErrClubRight); return; }
            long week = WeekID(Program.NowMs()), cost = (long?)row["PLAN_COST"] ?? 0;
            if (club.PlanWeek == week || club.Fund < cost) { ClubError(r, ErrPlanFund); return; }
            club.Fund -= cost;
            SpendOnConstruction(club, cost);
            (club.PrevPlanWeek, club.PrevPlanBought, club.PrevPlanActivateTime) = (club.PlanWeek, club.PlanBought, club.PlanActivateTime);
            club.PlanWeek = week;
            club.PlanBought = level;
            club.PlanActivator = _account.NickName;
            club.PlanActivateTime = Program.NowMs();
            r["WeekID"] = week;
            r["PlanPrizeID"] = (int?)row["PLAN_PRIZE_ID"] ?? 0;
            r["ClubFund"] = club.Fund;
        }

        /// <summary>club|planuplv: a vice leader or the leader raises the plan level for the next row's PLAN_UPGRADE_COST
        /// (the cost of reaching that level), up to the club level the next row asks.</summary>
        private void ClubPlanUpLv(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            if (MemberOf(club, _account.ID).Role < 2) { ClubError(r, ErrClubRight); return; }
            JsonObject next = PlanRow(club.PlanLevel + 1);
            if (PlanUpLvRefusal(club, ClubLevel(club).Level, next) != 0) { ClubError(r, ErrPlanFund); return; }
            long cost = (long?)next["PLAN_UPGRADE_COST"] ?? 0;
            club.Fund -= cost;
            SpendOnConstruction(club, cost);
            club.PlanLevel++;
            r["PlanLevel"] = club.PlanLevel;
            r["ClubFund"] = club.Fund;
            NotifyClub(club, 12, club.PlanLevel, "");
        }

        /// <summary>Why club|planuplv is refused (0: it is not): no next plan row, a club level below its CLUB_LEVEL or a
        /// fund below its PLAN_UPGRADE_COST.</summary>
        public static int PlanUpLvRefusal(Club club, int clubLevel, JsonObject next) =>
            next == null || clubLevel < ((int?)next["CLUB_LEVEL"] ?? 0) || club.Fund < ((long?)next["PLAN_UPGRADE_COST"] ?? 0) ? ErrPlanFund : 0;

        /// <summary>club|planactivation: the plan records; the server keeps the club's latest plan bought.</summary>
        private void ClubPlanRecord(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            JsonObject row = PlanRow(club.PlanBought);
            r["Records"] = row == null ? new JsonArray() : new JsonArray(new JsonObject
            {
                ["WeekID"] = club.PlanWeek, ["PlanLevel"] = club.PlanBought, ["PlanPrizeID"] = (int?)row["PLAN_PRIZE_ID"] ?? 0,
                ["PlanActivateTime"] = club.PlanActivateTime, ["PlanActivatorName"] = club.PlanActivator,
            });
        }

        private static void SpendOnConstruction(Club club, long cost)
        {
            long week = WeekID(Program.NowMs());
            if (club.CostWeek != week) (club.PrevCostWeek, club.PrevWeekCost, club.CostWeek, club.WeekCost) = (club.CostWeek, club.WeekCost, week, 0);
            club.WeekCost += cost;
        }

        /// <summary>This week's evaluation of a club: four parts of 25 points, each its share of a goal (guessed: 500
        /// experience, 100 fund spent on construction, every member's days in the club this week entered, every member
        /// in an exchange completed this week), graded by its share of the most in thousandths (the EVAL_WEIGHTS add up to
        /// 1000) against the S, A, B and C minimums (EVAL_GRADE_MIN), else D.</summary>
        public static JsonObject Evaluation(Club club, long now, List<int> gradeMin)
        {
            long weekStart = WeekID(now) * 7 * DayMs;
            var week = Enumerable.Range(0, 7).Select(d => DateTimeOffset.FromUnixTimeMilliseconds(weekStart + d * DayMs).UtcDateTime.ToString("yyyyMMdd")).ToList();
            long memberDays = club.Members.Sum(m => Math.Clamp((now - Math.Max(m.JoinTime, weekStart)) / DayMs + 1, 1, 7));
            long activeDays = club.Members.Sum(m => (long)(club.ActiveDays.TryGetValue(m.AccountID, out var d) ? d.Count(week.Contains) : 0));
            long cost = club.CostWeek == WeekID(now) ? club.WeekCost : club.PrevCostWeek == WeekID(now) ? club.PrevWeekCost : 0;
            var trades = club.Exchanges.Where(o => o.Status == "completed" && WeekID(o.DoneTime) == WeekID(now)).ToList();
            int traders = trades.SelectMany(o => new[] { o.OwnerID, o.TakerID }).Distinct().Count(id => club.Members.Any(m => m.AccountID == id));
            (string Name, double Num, double Den)[] parts = { ("Exp", club.Exp, 500), ("Construction", cost, 100), ("Attendance", activeDays, memberDays), ("Exchange", traders, club.Members.Count) };
            var list = new JsonArray();
            double total = 0;
            foreach (var (name, num, den) in parts)
            {
                double score = den <= 0 ? 0 : Math.Round(Math.Min(1, num / den) * 25, 1);
                total += score;
                list.Add(new JsonObject { ["Numerator"] = num, ["Denominator"] = den, ["Score"] = score, ["MaxScore"] = 25, ["Name"] = name });
            }
            return new JsonObject
            {
                ["TotalScore"] = total,
                ["HasMemberDays"] = memberDays > 0,
                ["Input"] = new JsonObject { ["Exp"] = club.Exp, ["ConstructionCost"] = cost, ["MemberDays"] = memberDays, ["ActiveMemberDays"] = activeDays, ["ActiveMembers"] = club.ActiveDays.Count(p => p.Value.Any(week.Contains)), ["ExchangeMembers"] = traders, ["ExchangeCount"] = trades.Count },
                ["Parts"] = list,
                ["Grade"] = new[] { "S", "A", "B", "C" }.Zip(gradeMin).Where(g => total * 10 >= g.Second).Select(g => g.First).FirstOrDefault() ?? "D",
            };
        }

        /// <summary>A club's evaluation of the week of that time, graded by the spec's EVAL_GRADE_MIN.</summary>
        private JsonObject EvaluationOf(Club club, long now) => Evaluation(club, now, SpecData.Ints(ClubSetting("EVAL_GRADE_MIN")));

        /// <summary>The clubs ranked by the evaluation score of the week of that time.</summary>
        private List<(Club Club, double Score)> EvaluationRanking(long now) =>
            _state.Clubs.Select(c => (c, (double)EvaluationOf(c, now)["TotalScore"])).OrderByDescending(x => x.Item2).ToList();

        /// <summary>club|evaluationinfo: this week's evaluation of the player's club, with its rank.</summary>
        private void ClubEvaluationInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long now = Program.NowMs(), week = WeekID(now);
            var ranking = EvaluationRanking(now);
            string today = DateTime.UtcNow.ToString("yyyyMMdd");
            r["ClubEvaluationInfo"] = new JsonArray(new JsonObject
            {
                ["WeekID"] = week, ["ServerNow"] = now, ["WeekEnd"] = (week + 1) * 7 * DayMs, ["IsFinal"] = false,
                ["ActiveDays"] = club.ActiveDays.TryGetValue(_account.ID, out var days) ? days.Count : 0,
                ["ActiveToday"] = days?.Contains(today) ?? false, ["ExchangedThisWeek"] = club.Exchanges.Any(o => o.Status == "completed" && WeekID(o.DoneTime) == week && (o.OwnerID == _account.ID || o.TakerID == _account.ID)),
                ["Rank"] = ranking.FindIndex(x => x.Club == club) + 1, ["ClubTotal"] = ranking.Count, ["Claimed"] = false,
                ["Evaluation"] = EvaluationOf(club, now),
            });
        }

        /// <summary>club|evaluationrank: every club by this week's score.</summary>
        private void ClubEvaluationRank(JsonObject r)
        {
            long now = Program.NowMs();
            var ranking = EvaluationRanking(now);
            int mine = ranking.FindIndex(x => x.Club == MyClub);
            r["MyRank"] = mine + 1;
            r["MyTotalScore"] = mine >= 0 ? ranking[mine].Score : 0;
            r["ClubTotal"] = ranking.Count;
            r["List"] = new JsonArray(ranking.Select((x, i) => (JsonNode)new JsonObject
            {
                ["Rank"] = i + 1, ["ClubID"] = x.Club.ClubID, ["BadgeID"] = x.Club.BadgeID, ["Level"] = ClubLevel(x.Club).Level,
                ["TotalScore"] = x.Score, ["Percent"] = (i + 1) * 100 / ranking.Count, ["Name"] = x.Club.Name, ["Grade"] = (string)EvaluationOf(x.Club, now)["Grade"],
            }).ToArray());
        }

        /// <summary>club|disband: the leader of a club it alone is left in ends it (the client asks only then).</summary>
        private void ClubDisband(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            if (club.Members.Count > 1 || club.Leader?.AccountID != _account.ID) { ClubError(r, ErrClubRight); return; }
            _state.Clubs.Remove(club);
            _account.ClubID = 0;
            r["DisbandAt"] = Program.NowMs();
        }

        /// <summary>tableclub|notify {Type,ClubID,IntVal,StrVal,Time} to the club's members (those the filter picks),
        /// other than this player.</summary>
        private void NotifyClub(Club club, int type, long intVal, string strVal, Func<Club.Member, bool> to = null)
        {
            foreach (Club.Member m in club.Members.Where(m => m.AccountID != _account.ID && (to == null || to(m))))
            {
                JsonObject packet = Reply("tableclub", "notify", "");
                packet["Type"] = type;
                packet["ClubID"] = club.ClubID;
                packet["IntVal"] = intVal;
                packet["StrVal"] = strVal;
                packet["Time"] = Program.NowMs();
                PushTo(AccountOf(m.AccountID), packet);
            }
        }
    }
}
