// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Part of the game server stand-in: the ranked (qualifying) season. Each account keeps a score per season
    /// (Account.RankedSeasons); the tiers and their rewards are the Ranks rows of that season.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The ranked mode's MatchType, the one the client's fight setting and match screens compare.</summary>
        private const int MatchTypeRanked = 5;
        /// <summary>groupRank|prizeGet with no reached, unclaimed tier (guessed: the client only redraws on any error).</summary>
        private const int ErrRankPrizeNone = 1201;

        /// <summary>This account's standing in a season, made on first sight with the server's start score.</summary>
        private Account.RankedSeason RankedSeason(int seasonId)
        {
            if (!_account.RankedSeasons.TryGetValue(seasonId, out var season))
            {
                _account.RankedSeasons[seasonId] = season = new Account.RankedSeason { Score = Program.RankedStartScore, ScoreMax = Program.RankedStartScore };
            }
            return season;
        }

        /// <summary>The season's ranks, lowest first; the first is the baseline tier, which carries no claim.</summary>
        private JsonObject[] SeasonRanks(int seasonId) => _state.Spec.Settings("Ranks")
            .Where(x => (int?)x["SEASON_ID"] == seasonId).OrderBy(x => (int?)x["RANK_START"] ?? 0).ToArray();

        /// <summary>The ranks of a season (lowest first) whose reward is due: reached by the season's highest score, not the
        /// baseline tier, not claimed yet.</summary>
        public static JsonObject[] DueRanks(Account.RankedSeason season, JsonObject[] seasonRanks) => seasonRanks.Skip(1)
            .Where(x => ((int?)x["RANK_START"] ?? 0) <= season.ScoreMax && !season.Claimed.Contains((int?)x["RANK_ID"] ?? 0)).ToArray();

        private void GroupRankPrizeList(JsonObject q, JsonObject r)
        {
            int seasonId = Int(q, "SeasonID") ?? _account.SeasonID;
            JsonObject spec = _state.Spec.Settings("Seasons").FirstOrDefault(s => (int?)s["SEASON_ID"] == seasonId);
            var season = RankedSeason(seasonId);
            r["SeasonID"] = seasonId;
            r["StartTime"] = (long?)spec?["START_TIME"] ?? 0;
            r["EndTime"] = (long?)spec?["END_TIME"] ?? 0;
            r["RankScoreMax"] = season.ScoreMax;
            r["List"] = new JsonArray(SeasonRanks(seasonId)
                .Where(x => ((int?)x["RANK_START"] ?? 0) <= season.ScoreMax)
                .Select(x => (JsonNode)new JsonObject { ["RankID"] = (int?)x["RANK_ID"] ?? 0, ["IsRewardGet"] = season.Claimed.Contains((int?)x["RANK_ID"] ?? 0) }).ToArray());
        }

        /// <summary>Claims every tier of the season the account's highest score has reached and not yet claimed.</summary>
        private void GroupRankPrizeGet(JsonObject q, JsonObject r)
        {
            int seasonId = Int(q, "SeasonID") ?? _account.SeasonID;
            var season = RankedSeason(seasonId);
            r["SeasonID"] = seasonId;
            var due = DueRanks(season, SeasonRanks(seasonId));
            if (due.Length == 0)
            {
                r["e"] = ErrRankPrizeNone;
                r["ErrString"] = "no reward to claim";
                return;
            }
            var awards = new JsonArray();
            foreach (JsonObject rank in due)
            {
                season.Claimed.Add((int)rank["RANK_ID"]);
                foreach (JsonObject award in GrantedPrize((int?)rank["RANK_PRIZE"] ?? 0).OfType<JsonObject>())
                    awards.Add(new JsonObject { ["PrizeType"] = award["PrizeType"]?.DeepClone(), ["TargetID"] = award["TargetID"]?.DeepClone(), ["Amount"] = award["Amount"]?.DeepClone() });
            }
            r["Awards"] = awards;
            _state.Save();
        }
    }
}
