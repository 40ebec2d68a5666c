// Server stand-in (no counterpart in the client): the week boss's prizes (K8). A past week's club rank (its clubs by
// their members' damage to that week's boss) earns each member with BOSS_RANK_MIN_RUNS runs in it the rank's prize
// (ClubSetting BOSS_RANK_CLUB_TOP_PRIZE_ID by rank, past them BOSS_RANK_CLUB_JOIN_PRIZE_ID); the member's own damage
// of a past week earns the MILESTONE prize of each MILESTONE_D tier it reached. The ids are ClubPrizes rows; a prize is
// taken once into the account (Account.WeekBossPrizes).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>The runs of the last week with runs before BossWeek (kept when a new week starts).</summary>
        public List<BossRun> PrevWeekBossRuns = new List<BossRun>();
    }

    public partial class GameSocket
    {
        private static List<Club.BossRun> RunsOfWeek(Club club, long week) =>
            club.WeekBossRuns.Concat(club.PrevWeekBossRuns).Where(x => WeekID(x.StartTime) == week).ToList();

        /// <summary>The past weeks the club ran at its boss in.</summary>
        private static List<long> PastBossWeeks(Club club) =>
            club.WeekBossRuns.Concat(club.PrevWeekBossRuns).Select(x => WeekID(x.StartTime)).Where(w => w < WeekNow).Distinct().OrderBy(w => w).ToList();

        /// <summary>The member's club rank prize records: one a past week, IsDone once the member ran enough in it.</summary>
        private List<JsonObject> WeekRankPrizeRecords(Club club)
        {
            var top = SpecData.Ints(ClubSetting("BOSS_RANK_CLUB_TOP_PRIZE_ID"));
            return PastBossWeeks(club).Select(week =>
            {
                List<Club> ranking = _state.Clubs.Where(c => RunsOfWeek(c, week).Count > 0)
                    .OrderByDescending(c => RunsOfWeek(c, week).Sum(x => x.Damage)).ThenBy(c => c.ClubID).ToList();
                int rank = ranking.IndexOf(club) + 1;
                return new JsonObject
                {
                    ["WeekID"] = week, ["ClubID"] = club.ClubID, ["Rank"] = rank,
                    ["PrizeID"] = rank <= top.Count ? top[rank - 1] : (int)ClubSetting("BOSS_RANK_CLUB_JOIN_PRIZE_ID"),
                    ["IsDone"] = RunsOfWeek(club, week).Count(x => x.AccountID == _account.ID) >= (int)ClubSetting("BOSS_RANK_MIN_RUNS"),
                    ["IsGeted"] = _account.WeekBossPrizes.Contains($"rank:{week}"),
                };
            }).ToList();
        }

        /// <summary>The member's milestone records: a past week it ran in, with each MILESTONE_D tier's prize.</summary>
        private List<JsonObject> WeekMilestoneRecords(Club club)
        {
            const long Week = 7 * 86400000L;
            var targets = ClubSetting("MILESTONE_D").AsArray().Select(x => (double)x).ToList();
            return PastBossWeeks(club).Select(week => (week, damage: RunsOfWeek(club, week).Where(x => x.AccountID == _account.ID).Sum(x => x.Damage)))
                .Where(x => RunsOfWeek(club, x.week).Any(r => r.AccountID == _account.ID)).Select(x => new JsonObject
                {
                    ["StartTime"] = x.week * Week, ["EndTime"] = (x.week + 1) * Week, ["WeekID"] = x.week, ["SeasonID"] = 1,
                    ["List"] = new JsonArray(targets.Select((d, i) => (Target: d, Row: _state.Spec.Settings("ClubPrizes")
                            .FirstOrDefault(p => (string)p["REWARD_GROUP"] == "MILESTONE" && (int?)p["TIER"] == i + 1)))
                        .Where(t => t.Row != null).Select(t => (JsonNode)new JsonObject
                        {
                            ["ClubPrizeID"] = (int)t.Row["CLUB_PRIZE_ID"], ["IsDone"] = x.damage >= t.Target,
                            ["IsGeted"] = _account.WeekBossPrizes.Contains($"milestone:{x.week}:{t.Row["CLUB_PRIZE_ID"]}"),
                        }).ToArray()),
                }).ToList();
        }

        /// <summary>Takes the ClubPrizes rows into the account under their keys; the awards with their new balances.</summary>
        private JsonArray TakeWeekPrizes(List<(string Key, int ClubPrizeID)> prizes)
        {
            var awards = new JsonArray();
            foreach (var (key, id) in prizes)
            {
                _account.WeekBossPrizes.Add(key);
                int prizeId = _state.Spec.Settings("ClubPrizes").Where(p => (int?)p["CLUB_PRIZE_ID"] == id).Select(p => (int?)p["PRIZE_ID"] ?? 0).FirstOrDefault();
                foreach (JsonObject a in GrantPrize(prizeId).OfType<JsonObject>().ToList()) awards.Add(a.DeepClone());
            }
            foreach (JsonObject a in awards.OfType<JsonObject>()) a["After"] = Amount((string)a["PrizeType"], (string)a["TargetID"]);
            _state.Save();
            return awards;
        }

        /// <summary>club|weekbossclubrankprizegetrecord: the member's club rank prizes of past weeks.</summary>
        private void ClubWeekBossRankPrizeRecord(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["Records"] = new JsonArray(WeekRankPrizeRecords(club).Select(x => (JsonNode)x).ToArray());
        }

        /// <summary>club|weekbossclubrankprizeget: a week's earned club rank prize not taken yet goes into the account.</summary>
        private void ClubWeekBossRankPrizeGet(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            JsonObject record = WeekRankPrizeRecords(club).FirstOrDefault(x => (long)x["WeekID"] == (long?)q["WeekID"]);
            if (record == null || !(bool)record["IsDone"] || (bool)record["IsGeted"]) { ClubError(r, ErrRacePrizeNone); return; }
            r["Awards"] = TakeWeekPrizes(new List<(string, int)> { ($"rank:{record["WeekID"]}", (int)record["PrizeID"]) });
        }

        /// <summary>club|weekbossprizegetrecord: the member's milestone prizes of past weeks.</summary>
        private void ClubWeekBossPrizeRecord(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["Records"] = new JsonArray(WeekMilestoneRecords(club).Select(x => (JsonNode)x).ToArray());
        }

        /// <summary>club|weekbossprizeget: a week's reached milestone prizes not taken yet (one, or all with no ClubPrizeID).</summary>
        private void ClubWeekBossPrizeGet(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            long week = (long?)q["WeekID"] ?? 0, only = (long?)q["ClubPrizeID"] ?? 0;
            var prizes = WeekMilestoneRecords(club).Where(x => (long)x["WeekID"] == week).SelectMany(x => x["List"].AsArray())
                .Where(x => (bool)x["IsDone"] && !(bool)x["IsGeted"] && (only == 0 || (int)x["ClubPrizeID"] == only))
                .Select(x => ($"milestone:{week}:{x["ClubPrizeID"]}", (int)x["ClubPrizeID"])).ToList();
            if (prizes.Count == 0) { ClubError(r, ErrRacePrizeNone); return; }
            r["Awards"] = TakeWeekPrizes(prizes);
        }
    }
}
