// Server stand-in (no counterpart in the client): the week boss's prizes. A past week's club rank (its clubs by
// their members' damage to that week's boss) earns each member with BOSS_RANK_MIN_RUNS runs in it the rank's prize
// (ClubSetting BOSS_RANK_CLUB_TOP_PRIZE_ID by rank, past them BOSS_RANK_CLUB_JOIN_PRIZE_ID), a ClubPrizes row taken once
// into the account (Account.WeekBossPrizes). The member's milestone records give a past week's dates only: no milestone
// prize exists (ClubSetting MILESTONE_D is empty), so none is earned.
using System;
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
        /// <summary>The past weeks the club ran at its boss in.</summary>
        private static List<long> PastBossWeeks(Club club) =>
            club.WeekBossRuns.Concat(club.PrevWeekBossRuns).Select(x => WeekID(x.StartTime)).Where(w => w < WeekNow).Distinct().OrderBy(w => w).ToList();

        /// <summary>The member's club rank prize records: one a past week, IsDone once the member ran enough in it.</summary>
        private List<JsonObject> WeekRankPrizeRecords(Club club)
        {
            var top = SpecData.Ints(ClubSetting("BOSS_RANK_CLUB_TOP_PRIZE_ID"));
            return PastBossWeeks(club).Select(week =>
            {
                int rank = WeekBossClubRanking(_state.Clubs, week).IndexOf(club) + 1;
                return new JsonObject
                {
                    ["WeekID"] = week, ["ClubID"] = club.ClubID, ["Rank"] = rank,
                    ["PrizeID"] = rank <= top.Count ? top[rank - 1] : (int)ClubSetting("BOSS_RANK_CLUB_JOIN_PRIZE_ID"),
                    ["IsDone"] = WeekRuns(club, week).Count(x => x.AccountID == _account.ID) >= (int)ClubSetting("BOSS_RANK_MIN_RUNS"),
                    ["IsGeted"] = _account.WeekBossPrizes.Contains($"rank:{week}"),
                };
            }).ToList();
        }

        /// <summary>A week prize's records of the member's club ({WeekID,…,IsDone,IsGeted}, one a past week).</summary>
        private void WeekPrizeRecords(JsonObject r, Func<Club, List<JsonObject>> records)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["Records"] = new JsonArray(records(club).Select(x => (JsonNode)x).ToArray());
        }

        /// <summary>A week's earned prize not taken yet goes into the account (kept under its kind and week); a second get
        /// is refused.</summary>
        private void TakeWeekPrize(JsonObject q, JsonObject r, string kind, Func<Club, List<JsonObject>> records, Func<JsonObject, JsonArray> grant)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            JsonObject record = records(club).FirstOrDefault(x => (long)x["WeekID"] == (long?)q["WeekID"]);
            if (record == null || !(bool)record["IsDone"] || (bool)record["IsGeted"]) { ClubError(r, ErrRacePrizeNone); return; }
            _account.WeekBossPrizes.Add($"{kind}:{record["WeekID"]}");
            r["Awards"] = grant(record);
            _state.Save();
        }

        /// <summary>club|weekbossclubrankprizegetrecord: the member's club rank prizes of past weeks.</summary>
        private void ClubWeekBossRankPrizeRecord(JsonObject r) => WeekPrizeRecords(r, WeekRankPrizeRecords);

        /// <summary>club|weekbossclubrankprizeget: a week's earned club rank prize not taken yet goes into the account.</summary>
        private void ClubWeekBossRankPrizeGet(JsonObject q, JsonObject r) =>
            TakeWeekPrize(q, r, "rank", WeekRankPrizeRecords, x => GrantClubPrize((int)x["PrizeID"]));

        /// <summary>club|weekbossprizegetrecord: a past week the member ran in, with its dates (the client's claim popup
        /// dates its sections by them) and no milestone prize.</summary>
        private void ClubWeekBossPrizeRecord(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            const long Week = 7 * DayMs;
            r["Records"] = new JsonArray(PastBossWeeks(club).Where(w => WeekRuns(club, w).Any(x => x.AccountID == _account.ID)).Select(w => (JsonNode)new JsonObject
            {
                ["StartTime"] = w * Week, ["EndTime"] = (w + 1) * Week, ["WeekID"] = w, ["List"] = new JsonArray(),
            }).ToArray());
        }

        /// <summary>club|weekbossprizeget: no milestone prize is earned (the records list none), so a get is refused.</summary>
        private void ClubWeekBossPrizeGet(JsonObject r) => ClubError(r, MyClub == null ? ErrClubNotFound : ErrRacePrizeNone);
    }
}
