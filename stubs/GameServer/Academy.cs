// Server stand-in (no counterpart in the client): the academy card's sections and settings. academy|info's battles are
// the account's match tallies (normal matches kept by Settle, ranked matches by RankedSettle), its story the last
// main-story stage cleared, its bosses the best damage of the account's club boss runs by monster (and the best of all
// accounts); academy|visibility stores whether other players see them; self|icon sets an owned icon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class GameSocket
    {
        /// <summary>The academy card's record types (the client's AcademyInfoDefine.RecordDuel / RecordGroup).</summary>
        public const int RecordDuel = 0, RecordGroup = 5;
        /// <summary>The client's "icon not owned" code.</summary>
        private const int ErrIconNotOwned = 32;

        /// <summary>Counts a finished match of that record type for the account, with its score after it.</summary>
        private static void Tally(Account a, int type, int result, int score)
        {
            if (!a.Tallies.TryGetValue(type, out Account.MatchTally t)) a.Tallies[type] = t = new Account.MatchTally();
            bool won = result == BattleTable.ResultVictory;
            t.TotalGames++;
            if (won) t.Wins++;
            t.WinStreak = won ? t.WinStreak + 1 : 0;
            t.HighestWinStreak = Math.Max(t.HighestWinStreak, t.WinStreak);
            t.ScoreMax = Math.Max(t.ScoreMax, score);
        }

        /// <summary>academy|info's Battles, Story and Bosses of the account.</summary>
        private void AcademySections(Account a, JsonObject r)
        {
            a.RankedSeasons.TryGetValue(a.SeasonID, out Account.RankedSeason season);
            JsonObject Battle(int type, int score, int scoreMax)
            {
                Account.MatchTally t = a.Tallies.TryGetValue(type, out Account.MatchTally x) ? x : new Account.MatchTally();
                return new JsonObject
                {
                    ["CardRoomType"] = type, ["Wins"] = t.Wins, ["TotalGames"] = t.TotalGames, ["HighestWinStreak"] = t.HighestWinStreak,
                    ["Score"] = score, ["ScoreMax"] = Math.Max(scoreMax, score),
                };
            }
            r["Battles"] = new JsonArray(Battle(RecordDuel, a.RankScore, a.Tallies.TryGetValue(RecordDuel, out var d) ? d.ScoreMax : 0),
                Battle(RecordGroup, season?.Score ?? 0, season?.ScoreMax ?? 0));
            if (a.LastMainKey.Length > 0)
                r["Story"] = new JsonObject { ["ChapterMainKey"] = a.LastMainKey, ["ChapterSceneID"] = a.LastMainStage };
            r["Bosses"] = new JsonArray(BossBests(a, "ClubDailyBoss", "ClubDayBosses", "DAY_BOSS_ID", c => c.DayBossRuns)
                .Concat(BossBests(a, "ClubWeekBoss", "ClubWeekBosses", "WEEK_BOSS_ID", c => c.WeekBossRuns.Concat(c.PrevWeekBossRuns))).ToArray());
        }

        /// <summary>The account's best damage on each monster of a boss table it has fought, with the best of all accounts.</summary>
        private IEnumerable<JsonNode> BossBests(Account a, string type, string table, string idField, Func<Club, IEnumerable<Club.BossRun>> runsOf)
        {
            string Monster(int bossId)
            {
                int? monster = (int?)_state.Spec.Settings(table).FirstOrDefault(b => (int?)b[idField] == bossId)?["MONSTER_ID"];
                return (string)_state.Spec.Settings("Monsters").FirstOrDefault(m => (int?)m["MONSTER_ID"] == monster)?["MONSTER_NAME"];
            }
            var runs = _state.Clubs.SelectMany(runsOf).Where(x => x.Damage > 0)
                .Select(x => (Name: Monster(x.BossID), x.AccountID, x.Damage)).Where(x => x.Name != null).ToList();
            return runs.Where(x => x.AccountID == a.ID).GroupBy(x => x.Name).Select(g => (JsonNode)new JsonObject
            {
                ["BossType"] = type, ["MonsterName"] = g.Key, ["PersonalBest"] = g.Max(x => x.Damage),
                ["WorldBest"] = runs.Where(x => x.Name == g.Key).Max(x => x.Damage),
            });
        }

        /// <summary>academy|visibility {IsPublic}: stored on the account and answered as stored.</summary>
        private void AcademyVisibility(JsonObject q, JsonObject r)
        {
            _account.AcademyPublic = q["IsPublic"] is JsonValue v && v.TryGetValue(out bool isPublic) ? isPublic : _account.AcademyPublic;
            _state.Save();
            r["IsPublic"] = _account.AcademyPublic;
        }

        /// <summary>self|icon {NewIconID}: an icon the account owns becomes its icon; another is refused.</summary>
        private void SelfIcon(JsonObject q, JsonObject r)
        {
            int icon = Int(q, "NewIconID") ?? 0;
            r["NewIconID"] = icon;
            r["IsOk"] = _account.Icons.Contains(icon);
            if (!_account.Icons.Contains(icon))
            {
                r["e"] = ErrIconNotOwned;
                return;
            }
            _account.Icon = icon;
            _state.Save();
        }
    }
}
