/*
 * Drives GameSocket's club battle handlers through reflection on one socket built for a one-club
 * server state. The constructor makes a ServerState whose only club holds the test account at role
 * 3, then creates GameSocket through its non-public constructor. Ask calls a handler from the
 * static Handlers table with a response that starts at e 0. EndWithBossAt ends the private table
 * at a chosen boss HP share and runs Settled for the packets that follow. Run builds a race table
 * and a RankedMatch and calls RaceFinish. xUnit builds a new instance for each test, so each test
 * starts from a fresh state and a fresh socket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's club battle rules: the daily boss's grade by the HP it is left with, its prize, and
    /// the day's free challenges; the week boss's HP shared by the club's runs, its levels and a run's rounds; the race group's sign-up.</summary>
    public class ClubBattleRulesTests
    {
        /// <summary>
        /// Non-public instance members: the constructor, the _table, _state and _account fields,
        /// and the Settled and RaceFinish methods.
        /// </summary>
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly GameSocket _socket;

        public ClubBattleRulesTests()
        {
            // A fresh state per test instance, so day runs, week tickets and race runs all start
            // unused.
            var state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));
            Account account = state.AccountFor("club-battle-rules");
            account.ClubID = 1;
            // Role 3 is the top role here; the race sign-up test later lowers it to check the
            // rights.
            state.Clubs.Add(new Club { ClubID = 1, Members = { new Club.Member { AccountID = account.ID, Role = 3 } } });
            // The constructor is non-public, so Activator is given the Own flags; its third
            // argument is passed as null.
            _socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), Own, null, new object[] { state, account, null }, null);
        }

        /// <summary>A request through the server's own handler.</summary>
        private JsonObject Ask(string key, JsonObject q)
        {
            // The Handlers table is a static non-public field keyed by route strings such as
            // "club|dailybossinfo"; each value is a delegate taking the socket, the request and
            // the response.
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // A handler that does not set "e" leaves 0, which these tests read as success.
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers[key]).DynamicInvoke(_socket, q, r);
            return r;
        }

        /// <summary>Ends the table with the boss left at that share of its HP; the packets that follow.</summary>
        private List<JsonObject> EndWithBossAt(float share)
        {
            var table = (BattleTable)typeof(GameSocket).GetField("_table", Own).GetValue(_socket);
            // With share 0.4 and a MaxHP of 1000, for example, the boss is left with 400 HP.
            table.Bot.HP = table.Bot.MaxHP * share;
            // A boss left with any HP wins the table; at share 0 the user wins.
            table.End(table.ResultMode, share > 0 ? table.Bot : table.User);
            // ToList runs the whole packet sequence, so settlement has taken place before the test
            // reads state or packets.
            return ((IEnumerable<JsonObject>)typeof(GameSocket).GetMethod("Settled", Own).Invoke(_socket, new object[] { table })).ToList();
        }

        /// <summary>The table|finishCRG of a race run at that pace with those round results.</summary>
        private JsonObject Run(int pace, params int[] rounds)
        {
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            // The race side's Account is the member's account ID written as text, which ties the
            // run to the test account.
            var side = new BattleTable.Side { Account = state.Clubs[0].Members[0].AccountID.ToString() };
            var table = new BattleTable(state.Spec, 1, 3, side, new BattleTable.Side { Account = "npc1", IsBot = true }, new Random(1));
            // Round is the number of round results passed, and Results holds them in order.
            var match = new GameSocket.RankedMatch { Pace = pace, Round = rounds.Length };
            match.Results.AddRange(rounds);
            // RaceFinish returns the finish packet built for that match and table.
            return (JsonObject)typeof(GameSocket).GetMethod("RaceFinish", Own).Invoke(_socket, new object[] { match, table });
        }

        [Fact]
        public void A_daily_boss_run_is_graded_by_the_hp_left_and_a_second_run_of_the_day_is_refused()
        {
            // Before any run, every boss of the day shows StartTime 0.
            JsonArray today = Ask("club|dailybossinfo", new JsonObject())["List"].AsArray();
            Assert.NotEmpty(today);
            Assert.All(today, b => Assert.Equal("0", b["StartTime"].ToJsonString()));
            // The challenge names the first listed boss and character 100001.
            var challenge = new JsonObject { ["ClubDayBossID"] = (int)today[0]["DayBossID"], ["SelectCharacterID"] = 100001 };

            JsonObject room = Ask("room|cDB", challenge);
            Assert.True((bool)room["IsOk"]);
            List<JsonObject> packets = EndWithBossAt(0.4f);                   // at or below 50%: grade B
            JsonObject finish = packets.Single(p => (string)p["m"] == "finishCDB");
            Assert.Equal("B", (string)packets.Single(p => (string)p["m"] == "result")["Players"][0]["ClubDailyBoss"]["Grade"]);
            Assert.Equal(20, (long)finish["Players"][0]["Awards"][0]["Amount"]);   // PRIZE_B: 20 club coin
            // Only the sign of Damage is checked here.
            Assert.True((int)finish["Damage"] >= 0);

            // After the run exactly one boss shows a nonzero StartTime, and it keeps the grade the
            // run earned.
            JsonObject run = Ask("club|dailybossinfo", new JsonObject())["List"].AsArray().OfType<JsonObject>().Single(b => b["StartTime"].ToJsonString() != "0");
            Assert.Equal("B", (string)run["Grade"]);

            JsonObject again = Ask("room|cDB", challenge);                    // MINOR_DAILY_FREE 1: used up
            Assert.Equal(GameSocket.ErrDayBossRuns, (int)again["e"]);
            // A refused challenge leaves IsOk unset in the response.
            Assert.Null(again["IsOk"]);
        }

        [Fact]
        public void A_felled_week_boss_moves_the_club_to_its_next_level_and_the_run_on_while_a_lost_round_ends_it()
        {
            // Starts a week boss run with character 100001.
            Assert.True((bool)Ask("room|cWB", new JsonObject { ["SelectCharacterID"] = 100001 })["IsOk"]);
            // Read before any damage, so it is the boss's full HP at its first level.
            long fullHp = (long)Ask("club|weekbossinfo", new JsonObject())["BossHp"];
            JsonObject felled = EndWithBossAt(0).Single(p => (string)p["m"] == "result"); // the boss falls: a next round follows
            // A felled boss leaves rounds to go: CurRoundCount stays below MaxRoundCount.
            Assert.True((int)felled["CurRoundCount"] < (int)felled["MaxRoundCount"]);
            // "user|next" moves the run on to its next round.
            JsonObject next = Ask("user|next", new JsonObject());
            Assert.True((bool)next["IsOk"]);
            JsonObject week = Ask("club|weekbossinfo", new JsonObject());
            Assert.Equal(102, (int)week["WeekBossID"]);                         // the club's boss is at its next level

            List<JsonObject> lost = EndWithBossAt(0.5f);                        // the next round is lost: the run ends
            JsonObject finish = lost.Single(p => (string)p["m"] == "finishCWB");
            // The run's damage sums the rounds: the whole first boss, then half the next; with
            // fullHp 1000 the finish reports 1500.
            Assert.Equal(fullHp + fullHp / 2, (long)finish["Damage"]);
            week = Ask("club|weekbossinfo", new JsonObject());
            Assert.Equal(fullHp / 2, (long)week["BossHp"]);                     // the club's boss keeps the HP it was left
            // The week ticket is used up, so a new challenge below is refused with a nonzero code.
            Assert.Equal(0, (int)week["WeekTicket"]["PeriodLeft"]);
            Assert.NotEqual(0, (int)Ask("room|cWB", new JsonObject { ["SelectCharacterID"] = 100001 })["e"]);
        }

        [Fact]
        public void Only_a_vice_leader_or_the_leader_signs_the_club_up_and_its_race_group_then_holds_the_npc_clubs()
        {
            // The member's role is changed in place on the shared state, so the handlers read the
            // new role on the next call.
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            Club.Member me = state.Clubs[0].Members[0];
            me.Role = 1;                                                        // a cadre may not
            // Role 1 is refused the sign-up with ErrClubRight.
            Assert.Equal(GameSocket.ErrClubRight, (int)Ask("club|racegroupsignup", new JsonObject())["e"]);
            JsonObject info = Ask("club|racegroupinfo", new JsonObject());
            // Not yet signed up, the club shows SignupState 1 and a group of itself alone.
            Assert.Equal(1, (int)info["SignupState"]);
            Assert.Single(info["Group"].AsArray());

            // Role 2 may sign up; the handler answers with SignupState 2.
            me.Role = 2;
            Assert.Equal(2, (int)Ask("club|racegroupsignup", new JsonObject())["SignupState"]);
            info = Ask("club|racegroupinfo", new JsonObject());
            Assert.Equal(2, (int)info["SignupState"]);
            Assert.Equal(8, info["Group"].AsArray().Count);                     // the club and seven NPC clubs, ranked
            // Ranks come back as 1 to 8 in list order.
            Assert.Equal(Enumerable.Range(1, 8), info["Group"].AsArray().Select(g => (int)g["Rank"]));
        }

        [Fact]
        public void A_race_run_moves_the_members_net_by_its_pace_and_the_club_by_the_contribution_it_adds_while_runs_are_left()
        {
            // Three character picks; each request gets a DeepClone because a JsonNode can belong
            // to only one parent.
            var selects = new JsonArray(new[] { 100001, 100002, 100003 }.Select(id => (JsonNode)new JsonObject { ["CharacterID"] = id }).ToArray());
            Assert.Equal(GameSocket.ErrRaceNotInRoster, (int)Ask("room|cRG", new JsonObject { ["Selects"] = selects.DeepClone() })["e"]);   // not signed up
            Ask("club|racegroupsignup", new JsonObject());
            JsonObject entry = Ask("club|racegroupentryinfo", new JsonObject());
            Assert.Equal(new[] { 300, -50 }, entry["Paces"][1].AsObject().Select(p => (int)p.Value));   // CLUB_RACE_PACE_M's second pace

            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            // Short names for the round results fed to Run.
            const int W = BattleTable.ResultVictory, L = BattleTable.ResultDefeat;
            // After this run the member's net is -150; contribution counts only the net above
            // zero, so max(0, -150) - 0 = 0 is added.
            JsonObject lost = Run(2, L, L)["Players"][0].AsObject();             // a loss below zero adds nothing to the club
            Assert.Equal((-150L, 0L, 0L), ((long)lost["RoundNetAfter"], (long)lost["ContribDelta"], (long)lost["ClubRoundM"]));
            // The net goes from -150 to 150; contribution is max(0, 150) - max(0, -150) = 150, and
            // the club's round total becomes 150.
            JsonObject won = Run(1, W, L, W)["Players"][0].AsObject();          // a win counts only what lifts the net above zero
            Assert.Equal((150L, 150L, 150L), ((long)won["RoundNetAfter"], (long)won["ContribDelta"], (long)won["ClubRoundM"]));
            // The net goes from 150 to 0; contribution is 0 - 150 = -150, and the club's round
            // total drops back to 0.
            JsonObject again = Run(2, L, L)["Players"][0].AsObject();            // a loss takes back what it drops of the counted net
            Assert.Equal((0L, -150L, 0L), ((long)again["RoundNetAfter"], (long)again["ContribDelta"], (long)again["ClubRoundM"]));
            Assert.Equal(6, (int)again["RunsLeft"]);
            JsonObject round = Ask("club|racegrouproundresult", new JsonObject { ["Round"] = 0 });   // this round, points by rank (CLUB_RACE_ROUND_POINT)
            // Points fall with rank: rank 1 gets 8 and rank 8 gets 1.
            Assert.Equal(9 - (int)round["MyRank"], (int)round["MyPoint"]);

            // The club holds a single runner entry, the test account's, after the runs above.
            state.Clubs[0].RaceRunners.Values.Single().Runs = 9;                 // CLUB_RACE_ROUND_RUN used up
            Assert.Equal(GameSocket.ErrRaceNoRuns, (int)Ask("room|cRG", new JsonObject { ["Selects"] = selects.DeepClone() })["e"]);
        }

        [Fact]
        public void A_race_prize_the_club_earned_goes_once_to_a_member_who_ran_enough_in_its_round()
        {
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            var account = (Account)typeof(GameSocket).GetField("_account", Own).GetValue(_socket);
            // The season before the current one.
            long last = (long)Ask("club|racegroupprizeinfo", new JsonObject())["SeasonID"] - 1;
            state.Clubs[0].RaceSeason = last;                                    // the last season is over
            // RaceRuns keys read "account:season:round"; three runs are recorded in round 1 of the
            // last season.
            state.Clubs[0].RaceRuns[$"{account.ID}:{last}:1"] = 3;               // CLUB_RACE_QUAL_RUN_ROUND runs in round 1 only
            // Re-asks on every call, so each read shows the state after the last prize request.
            JsonArray Records() => Ask("club|racegroupprizegetrecord", new JsonObject())["Records"].AsArray();
            Assert.Equal(new[] { "1", "3", "3", "3", "3" }, Records().Select(x => (string)x["State"]));   // rounds 1-4, then the season (2 rounds needed)
            JsonObject Get(JsonNode record) => Ask("club|racegroupprizeget", new JsonObject
            {
                ["SeasonID"] = record["SeasonID"].DeepClone(), ["Source"] = int.Parse((string)record["Source"]), ["Round"] = record["Round"].DeepClone(), ["PrizeID"] = record["PrizeID"].DeepClone(),
            });
            // Gold is read before the first take so both the gain and the refused second take can
            // be checked.
            long gold = account.GoldCoin;
            Assert.Equal(0, (int)Get(Records()[0])["e"]);                          // rank 8 of 8: 60725, the Prizes row of 100 gold
            // Taking moves the record's State from "1" to "2" and adds 100 gold.
            Assert.Equal((gold + 100, "2"), (account.GoldCoin, (string)Records()[0]["State"]));
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)Get(Records()[0])["e"]);   // taken already
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)Get(Records()[1])["e"]);   // not qualified
            // The refused requests left gold where the first take put it.
            Assert.Equal(gold + 100, account.GoldCoin);
        }

        [Fact]
        public void A_past_weeks_club_rank_prize_goes_once_to_a_member_who_fought_in_it()
        {
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            var account = (Account)typeof(GameSocket).GetField("_account", Own).GetValue(_socket);
            // Week IDs count whole 7-day spans of milliseconds; `at` is one millisecond into last
            // week.
            long last = (long)Ask("club|weekbossinfo", new JsonObject())["WeekID"] - 1, at = last * 7 * 86400000L + 1;
            state.Clubs[0].BossWeek = last;                                       // last week's runs: 500 here, 900 by another club
            state.Clubs[0].WeekBossRuns.Add(new Club.BossRun { AccountID = account.ID, StartTime = at, Damage = 500 });
            // A second club with more damage in the same week, which ranks the test club second.
            state.Clubs.Add(new Club { ClubID = 2, BossWeek = last, WeekBossRuns = { new Club.BossRun { AccountID = 99, StartTime = at, Damage = 900 } } });
            Ask("club|weekbossinfo", new JsonObject());                           // this week starts; last week's runs stay for the prize
            JsonNode Record() => Ask("club|weekbossclubrankprizegetrecord", new JsonObject())["Records"].AsArray().Single();
            // Last week's record: rank 2 behind 900 damage, prize 60302, earned and not yet taken.
            Assert.Equal((last, 2, 60302, true, false), ((long)Record()["WeekID"], (int)Record()["Rank"], (int)Record()["PrizeID"], (bool)Record()["IsDone"], (bool)Record()["IsGeted"]));
            JsonObject Get() => Ask("club|weekbossclubrankprizeget", new JsonObject { ["WeekID"] = last });
            Assert.Equal(30L, (long)Get()["Awards"][0]["Amount"]);              // rank 2: 60302, the Prizes row of 30 club medals
            // Taking marks the record IsGeted.
            Assert.True((bool)Record()["IsGeted"]);
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)Get()["e"]);          // taken already
        }

        [Fact]
        public void A_past_weeks_evaluation_and_plan_prizes_go_once_to_a_member_active_in_it()
        {
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            var account = (Account)typeof(GameSocket).GetField("_account", Own).GetValue(_socket);
            Club club = state.Clubs[0];
            long last = (long)Ask("club|weekbossinfo", new JsonObject())["WeekID"] - 1, at = last * 7 * 86400000L + 1;
            // The member joined at the start of last week, so it counts as a member for that
            // week's prizes.
            club.Members[0].JoinTime = at;
            (club.PlanWeek, club.PlanBought, club.PlanActivateTime, club.CostWeek, club.WeekCost, club.Exp) = (last, 1, at, last, 100, 500);
            JsonNode Plan() => Ask("club|planprizegetrecord", new JsonObject())["Records"].AsArray().Single();
            JsonArray Evals() => Ask("club|evaluationprizegetrecord", new JsonObject())["Records"].AsArray();
            // Without active days last week the plan prize is not earned and no evaluation record
            // is offered.
            Assert.False((bool)Plan()["IsDone"]);                                 // not active in last week: nothing earned
            Assert.Empty(Evals());
            // Marks the member active on all seven days of last week, as UTC dates in yyyyMMdd
            // form.
            club.ActiveDays[account.ID] = Enumerable.Range(0, 7).Select(d => DateTimeOffset.FromUnixTimeMilliseconds(at + d * 86400000L).UtcDateTime.ToString("yyyyMMdd")).ToList();

            // Last week: experience, construction and every day entered, 75 of 100: 750 reaches A (700), EVAL tier 4
            // (CLUB_PRIZE_ID 8, 50 medals); rank 1 of 1: EVAL_RANK 9 (20 medals).
            JsonNode eval = Evals().Single();
            // Grade A with grade prize 8 and rank prize 9, earned and not yet taken.
            Assert.Equal(("A", 8, 9, true, false), ((string)eval["Grade"], (int)eval["GradePrizeID"], (int)eval["RankPrizeID"], (bool)eval["IsDone"], (bool)eval["IsGeted"]));
            JsonObject GetEval() => Ask("club|evaluationprizeget", new JsonObject { ["WeekID"] = last });
            // The grade prize comes first (50), then the rank prize (20).
            Assert.Equal(new[] { 50L, 20L }, GetEval()["Awards"].AsArray().Select(a => (long)a["Amount"]));
            Assert.True((bool)Evals().Single()["IsGeted"]);
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)GetEval()["e"]);      // taken already

            // This week's plan bought keeps last week's on record (this week's is not offered yet); its PLAN_PRIZE_ID 1 is 100 gold.
            club.Fund = 10;
            Assert.Equal(0, (int)Ask("club|planbuy", new JsonObject { ["PlanLevel"] = 1 })["e"]);
            // The plan record still shows last week, now earned, after this week's plan was
            // bought.
            Assert.Equal((last, true), ((long)Plan()["WeekID"], (bool)Plan()["IsDone"]));
            long gold = account.GoldCoin;
            JsonObject GetPlan() => Ask("club|planprizeget", new JsonObject { ["WeekID"] = last });
            // The take succeeds with e 0.
            Assert.Equal(0, (int)GetPlan()["e"]);
            Assert.Equal((gold + 100, true), (account.GoldCoin, (bool)Plan()["IsGeted"]));
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)GetPlan()["e"]);
            // The refused second take left gold unchanged.
            Assert.Equal(gold + 100, account.GoldCoin);
        }

        [Fact]
        public void Milestones_the_club_reached_the_season_qualification_and_each_run_earn_their_prizes_once()
        {
            var state = (ServerState)typeof(GameSocket).GetField("_state", Own).GetValue(_socket);
            var account = (Account)typeof(GameSocket).GetField("_account", Own).GetValue(_socket);
            Club club = state.Clubs[0];
            long last = (long)Ask("club|racegroupprizeinfo", new JsonObject())["SeasonID"] - 1;
            club.RaceSeason = last;
            // Three runs in each of rounds 1 and 2, which meets the season's two qualified rounds.
            club.RaceRuns[$"{account.ID}:{last}:1"] = club.RaceRuns[$"{account.ID}:{last}:2"] = 3;   // two qualified rounds: the season's
            // RaceMeters keys read "season:round"; 9000 m in round 1 reaches both the 6000 and the
            // 9000 m tiers.
            club.RaceMeters[$"{last}:1"] = 9000;                                                       // round 1 reached 6000 and 9000 m
            // Keeps only Source 1 and 4 records: the milestones and the season's qualify prize.
            List<JsonNode> Earned() => Ask("club|racegroupprizegetrecord", new JsonObject())["Records"].AsArray().Where(x => (string)x["Source"] is "1" or "4").ToList();
            // Each record reads "Source:Round:PrizeID:State"; all three are at State "1", earned
            // and open to take.
            Assert.Equal(new[] { "1:1:60711:1", "1:1:60712:1", "4:0:60757:1" }, Earned().Select(x => $"{x["Source"]}:{x["Round"]}:{x["PrizeID"]}:{x["State"]}"));
            JsonObject Get(JsonNode record) => Ask("club|racegroupprizeget", new JsonObject
            {
                ["SeasonID"] = record["SeasonID"].DeepClone(), ["Source"] = int.Parse((string)record["Source"]), ["Round"] = record["Round"].DeepClone(), ["PrizeID"] = record["PrizeID"].DeepClone(),
            });
            Assert.Equal(new[] { 10L, 20L, 100L }, Earned().Select(x => (long)Get(x)["Awards"][0]["Amount"]));   // tiers 1-2 in club medals, the qualify prize in gold
            // After one take each, every record is at State "2".
            Assert.All(Earned(), x => Assert.Equal("2", (string)x["State"]));
            // A second take of the first milestone is refused.
            Assert.Equal(GameSocket.ErrRacePrizeNone, (int)Get(Earned()[0])["e"]);

            Ask("club|racegroupsignup", new JsonObject());                      // a run's prize comes with its finish: WIN, LOSE for a tie
            Assert.Equal(20L, (long)Run(0, BattleTable.ResultVictory)["Players"][0]["Awards"][0]["Amount"]);
            Assert.Equal(10L, (long)Run(0, BattleTable.ResultTie)["Players"][0]["Awards"][0]["Amount"]);
            // The two finished runs above are counted as run prizes.
            Assert.Equal(2, (int)Ask("club|racegroupprizeinfo", new JsonObject())["RunPrizeCount"]);
        }
    }
}
