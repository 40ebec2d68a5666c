// Server stand-in (no counterpart in the client): the club evaluation's and the club plan's prizes of past weeks.
// A past week a member of the club was active in (entered the club room: Club.ActiveDays) is evaluated as the
// review evaluates the week (Evaluation, at the week's last moment); each member active in it earns the ClubPrizes EVAL
// row of its grade's tier (D 1 … S 5) and the EVAL_RANK row of the club's rank among the clubs that week. A past week's
// plan earns each member who was in the club when it was activated and active that week its PLAN_PRIZE_ID (a Prizes
// row; the client's plan page: "joined after activation", "no active day yet"). Each is taken once into the account
// (Account.WeekBossPrizes, as the week boss's rank prize).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>The week before CostWeek with construction spending, and what was spent in it.</summary>
        public long PrevCostWeek;
        public long PrevWeekCost;
        /// <summary>The plan bought before the latest one: its week, level and activation time.</summary>
        public long PrevPlanWeek;
        public int PrevPlanBought;
        public long PrevPlanActivateTime;
    }

    public partial class GameSocket
    {
        /// <summary>The past weeks the member (or, with none, any member) entered the club room in.</summary>
        private static List<long> PastActiveWeeks(Club club, int? member = null) => club.ActiveDays.Where(p => member == null || p.Key == member)
            .SelectMany(p => p.Value)
            .Select(d => WeekID(new DateTimeOffset(DateTime.ParseExact(d, "yyyyMMdd", CultureInfo.InvariantCulture), TimeSpan.Zero).ToUnixTimeMilliseconds()))
            .Where(w => w < WeekNow).Distinct().OrderBy(w => w).ToList();

        /// <summary>The member's evaluation prize records: one a past week of the club, IsDone once the member was active in it.</summary>
        private List<JsonObject> EvaluationPrizeRecords(Club club)
        {
            List<long> mine = PastActiveWeeks(club, _account.ID);
            return PastActiveWeeks(club).Select(week =>
            {
                long end = (week + 1) * 7 * DayMs - 1;
                var ranking = EvaluationRanking(end);
                int rank = ranking.FindIndex(x => x.Club == club) + 1;
                string grade = (string)EvaluationOf(club, end)["Grade"];
                JsonObject rankRow = _state.Spec.Settings("ClubPrizes").FirstOrDefault(p => (string)p["REWARD_GROUP"] == "EVAL_RANK"
                    && (int?)p["RANK_FROM"] <= rank && rank <= (int?)p["RANK_TO"]);
                return new JsonObject
                {
                    ["WeekID"] = week, ["ClubID"] = club.ClubID, ["Rank"] = rank, ["ClubTotal"] = ranking.Count, ["Percent"] = rank * 100 / ranking.Count,
                    ["Grade"] = grade, ["GradePrizeID"] = (int?)RacePrizeRow("EVAL", "DCBAS".IndexOf(grade) + 1)?["CLUB_PRIZE_ID"] ?? 0,
                    ["RankPrizeID"] = (int?)rankRow?["CLUB_PRIZE_ID"] ?? 0,
                    ["IsDone"] = mine.Contains(week), ["IsGeted"] = _account.WeekBossPrizes.Contains($"eval:{week}"),
                };
            }).ToList();
        }

        /// <summary>The member's plan prize records: the club's plans of past weeks, IsDone once the member was in the club
        /// at the activation and active that week.</summary>
        private List<JsonObject> PlanPrizeRecords(Club club)
        {
            List<long> mine = PastActiveWeeks(club, _account.ID);
            long joined = MemberOf(club, _account.ID)?.JoinTime ?? long.MaxValue;
            return new[] { (club.PrevPlanWeek, club.PrevPlanBought, club.PrevPlanActivateTime), (club.PlanWeek, club.PlanBought, club.PlanActivateTime) }
                .Where(p => p.Item1 < WeekNow && PlanRow(p.Item2) != null).Select(p => new JsonObject
                {
                    ["WeekID"] = p.Item1, ["PlanPrizeID"] = (int?)PlanRow(p.Item2)["PLAN_PRIZE_ID"] ?? 0,
                    ["IsDone"] = joined <= p.Item3 && mine.Contains(p.Item1), ["IsGeted"] = _account.WeekBossPrizes.Contains($"plan:{p.Item1}"),
                }).ToList();
        }

        /// <summary>club|evaluationprizegetrecord: the member's evaluation prizes of past weeks.</summary>
        private void ClubEvaluationPrizeRecord(JsonObject r) => WeekPrizeRecords(r, EvaluationPrizeRecords);

        /// <summary>club|evaluationprizeget {WeekID}: the week's grade and rank prizes, once.</summary>
        private void ClubEvaluationPrizeGet(JsonObject q, JsonObject r) => TakeWeekPrize(q, r, "eval", EvaluationPrizeRecords, x =>
        {
            foreach (string f in new[] { "WeekID", "ClubID", "Rank", "ClubTotal", "GradePrizeID", "RankPrizeID" }) r[f] = x[f].DeepClone();
            return new JsonArray(GrantClubPrize((int)x["GradePrizeID"]).Concat(GrantClubPrize((int)x["RankPrizeID"])).Select(a => a.DeepClone()).ToArray());
        });

        /// <summary>club|planprizegetrecord: the member's plan prizes of past weeks.</summary>
        private void ClubPlanPrizeRecord(JsonObject r) => WeekPrizeRecords(r, PlanPrizeRecords);

        /// <summary>club|planprizeget {WeekID}: the week's plan prize, once.</summary>
        private void ClubPlanPrizeGet(JsonObject q, JsonObject r) =>
            TakeWeekPrize(q, r, "plan", PlanPrizeRecords, x => GrantWithBalances((int)x["PlanPrizeID"]));
    }
}
