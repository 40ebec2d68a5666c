// Server stand-in (no counterpart in the client): club battles. Daily boss: the bosses of today's rotation day
// (ClubDayBosses rows), a challenge (room|cDB) fought on the normal match's table against the row's monster and scene,
// then table|finishCDB with the damage, the grade the boss's HP left reaches and that grade's prize; a member has
// MinorDailyFree challenges a day. Weekly boss: the club's boss of the week (ClubWeekBosses rows of season 1 in
// level order) has one HP pool the members' runs wear down; a run (room|cWB) is fought round by round (user|next after
// a round that fells the boss, against the next level), then table|finishCWB with the run's damage. The runs, damage,
// boss level and HP are kept per club. Race group: seasons of four rounds of three race days (each a whole server
// day); a manager signs the club up; its group is the club and the ClubRaceNpcs clubs, whose meters grow by the hour.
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
        /// <summary>The week (WeekID) the week boss state is of, its level (index in the season's rows), its HP left and
        /// the members' runs of that week (Day is unused; StartTime is the run's RoundID order).</summary>
        public long BossWeek;
        public int WeekBossLevel;
        public long WeekBossHp = -1;
        public List<BossRun> WeekBossRuns = new List<BossRun>();
        /// <summary>The race season the club signed up for (-1: none), and its meters by round ("season:round").</summary>
        public long RaceSeason = -1;
        public Dictionary<string, long> RaceMeters = new Dictionary<string, long>();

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
        private const int MatchDayBoss = 6, MatchWeekBoss = 7;
        /// <summary>The rounds a week boss run may go on to (guessed).</summary>
        private const int WeekBossRounds = 3;
        /// <summary>ClubSetting (ClubSetting.json, the client's KeySetting): a member's free week boss runs a week
        /// (TICKET_WEEKLY_FREE), a day's free daily boss runs (MINOR_DAILY_FREE), and the boss's HP left (in
        /// ten-thousandths) at or below which grades C, B, A, S are reached (MINOR_GRADE_DMG_PCT).</summary>
        private int WeekBossFree => (int)ClubSetting("TICKET_WEEKLY_FREE");
        private int MinorDailyFree => (int)ClubSetting("MINOR_DAILY_FREE");
        private int[] MinorGradeDmgPct => SpecData.Ints(ClubSetting("MINOR_GRADE_DMG_PCT")).ToArray();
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
            public int CharacterID, Round;
            public List<int[]> Skills;
            public long Damage;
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
        private string GradeOf(float hpLeft, float hpMax)
        {
            long pct = hpMax <= 0 ? 10000 : (long)(Math.Max(0, hpLeft) * 10000 / hpMax);
            string grade = "";
            int[] thresholds = MinorGradeDmgPct;
            for (int i = 0; i < thresholds.Length && i < Grades.Length; i++)
                if (pct <= thresholds[i]) grade = Grades[i];
            return grade;
        }

        /// <summary>table|result of a club battle and its finish: the daily boss's run gets its damage and grade, and the
        /// grade's prize (PRIZE_C/B/A/S) is granted.</summary>
        private JsonObject ClubFightSettle(BattleTable table)
        {
            ClubFight fight = _clubFight;
            Club club = MyClub;
            if (fight.Mode == MatchWeekBoss) return WeekBossSettle(table, fight, club);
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

        private static long WeekNow => WeekID(Program.NowMs());

        private List<JsonObject> WeekBosses() => _state.Spec.Settings("ClubWeekBosses").Where(b => (int?)b["SEASON"] == 1 && (int?)b["ENABLED"] == 1)
            .OrderBy(b => (int?)b["WEEK_BOSS_ID"] ?? 0).ToList();

        private static long MonsterHp(ServerState state, JsonObject boss) => state.Spec.Settings("Monsters")
            .Where(m => (int?)m["MONSTER_ID"] == (int?)boss?["MONSTER_ID"]).Select(m => (long?)m["MONSTER_HP"] ?? 1).FirstOrDefault();

        /// <summary>The club's week boss of this week: a new week starts again at the first level with full HP.</summary>
        private JsonObject WeekBossOf(Club club)
        {
            var bosses = WeekBosses();
            if (bosses.Count == 0) return null;
            if (club.BossWeek != WeekNow)
            {
                club.BossWeek = WeekNow;
                club.WeekBossLevel = 0;
                if (club.WeekBossRuns.Count > 0) club.PrevWeekBossRuns = club.WeekBossRuns.ToList();   // for its prizes (ClubWeekBossPrize.cs)
                club.WeekBossRuns.Clear();
                club.WeekBossHp = MonsterHp(_state, bosses[0]);
            }
            return bosses[Math.Min(club.WeekBossLevel, bosses.Count - 1)];
        }

        private List<Club.BossRun> MyWeekRuns(Club club) => club.WeekBossRuns.Where(x => x.AccountID == _account.ID).ToList();

        /// <summary>club|weekbossinfo: this week's boss, its HP left, the member's runs left and its runs' damage.</summary>
        private void ClubWeekBossInfo(JsonObject r)
        {
            Club club = MyClub;
            JsonObject boss = club == null ? null : WeekBossOf(club);
            if (boss == null) { ClubError(r, ErrClubNotFound); return; }
            const long Week = 7 * DayMs;
            r["StartTime"] = WeekNow * Week;
            r["EndTime"] = (WeekNow + 1) * Week;
            r["WeekID"] = WeekNow;
            r["SeasonID"] = 1;
            r["WeekBossID"] = (int?)boss["WEEK_BOSS_ID"] ?? 0;
            r["BossHp"] = club.WeekBossHp;
            r["WeekTicket"] = new JsonObject
            {
                ["PeriodLeft"] = Math.Max(0, WeekBossFree - MyWeekRuns(club).Count), ["CompensateLeft"] = 0, ["DiamondUsed"] = 0, ["DiamondMax"] = 0, ["DiamondCost"] = 0,
            };
            r["Historys"] = new JsonArray(MyWeekRuns(club).Select(x => (JsonNode)new JsonObject
            {
                ["RoundID"] = x.StartTime, ["WeekBossID"] = x.BossID, ["TotalDamage"] = x.Damage,
            }).ToArray());
        }

        /// <summary>room|cWB: a run against the club's week boss while the member has runs left this week.</summary>
        private void RoomClubWeekBoss(JsonObject q, JsonObject r)
        {
            Club club = MyClub;
            int characterId = Int(q, "SelectCharacterID") ?? 0;
            JsonObject boss = club == null ? null : WeekBossOf(club);
            if (boss == null || !_account.Characters.Any(c => c.CharacterID == characterId) || _table is { Ended: false, State: not BattleTable.StateMatched })
            {
                Fail(r, "boss not open");
                return;
            }
            if (!WeekBossOpenDay(ServerNow.DayOfWeek))
            {
                Fail(r, "the week boss is closed today");
                return;
            }
            if (MyWeekRuns(club).Count >= WeekBossFree)
            {
                r["e"] = ErrDayBossRuns;
                r["ErrString"] = "no runs left this week";
                return;
            }
            _story = null;
            _clubFight = new ClubFight
            {
                Mode = MatchWeekBoss, CharacterID = characterId,
                Skills = SkillsOf(characterId, IntsOf(q, "SelectSkillIDs").Where(x => x != null).Select(x => (int)x).ToList()),
            };
            club.WeekBossRuns.Add(new Club.BossRun { AccountID = _account.ID, BossID = (int?)boss["WEEK_BOSS_ID"] ?? 0, StartTime = Program.NowMs() });
            WeekBossRound(club, boss, r);
        }

        /// <summary>A round of the run against the club's boss, which starts with the HP the club has left it.</summary>
        private void WeekBossRound(Club club, JsonObject boss, JsonObject r)
        {
            ClubFight fight = _clubFight;
            fight.Boss = boss;
            fight.Round++;
            int sceneId = (int?)boss["SCENE_ID"] ?? 0;
            (_, BattleTable.Side foe) = NewMonsterTable(fight.CharacterID, fight.Skills, sceneId, (int?)boss["MONSTER_ID"] ?? 0);
            foe.HP = Math.Min(foe.MaxHP, club.WeekBossHp);
            _state.Save();
            r["State"] = "Success";
            r["IsOk"] = true;
            r["SceneID"] = sceneId;
            _pushes.Add(TableInit());
        }

        /// <summary>user|next of a week boss run: the next round, after a round that felled the boss.</summary>
        private bool WeekBossNext(JsonObject r)
        {
            ClubFight fight = _clubFight;
            if (fight is not { Mode: MatchWeekBoss } || fight.Finish != null || _table == null || !_table.Ended) return false;
            r["IsOk"] = true;
            var room = new JsonObject { ["t"] = "room", ["m"] = "cWB", ["e"] = 0, ["ErrString"] = "" };
            WeekBossRound(MyClub, WeekBossOf(MyClub), room);
            _pushes.Insert(0, room);
            return true;
        }

        /// <summary>A week boss round's result: its damage comes off the club's boss; a boss felled moves the club to the
        /// next level and the run on to its next round, else the run ends with table|finishCWB.</summary>
        private JsonObject WeekBossSettle(BattleTable table, ClubFight fight, Club club)
        {
            long before = Math.Min(club.WeekBossHp, (long)table.Bot.MaxHP);
            long damage = Math.Max(0, before - (long)Math.Max(0, table.Bot.HP));
            fight.Damage += damage;
            club.WeekBossHp -= damage;
            bool felled = club.WeekBossHp <= 0;
            var bosses = WeekBosses();
            if (felled && club.WeekBossLevel + 1 < bosses.Count)
            {
                club.WeekBossLevel++;
                club.WeekBossHp = MonsterHp(_state, bosses[club.WeekBossLevel]);
            }
            Club.BossRun run = club.WeekBossRuns.LastOrDefault(x => x.AccountID == _account.ID);
            if (run != null) run.Damage = fight.Damage;
            bool more = felled && fight.Round < WeekBossRounds && club.WeekBossHp > 0;
            _state.Save();
            JsonObject Player(BattleTable.Side s) => new JsonObject
            {
                ["Account"] = s.Account, ["NickName"] = s.NickName, ["CharacterID"] = s.CharacterID, ["Icon"] = s.Icon, ["IconFrame"] = s.IconFrame,
                ["HP"] = s.HP, ["ResultType"] = table.ResultTypeOf(s), ["Awards"] = new JsonArray(),
                ["StatisticsTotalDmgAtkValue"] = s.DamageDealt, ["StatisticsTotalDefAtkValue"] = table.Other(s).DamageDealt,
            };
            JsonObject result = BattleTable.Packet("result", Player(table.User), Player(table.Bot));
            result["MatchType"] = MatchWeekBoss;
            result["ResultMode"] = table.ResultMode;
            result["CurRoundCount"] = fight.Round;
            result["MaxRoundCount"] = more ? WeekBossRounds : fight.Round;
            if (more) return result;
            JsonObject finish = BattleTable.Packet("finishCWB",
                new JsonObject { ["Account"] = table.User.Account, ["ResultType"] = table.ResultTypeOf(table.User), ["Awards"] = new JsonArray() },
                new JsonObject { ["Account"] = table.Bot.Account, ["ResultType"] = table.ResultTypeOf(table.Bot), ["Awards"] = new JsonArray() });
            finish["TableID"] = table.RoundID;
            finish["TableRoundCount"] = fight.Round;
            finish["Damage"] = fight.Damage;
            fight.Finish = finish;
            return result;
        }

        /// <summary>Race rounds a season, race days a round, and each NPC club's meters an hour (40 m, 10 m more for each
        /// NPC after the first); all guessed. ClubSetting: a member's runs a round (CLUB_RACE_ROUND_RUN) and each pace's
        /// win and lose meters (CLUB_RACE_PACE_M).</summary>
        private const int RaceRounds = 4, RaceDays = 3, RaceNpcMeters = 40;
        private int RaceRoundRuns => (int)ClubSetting("CLUB_RACE_ROUND_RUN");
        private List<List<int>> RacePaceM => ClubSetting("CLUB_RACE_PACE_M").AsArray().Select(SpecData.Ints).ToList();

        /// <summary>The race calendar of now: season, round (1..4), race day (1..3) and the day's window.</summary>
        private static (long Season, int Round, int Day, long DayStart) RaceNow()
        {
            DateTimeOffset now = ServerNow;
            long dayNo = (long)(now - DateTimeOffset.UnixEpoch.ToOffset(ServerOffset)).TotalDays;
            long start = new DateTimeOffset(now.Date, ServerOffset).ToUnixTimeMilliseconds();
            return (dayNo / (RaceRounds * RaceDays), (int)(dayNo % (RaceRounds * RaceDays)) / RaceDays + 1, (int)(dayNo % RaceDays) + 1, start);
        }

        /// <summary>club|racegroupinfo: the race calendar, the club's sign-up and its group (the club and the NPC clubs,
        /// ranked by this round's meters).</summary>
        private void ClubRaceGroupInfo(JsonObject r)
        {
            Club club = MyClub;
            if (club == null) { ClubError(r, ErrClubNotFound); return; }
            var (season, round, day, dayStart) = RaceNow();
            long roundStart = dayStart - (day - 1) * DayMs;
            bool signed = AutoSignedUp(club);
            var ranked = RaceGroupOf(club);
            Club.RaceRunner runner = RunnerOf(club);
            Club.Member me = MemberOf(club, _account.ID);
            r["ServerNow"] = Program.NowMs();
            r["SeasonID"] = season;
            r["Round"] = round;
            r["Day"] = day;
            r["OpenAt"] = dayStart;
            r["CloseAt"] = dayStart + DayMs;
            r["SignupState"] = signed ? 2 : 1;
            r["SignupEndAt"] = roundStart + RaceDays * DayMs;
            r["CanManage"] = me != null && me.Role >= 2;
            r["JoinFromRound"] = signed ? 1 : round;
            r["InRoster"] = signed;
            r["RosterState"] = signed ? 1 : 0;
            r["RunsLeft"] = signed ? RaceRunsLeft(club) : 0;
            r["RoundNetM"] = runner.NetM;
            r["RoundContribM"] = runner.ContribM;
            r["GapAheadM"] = GapAhead(ranked);
            r["MyRank"] = (int)ranked.First(g => (bool)g["IsMine"])["Rank"];
            r["MyRoundM"] = (long)ranked.First(g => (bool)g["IsMine"])["RoundM"];
            r["Group"] = new JsonArray(ranked.Select(g => (JsonNode)g).ToArray());
            r["AutoSignup"] = club.RaceAutoSignup;
            r["NextMilestoneM"] = RaceMilestones().Select(x => x.M).FirstOrDefault(x => x > (long)r["MyRoundM"]);
        }

        /// <summary>The club's race group of a round (this one by default): the club and, once signed up for the season,
        /// the NPC clubs (whose meters run the round's hours so far), ranked by meters, with the points of their rank
        /// (CLUB_RACE_ROUND_POINT).</summary>
        private List<JsonObject> RaceGroupOf(Club club, long season = -1, int round = 0)
        {
            var (nowSeason, nowRound, day, dayStart) = RaceNow();
            if (season < 0) (season, round) = (nowSeason, nowRound);
            long roundStart = dayStart - (day - 1) * DayMs;
            bool signed = club.RaceSeason == season || club.RacePrevSeason == season;
            long hours = (season, round).CompareTo((nowSeason, nowRound)) switch
            {
                < 0 => RaceDays * 24, 0 => (Program.NowMs() - roundStart) / 3600000L, _ => 0,
            };
            var group = new List<JsonObject>
            {
                new JsonObject
                {
                    ["ClubID"] = club.ClubID, ["IsNPC"] = false, ["Name"] = club.Name, ["Badge"] = club.BadgeID, ["IsMine"] = true,
                    ["RoundM"] = club.RaceMeters.TryGetValue($"{season}:{round}", out long m) ? m : 0,
                },
            };
            if (signed)
                group.AddRange(_state.Spec.Settings("ClubRaceNpcs").Where(n => (int?)n["ENABLED"] == 1).Take(7).Select((n, i) => new JsonObject
                {
                    ["ClubID"] = -((long?)n["NPC_ID"] ?? 0), ["IsNPC"] = true, ["NameMsgID"] = (int?)n["NPC_NAME_MSG_ID"] ?? 0, ["IsMine"] = false,
                    ["RoundM"] = hours * (RaceNpcMeters + 10 * i),
                }));
            var ranked = group.OrderByDescending(g => (long)g["RoundM"]).ToList();
            var points = SpecData.Ints(ClubSetting("CLUB_RACE_ROUND_POINT"));
            for (int i = 0; i < ranked.Count; i++)
            {
                ranked[i]["Rank"] = i + 1;
                ranked[i]["Point"] = i < points.Count ? points[i] : 0;
            }
            return ranked;
        }

        /// <summary>club|racegroupsignup: a vice leader or the leader signs the club up for this season.</summary>
        private void ClubRaceGroupSignup(JsonObject r)
        {
            Club club = MyClub;
            Club.Member me = club == null ? null : MemberOf(club, _account.ID);
            if (me == null || me.Role < 2) { ClubError(r, ErrClubRight); return; }
            SignUpRace(club);
            _state.Save();
            r["SeasonID"] = club.RaceSeason;
            r["SignupState"] = 2;
        }
    }
}
