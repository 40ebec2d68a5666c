// Server stand-in (no counterpart in the client): the club race group's prizes. A settled round of a season the
// club raced in earns the member the prize of the club's rank in it (ClubSetting CLUB_RACE_ROUND_PRIZE_ID) once the
// member ran CLUB_RACE_QUAL_RUN_ROUND runs in it; a season over earns the prize of the club's season rank (its points
// summed; CLUB_RACE_SEASON_TOP_PRIZE_ID, past them CLUB_RACE_SEASON_JOIN_PRIZE_ID) once the member qualified for
// CLUB_RACE_QUAL_ROUND_SEASON rounds. A settled round also earns a qualified member one milestone prize (RACE_MILESTONE,
// by tier) for each CLUB_RACE_MILESTONE_M the club's meters of the round reached, and qualifying for the season earns the
// season-qualify prize (CLUB_RACE_SEASON_JOIN_PRIZE_ID). The ids are ClubPrizes rows; a prize is taken once into the
// account. Each run's own prize (RACE_RUN, WIN or LOSE for a defeat or tie) is granted at its finish. A club set to sign
// up by itself is signed up for each new season when it is first looked at.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class GameSocket
    {
        private int RaceRunsIn(Club club, long season, int round) => club.RaceRuns.GetValueOrDefault($"{_account.ID}:{season}:{round}");

        /// <summary>A race prize not earned or taken already (guessed: the client's text tables name no code for it).</summary>
        public const int ErrRacePrizeNone = 420821;

        private int RaceQualRuns => (int)ClubSetting("CLUB_RACE_QUAL_RUN_ROUND");

        /// <summary>The ClubPrizes row of a group's tier (and variant).</summary>
        private JsonObject RacePrizeRow(string group, int tier, string variant = "") => _state.Spec.Settings("ClubPrizes")
            .FirstOrDefault(p => (string)p["REWARD_GROUP"] == group && (int?)p["TIER"] == tier && ((string)p["VARIANT"] ?? "") == variant);

        /// <summary>The milestones (CLUB_RACE_MILESTONE_M) with their prize (the RACE_MILESTONE row of their tier).</summary>
        private List<(long M, int Prize)> RaceMilestones() => SpecData.Ints(ClubSetting("CLUB_RACE_MILESTONE_M"))
            .Select((m, i) => ((long)m, (int?)RacePrizeRow("RACE_MILESTONE", i + 1)?["CLUB_PRIZE_ID"] ?? 0)).ToList();

        /// <summary>Grants a ClubPrizes row's prize (its Prizes row); the awards with their new balances.</summary>
        private JsonArray GrantClubPrize(int clubPrizeId) =>
            GrantWithBalances(_state.Spec.Settings("ClubPrizes").Where(p => (int?)p["CLUB_PRIZE_ID"] == clubPrizeId).Select(p => (int?)p["PRIZE_ID"] ?? 0).FirstOrDefault());

        /// <summary>Grants a Prizes row; the awards with their new balances.</summary>
        private JsonArray GrantWithBalances(int prizeId)
        {
            JsonArray awards = GrantPrize(prizeId);
            foreach (JsonObject a in awards.OfType<JsonObject>()) a["After"] = Amount((string)a["PrizeType"], (string)a["TargetID"]);
            return awards;
        }

        /// <summary>A race run's own prize, granted at its finish: RACE_RUN WIN for a victory, LOSE for a defeat or tie.</summary>
        private JsonArray RaceRunAwards(int result) =>
            GrantClubPrize((int?)RacePrizeRow("RACE_RUN", 1, result == BattleTable.ResultVictory ? "WIN" : "LOSE")?["CLUB_PRIZE_ID"] ?? 0);

        /// <summary>Signs the club up for this season, keeping the season it raced in before.</summary>
        private static void SignUpRace(Club club)
        {
            long season = RaceNow().Season;
            if (club.RaceSeason != season) (club.RacePrevSeason, club.RaceSeason) = (club.RaceSeason, season);
        }

        /// <summary>Whether the club is in this season's race, after signing it up if it signs up by itself.</summary>
        private bool AutoSignedUp(Club club)
        {
            if (club.RaceAutoSignup && club.RaceSeason != RaceNow().Season) { SignUpRace(club); _state.Save(); }
            return club.RaceSeason == RaceNow().Season;
        }

        /// <summary>The member's race prize records of the club's seasons, with their keys: State 1 earned, 2 taken,
        /// 3 not qualified (the client's claim states).</summary>
        private List<(string Key, JsonObject Row)> RaceRecords(Club club)
        {
            var (now, nowRound, _, _) = RaceNow();
            var roundPrizes = SpecData.Ints(ClubSetting("CLUB_RACE_ROUND_PRIZE_ID"));
            var seasonPrizes = SpecData.Ints(ClubSetting("CLUB_RACE_SEASON_TOP_PRIZE_ID"));
            var records = new List<(string, JsonObject)>();
            void Add(long season, int source, int round, int prize, bool qualified)
            {
                string key = $"{season}:{source}:{round}:{prize}";
                records.Add((key, new JsonObject
                {
                    ["SeasonID"] = season, ["Round"] = round, ["PrizeID"] = prize, ["ClubID"] = club.ClubID, ["Source"] = source.ToString(),
                    ["State"] = _account.RacePrizes.Contains(key) ? "2" : qualified ? "1" : "3",
                }));
            }
            foreach (long season in new[] { club.RacePrevSeason, club.RaceSeason }.Where(s => s >= 0).Distinct())
            {
                var points = new Dictionary<string, int>();
                int qualified = 0, settled = season < now ? RaceRounds : nowRound - 1;
                for (int round = 1; round <= settled; round++)
                {
                    var group = RaceGroupOf(club, season, round);
                    foreach (JsonObject g in group) points[g["ClubID"].ToJsonString()] = points.GetValueOrDefault(g["ClubID"].ToJsonString()) + (int)g["Point"];
                    int rank = (int)group.First(g => (bool)g["IsMine"])["Rank"];
                    bool qual = RaceRunsIn(club, season, round) >= RaceQualRuns;
                    if (qual) qualified++;
                    if (rank <= roundPrizes.Count) Add(season, 2, round, roundPrizes[rank - 1], qual);
                    long roundM = (long)group.First(g => (bool)g["IsMine"])["RoundM"];
                    foreach (var (m, prize) in RaceMilestones().Where(x => x.Prize > 0 && roundM >= x.M)) Add(season, 1, round, prize, qual);
                }
                bool seasonQual = qualified >= (int)ClubSetting("CLUB_RACE_QUAL_ROUND_SEASON");
                if (seasonQual) Add(season, 4, 0, (int)ClubSetting("CLUB_RACE_SEASON_JOIN_PRIZE_ID"), true);
                if (season == now) continue;
                int mine = points.GetValueOrDefault(club.ClubID.ToString()), seasonRank = 1 + points.Values.Count(p => p > mine);
                Add(season, 3, 0, seasonRank <= seasonPrizes.Count ? seasonPrizes[seasonRank - 1] : (int)ClubSetting("CLUB_RACE_SEASON_JOIN_PRIZE_ID"),
                    seasonQual);
            }
            return records;
        }

        /// <summary>club|racegroupprizeinfo: the member's runs and qualified rounds of this season and its rounds' claims.</summary>
        private void ClubRaceGroupPrizeInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (season, round, _, _) = RaceNow();
            var qual = Enumerable.Range(1, RaceRounds).Select(x => RaceRunsIn(club, season, x) >= RaceQualRuns).ToList();
            r["SeasonID"] = season;
            r["Round"] = round;
            r["MyValidRuns"] = RaceRunsIn(club, season, round);
            r["QualNeed"] = RaceQualRuns;
            r["QualRounds"] = new JsonArray(qual.Select(x => (JsonNode)x).ToArray());
            r["SeasonQualified"] = qual.Count(x => x) >= (int)ClubSetting("CLUB_RACE_QUAL_ROUND_SEASON");
            long roundM = (long)RaceGroupOf(club).First(g => (bool)g["IsMine"])["RoundM"];
            r["Milestones"] = new JsonArray(RaceMilestones().Select(x => (JsonNode)new JsonObject { ["M"] = x.M, ["State"] = roundM >= x.M ? 1 : 0 }).ToArray());
            r["RunPrizeCount"] = Enumerable.Range(1, RaceRounds).Sum(x => RaceRunsIn(club, season, x));
            r["SeasonClubName"] = club.Name;
            r["SeasonClubLocked"] = club.RaceSeason == season;
            r["RoundClaims"] = new JsonArray(RaceRecords(club).Select(x => x.Row).Where(x => (long)x["SeasonID"] == season && (string)x["Source"] == "2")
                .Select(x => (JsonNode)new JsonObject { ["Round"] = x["Round"].DeepClone(), ["State"] = int.Parse((string)x["State"]) }).ToArray());
        }

        /// <summary>club|racegroupprizegetrecord: the member's race prize records.</summary>
        private void ClubRaceGroupPrizeRecord(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            r["SeasonID"] = RaceNow().Season;
            r["Records"] = new JsonArray(RaceRecords(club).Select(x => (JsonNode)x.Row).ToArray());
        }

        /// <summary>club|racegroupprizeget: an earned race prize not taken yet goes into the account.</summary>
        private void ClubRaceGroupPrizeGet(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            string key = string.Join(":", new[] { "SeasonID", "Source", "Round", "PrizeID" }.Select(n => q[n]?.ToJsonString()));
            if ((string)RaceRecords(club).FirstOrDefault(x => x.Key == key).Row?["State"] != "1") { ClubError(r, ErrRacePrizeNone); return; }
            _account.RacePrizes.Add(key);
            r["Awards"] = GrantClubPrize(Int(q, "PrizeID") ?? 0);
            _state.Save();
        }

        /// <summary>club|racegroupautosignup: a vice leader or the leader sets the club to sign up by itself.</summary>
        private void ClubRaceGroupAutoSignup(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            Club.Member me = MemberOf(club, _account.ID);
            if (me == null || me.Role < 2) { ClubError(r, ErrClubRight); return; }
            club.RaceAutoSignup = q["Enable"] is JsonValue v && v.TryGetValue(out bool on) && on;
            _state.Save();
            r["AutoSignup"] = club.RaceAutoSignup;
        }
    }
}
