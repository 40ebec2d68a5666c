// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>Battle reports members shared into the club's news, oldest first.</summary>
        public List<Report> Reports = new List<Report>();

        public class Report
        {
            public int SharePlayerID;
            public long ShareTime = Program.NowMs();
            public Account.BattleRecord Record = new Account.BattleRecord();
        }
    }

    /// <summary>
    /// Part of the game server stand-in: battle-report sharing. A member shares one of its own battle records
    /// (club|reportshare) into the club's news; the others get it pushed (tableclub|reportshare) and all see the
    /// club's shared reports (club|reportlist).
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The client's own code for a report the club has already.</summary>
        public const int ErrReportShared = 420305;
        /// <summary>The reports a club keeps (guessed).</summary>
        private const int KeptReports = 50;

        /// <summary>Why the member may not share that round, or 0: a club, a record of its own, not shared yet.</summary>
        public static int ReportShareRefusal(Club club, Account account, long roundId)
        {
            if (club == null || account.BattleRecords.All(b => b.RoundID != roundId)) return ErrClubNotFound;
            if (club.Reports.Any(x => x.Record.RoundID == roundId)) return ErrReportShared;
            return 0;
        }

        private JsonObject ReportEntry(Club club, Club.Report report) => new JsonObject
        {
            ["RoundID"] = report.Record.RoundID, ["SharePlayerID"] = report.SharePlayerID, ["StartTime"] = report.Record.StartTime,
            ["ResultTime"] = report.Record.ResultTime, ["ShareTime"] = report.ShareTime,
            ["Players"] = new JsonArray(report.Record.Players.Select(p => (JsonNode)new JsonObject
            {
                ["PlayerID"] = p.PlayerID, ["Account"] = p.Account, ["NickName"] = p.NickName, ["PlayerRole"] = MemberOf(club, p.PlayerID)?.Role ?? 0,
                ["CharacterID"] = p.CharacterID, ["CharacterSkinID"] = p.CharacterSkinID, ["CharacterScore"] = p.CharacterScore, ["ResultType"] = p.ResultType,
            }).ToArray()),
        };

        /// <summary>club|reportlist: the club's shared reports, newest first.</summary>
        private void ClubReportList(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["List"] = new JsonArray(Enumerable.Reverse(club.Reports).Select(x => (JsonNode)ReportEntry(club, x)).ToArray());
        }

        /// <summary>club|reportshare {RoundID}: one of the member's records goes into the club's news; the others are told.</summary>
        private void ClubReportShare(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            long roundId = Int(q, "RoundID") ?? 0;
            r["RoundID"] = roundId;
            int refusal = ReportShareRefusal(club, _account, roundId);
            if (refusal != 0) { ClubError(r, refusal); return; }
            Account.BattleRecord record = _account.BattleRecords.First(b => b.RoundID == roundId);
            // The club keeps the record's players, not its replay (the replay stays the sharer's: battlereview|detail).
            var report = new Club.Report
            {
                SharePlayerID = _account.ID,
                Record = new Account.BattleRecord { RoundID = record.RoundID, StartTime = record.StartTime, ResultTime = record.ResultTime, Players = record.Players },
            };
            club.Reports.Add(report);
            if (club.Reports.Count > KeptReports) club.Reports.RemoveAt(0);
            r["IsOk"] = true;
            foreach (Club.Member m in club.Members.Where(m => m.AccountID != _account.ID))
            {
                JsonObject push = Reply("tableclub", "reportshare", "");
                push["List"] = new JsonArray(ReportEntry(club, report));
                PushTo(AccountOf(m.AccountID), push);
            }
        }
    }
}
