// Server stand-in (no counterpart in the client): club battles. K7 daily boss: the bosses of today's rotation day
// (ClubDayBosses rows), a challenge (room|cDB) fought on the normal match's table against the row's monster and scene,
// then table|finishCDB with the damage, the grade the boss's HP left reaches and that grade's prize; a member has
// MinorDailyFree challenges a day. The runs are kept per club.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class Club
    {
        /// <summary>The members' daily boss runs (all days; a day's are those of its date).</summary>
        public List<BossRun> DayBossRuns = new List<BossRun>();

        public class BossRun
        {
            public int AccountID;
            public string Day = "";
            public int BossID;
            public long StartTime;
            public long Damage;
            public string Grade = "";
            public int PrizeID;
        }
    }

    public partial class GameSocket
    {
        private const int MatchDayBoss = 6;
        /// <summary>ClubSetting MINOR_DAILY_FREE and MINOR_GRADE_DMG_PCT as the client's defaults have them: a day's free
        /// daily boss runs, and the boss's HP left (in ten-thousandths) at or below which grades C, B, A, S are reached.</summary>
        private const int MinorDailyFree = 1;
        private static readonly int[] MinorGradeDmgPct = { 7500, 5000, 2500, 0 };
        private static readonly string[] Grades = { "C", "B", "A", "S" };
        /// <summary>The day's runs are used up (a guess; the client shows the server's text for it).</summary>
        public const int ErrDayBossRuns = 420701;
        /// <summary>The server's day and rotation day (1 Monday … 7 Sunday) are those of UTC+8, as the client shows them.</summary>
        private static readonly TimeSpan ServerOffset = TimeSpan.FromHours(8);

        /// <summary>The club battle being fought: its mode, boss and the finish sent after its result.</summary>
        private class ClubFight
        {
            public int Mode;
            public JsonObject Boss;
            public JsonObject Finish;
        }

        private ClubFight _clubFight;

        private static DateTimeOffset ServerNow => DateTimeOffset.UtcNow.ToOffset(ServerOffset);
        private static string ServerDay => ServerNow.ToString("yyyy-MM-dd");

        /// <summary>Today's enabled ClubDayBosses rows, in DAY_BOSS_ID order (the client's difficulty order).</summary>
        private List<JsonObject> TodayBosses()
        {
            DayOfWeek d = ServerNow.DayOfWeek;
            int day = d == DayOfWeek.Sunday ? 7 : (int)d;
            return _state.Spec.Settings("ClubDayBosses").Where(b => (int?)b["ROTATION_DAY"] == day && (int?)b["ENABLED"] == 1)
                .OrderBy(b => (int?)b["DAY_BOSS_ID"] ?? 0).ToList();
        }

        private List<Club.BossRun> MyDayRuns(Club club) =>
            club.DayBossRuns.Where(x => x.AccountID == _account.ID && x.Day == ServerDay).ToList();

        /// <summary>club|dailybossinfo: a record of each of today's bosses not fought yet, and one of each run today.</summary>
        private void ClubDailyBossInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var runs = MyDayRuns(club);
            var list = TodayBosses().Select(b => (int?)b["DAY_BOSS_ID"] ?? 0).Where(id => runs.All(x => x.BossID != id))
                .Select(id => (JsonNode)new JsonObject { ["DayBossID"] = id, ["StartTime"] = 0, ["Grade"] = "", ["Awards"] = new JsonArray() })
                .Concat(runs.Select(x => (JsonNode)new JsonObject
                {
                    ["DayBossID"] = x.BossID, ["StartTime"] = x.StartTime, ["Grade"] = x.Grade, ["Awards"] = PrizeAwards(x.PrizeID),
                }));
            r["List"] = new JsonArray(list.ToArray());
            r["MinarDailyFree"] = MinorDailyFree;
            r["DailyResetTime"] = new DateTimeOffset(ServerNow.Date.AddDays(1), ServerOffset).ToUnixTimeMilliseconds();
        }

        /// <summary>room|cDB: one of today's bosses, fought with an owned character while free runs are left; the run is
        /// counted when it starts.</summary>
        private void RoomClubDayBoss(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            int characterId = Int(q, "SelectCharacterID") ?? 0;
            JsonObject boss = TodayBosses().FirstOrDefault(b => (int?)b["DAY_BOSS_ID"] == Int(q, "ClubDayBossID"));
            if (club == null || boss == null || !_account.Characters.Any(c => c.CharacterID == characterId)
                || _table is { Ended: false, State: not BattleTable.StateMatched })
            {
                Fail(r, "boss not open");
                return;
            }
            if (MyDayRuns(club).Count >= MinorDailyFree)
            {
                r["e"] = ErrDayBossRuns;
                r["ErrString"] = "no runs left today";
                return;
            }
            int sceneId = (int?)boss["SCENE_ID"] ?? 0;
            var skills = SkillsOf(characterId, IntsOf(q, "SelectSkillIDs").Where(x => x != null).Select(x => (int)x).ToList());
            NewMonsterTable(characterId, skills, sceneId, (int?)boss["MONSTER_ID"] ?? 0);
            _story = null;
            _clubFight = new ClubFight { Mode = MatchDayBoss, Boss = boss };
            club.DayBossRuns.Add(new Club.BossRun
            {
                AccountID = _account.ID, Day = ServerDay, BossID = (int?)boss["DAY_BOSS_ID"] ?? 0, StartTime = Program.NowMs(),
            });
            _state.Save();
            r["State"] = _table.State;
            r["IsOk"] = true;
            r["SceneID"] = sceneId;
            _pushes.Add(TableInit());
        }

        /// <summary>The grade the boss's HP left reaches (the last threshold it is at or below), or "".</summary>
        private static string GradeOf(float hpLeft, float hpMax)
        {
            long pct = hpMax <= 0 ? 10000 : (long)(Math.Max(0, hpLeft) * 10000 / hpMax);
            string grade = "";
            for (int i = 0; i < MinorGradeDmgPct.Length; i++)
                if (pct <= MinorGradeDmgPct[i]) grade = Grades[i];
            return grade;
        }

        /// <summary>table|result of a club battle and its finish: the daily boss's run gets its damage and grade, and the
        /// grade's prize (PRIZE_C/B/A/S) is granted.</summary>
        private JsonObject ClubFightSettle(BattleTable table)
        {
            ClubFight fight = _clubFight;
            Club club = MyClub;
            string grade = GradeOf(table.Bot.HP, table.Bot.MaxHP);
            int prizeId = grade == "" ? 0 : (int?)fight.Boss["PRIZE_" + grade] ?? 0;
            JsonArray awards = GrantPrize(prizeId);
            foreach (JsonObject a in awards.OfType<JsonObject>())
            {
                a["TypeKey"] = "ClubDailyBoss";
                a["After"] = Amount((string)a["PrizeType"], (string)a["TargetID"]);
            }
            Club.BossRun run = club?.DayBossRuns.LastOrDefault(x => x.AccountID == _account.ID);
            if (run != null)
            {
                run.Damage = table.User.DamageDealt;
                run.Grade = grade;
                run.PrizeID = prizeId;
            }
            _state.Save();
            JsonObject Player(BattleTable.Side s, bool self) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon, ["IconFrame"] = s.IconFrame,
                ["HP"] = s.HP, ["ResultType"] = table.ResultTypeOf(s), ["Awards"] = self ? awards.DeepClone() : new JsonArray(),
                ["StatisticsTotalDmgAtkValue"] = s.DamageDealt, ["StatisticsTotalDefAtkValue"] = table.Other(s).DamageDealt,
                ["ClubDailyBoss"] = self ? new JsonObject { ["Grade"] = grade, ["Awards"] = awards.DeepClone() } : null,
            };
            JsonObject result = BattleTable.Packet("result", Player(table.User, true), Player(table.Bot, false));
            result["MatchType"] = fight.Mode;
            result["ResultMode"] = table.ResultMode;
            result["CurRoundCount"] = 1;
            result["MaxRoundCount"] = 1;
            JsonObject finish = BattleTable.Packet("finishCDB",
                new JsonObject { ["Account"] = table.User.Account, ["ResultType"] = table.ResultTypeOf(table.User), ["Awards"] = awards.DeepClone() },
                new JsonObject { ["Account"] = table.Bot.Account, ["ResultType"] = table.ResultTypeOf(table.Bot), ["Awards"] = new JsonArray() });
            finish["TableID"] = table.RoundID;
            finish["TableRoundCount"] = 1;
            finish["Damage"] = table.User.DamageDealt;
            fight.Finish = finish;
            return result;
        }
    }
}
