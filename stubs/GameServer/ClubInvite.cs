// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>Players a manager invited to the club, waiting for their answer.</summary>
        public List<Invitation> Invites = new List<Invitation>();

        public class Invitation
        {
            public int AccountID;
            public int InviterID;
            public long Time = Program.NowMs();
        }
    }

    /// <summary>
    /// Part of the game server stand-in: club invites. A cadre or higher finds a player by account or nickname
    /// (club|invitesearch) and invites it (club|invite); the player is told (clubgroup|invitenotify), sees the club's
    /// invites (clubgroup|invitelist) and takes or declines one (clubgroup|invitereply).
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The client's own codes: the invite is gone, no such player.</summary>
        public const int ErrInviteMissing = 420207, ErrInvitePlayer = 420208;
        /// <summary>How long an invite waits for its answer (guessed: a day).</summary>
        public const long InviteLifeMs = DayMs;

        private static Club.Invitation LiveInvite(Club club, int accountId, long now) =>
            club?.Invites.FirstOrDefault(i => i.AccountID == accountId && now - i.Time < InviteLifeMs);

        /// <summary>Why this member may not invite that player, or 0: a cadre or higher, a player with no club, room left.</summary>
        public static int InviteRefusal(Club club, Club.Member inviter, Account target)
        {
            if (club == null) return ErrClubNotFound;
            if (!MayManage(inviter, null)) return ErrClubRight;
            if (target == null) return ErrInvitePlayer;
            if (target.ClubID > 0) return ErrClubJoined;
            if (club.Members.Count >= ClubMemberMax) return ErrClubFull;
            return 0;
        }

        /// <summary>Why the player may not take the club's invite, or 0: a live invite, no club yet, room left.</summary>
        public static int InviteReplyRefusal(Club club, Account account, long now)
        {
            if (LiveInvite(club, account.ID, now) == null) return ErrInviteMissing;
            if (account.ClubID > 0) return ErrClubJoined;
            if (club.Members.Count >= ClubMemberMax) return ErrClubFull;
            return 0;
        }

        private Account FindPlayer(string account, string nickname) => _state.Accounts.FirstOrDefault(a => a.ID != _account.ID
            && (account.Length > 0 ? a.Name == account : nickname.Length > 0 && a.NickName == nickname));

        /// <summary>club|invitesearch {PlayerAccount,PlayerNickname}: the player, whether it has a club and is invited already.</summary>
        private void ClubInviteSearch(JsonObject q, JsonObject r)
        {
            Account target = FindPlayer(Str(q, "PlayerAccount").Trim(), Str(q, "PlayerNickname").Trim());
            r["PlayerAccount"] = target?.Name ?? Str(q, "PlayerAccount");
            if (target == null) { ClubError(r, ErrInvitePlayer); return; }
            r["Info"] = new JsonObject
            {
                ["PlayerID"] = target.ID, ["Account"] = target.Name, ["NickName"] = target.NickName, ["AvatarUrl"] = "", ["Icon"] = target.Icon,
                ["IconFrame"] = target.IconFrame, ["Level"] = target.Level, ["GameScore"] = target.RankScore,
            };
            r["HasClub"] = target.ClubID > 0;
            r["Invited"] = LiveInvite(MyClub, target.ID, Program.NowMs()) != null;
        }

        /// <summary>club|invite {PlayerAccount}: a player who applied to the club joins at once; else it is invited and told.</summary>
        private void ClubInvite(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            Account target = FindPlayer(Str(q, "PlayerAccount").Trim(), "");
            r["PlayerAccount"] = Str(q, "PlayerAccount");
            int refusal = InviteRefusal(club, MemberOf(club, _account.ID), target);
            if (refusal != 0) { ClubError(r, refusal); return; }
            r["Joined"] = club.Applies.ContainsKey(target.ID);
            if (club.Applies.ContainsKey(target.ID))
            {
                JoinClub(club, target, 0);
                return;
            }
            club.Invites.RemoveAll(i => i.AccountID == target.ID);
            club.Invites.Add(new Club.Invitation { AccountID = target.ID, InviterID = _account.ID });
            JsonObject push = Reply("clubgroup", "invitenotify", "");
            push["ClubID"] = club.ClubID;
            push["InviterID"] = _account.ID;
            push["InviterAccount"] = _account.Name;
            PushTo(target, push);
        }

        /// <summary>clubgroup|invitelist: the clubs whose invites to this player still wait.</summary>
        private void ClubInviteList(JsonObject r)
        {
            long now = Program.NowMs();
            r["List"] = new JsonArray(_state.Clubs.Select(c => (Club: c, Invite: LiveInvite(c, _account.ID, now))).Where(x => x.Invite != null).Select(x =>
            {
                JsonObject entry = ClubEntry(x.Club);
                entry["InviterID"] = x.Invite.InviterID;
                entry["InviterAccount"] = AccountOf(x.Invite.InviterID)?.Name ?? "";
                entry["InviteTime"] = x.Invite.Time;
                entry["ExpireTime"] = x.Invite.Time + InviteLifeMs;
                return (JsonNode)entry;
            }).ToArray());
        }

        /// <summary>clubgroup|invitereply {ClubID,Accept}: the invite is used up; taken, the player joins the club.</summary>
        private void ClubInviteReply(JsonObject q, JsonObject r)
        {
            Club club = _state.Clubs.FirstOrDefault(c => c.ClubID == (Int(q, "ClubID") ?? 0));
            bool accept = q["Accept"] is JsonValue v && v.TryGetValue(out bool b) && b;
            r["ClubID"] = club?.ClubID ?? 0;
            r["Accept"] = accept;
            int refusal = club == null ? ErrClubNotFound : InviteReplyRefusal(club, _account, Program.NowMs());
            if (refusal != 0 && (accept || refusal == ErrInviteMissing)) { ClubError(r, refusal); return; }
            club.Invites.RemoveAll(i => i.AccountID == _account.ID);
            r["Joined"] = accept;
            if (accept) JoinClub(club, _account, 0);
        }
    }
}
