/*
 * Tests GameSocket's static club rules directly on clubs and accounts built by hand, with no
 * socket or server state. Each refusal method returns 0 to allow or an error code, and each test
 * changes one condition at a time to reach each code. ClubOf builds a club whose first member, ID
 * 101, holds role 3 and the rest role 0. Further tests cover the plan upgrade check, the week's
 * evaluation score and grade, piece exchanges, the week boss ranking, invites, and sharing battle
 * records.
 */
using System.Linq;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's club rules the join and management screens rest on.</summary>
    public class ClubRulesTests
    {
        /// <summary>
        /// Member IDs run from 101 to 100 + members; only the first gets role 3.
        /// </summary>
        private static Club ClubOf(int joinType, int members, long threshold = 0) => new Club
        {
            ClubID = 1, JoinType = joinType, ScoreThreshold = threshold,
            Members = Enumerable.Range(1, members).Select(i => new Club.Member { AccountID = 100 + i, Role = i == 1 ? 3 : 0 }).ToList(),
        };

        [Fact]
        public void A_full_closed_or_too_high_club_and_a_second_club_are_refused()
        {
            var player = new Account { ID = 1, RankScore = 150 };
            // An open club with room and no threshold is joined.
            Assert.Equal(0, GameSocket.JoinRefusal(ClubOf(0, 1), player));
            // A score equal to the threshold is enough: 150 against 150 passes.
            Assert.Equal(0, GameSocket.JoinRefusal(ClubOf(1, 1, 150), player));
            Assert.Equal(GameSocket.ErrClubNotFound, GameSocket.JoinRefusal(null, player));
            Assert.Equal(GameSocket.ErrClubClosed, GameSocket.JoinRefusal(ClubOf(2, 1), player));
            // Exactly ClubMemberMax members already counts as full.
            Assert.Equal(GameSocket.ErrClubFull, GameSocket.JoinRefusal(ClubOf(0, GameSocket.ClubMemberMax), player));
            // A score of 150 below a threshold of 200 is refused.
            Assert.Equal(GameSocket.ErrClubScore, GameSocket.JoinRefusal(ClubOf(0, 1, 200), player));
            // The club below would be joined; the refusal comes from the player already having a
            // club.
            player.ClubID = 7;
            Assert.Equal(GameSocket.ErrClubJoined, GameSocket.JoinRefusal(ClubOf(0, 1), player));
        }

        [Fact]
        public void Only_a_cadre_or_higher_manages_and_only_members_below_it()
        {
            // A null target stands for reviewing applications rather than acting on a member.
            Club.Member Role(int role) => new Club.Member { Role = role };
            Assert.False(GameSocket.MayManage(Role(0), Role(0)));   // a member may not kick
            Assert.False(GameSocket.MayManage(Role(0), null));      // nor review applications
            // Role 1 may review applications and act on role 0.
            Assert.True(GameSocket.MayManage(Role(1), null));
            Assert.True(GameSocket.MayManage(Role(1), Role(0)));
            Assert.False(GameSocket.MayManage(Role(2), Role(2)));   // not an equal
            Assert.False(GameSocket.MayManage(Role(2), Role(3)));   // nor the leader
            Assert.True(GameSocket.MayManage(Role(3), Role(2)));
            // No manager at all is refused.
            Assert.False(GameSocket.MayManage(null, Role(0)));
        }

        [Fact]
        public void A_plan_upgrade_needs_the_next_rows_club_level_and_fund()
        {
            // The next plan row needs club level 2 and costs 50 of the fund.
            var next = new System.Text.Json.Nodes.JsonObject { ["CLUB_LEVEL"] = 2, ["PLAN_UPGRADE_COST"] = 50L };
            var club = new Club { Fund = 49 };
            // Level 2 is met, but the fund of 49 is one short of 50.
            Assert.Equal(GameSocket.ErrPlanFund, GameSocket.PlanUpLvRefusal(club, 2, next));     // the fund falls short
            club.Fund = 50;
            Assert.Equal(GameSocket.ErrPlanFund, GameSocket.PlanUpLvRefusal(club, 1, next));     // the club level too
            // No next row means no level above, refused with the same code.
            Assert.Equal(GameSocket.ErrPlanFund, GameSocket.PlanUpLvRefusal(club, 2, null));     // no level above
            Assert.Equal(0, GameSocket.PlanUpLvRefusal(club, 2, next));
        }

        [Fact]
        public void The_weeks_evaluation_grades_the_share_of_each_goal()
        {
            long now = GameServer.Program.NowMs();
            // Two members, 101 at role 3 and 102, so active days are shared over two.
            var club = ClubOf(0, 2);
            club.Exp = 250;                                                     // half of 500: 12.5
            // CostWeek set to the current week index, so the 150 spent counts toward this week.
            club.CostWeek = now / (7 * 86400000L);
            club.WeekCost = 150;                                                // capped at the goal: 25
            // Member 101 is active today only.
            club.ActiveDays[101] = new System.Collections.Generic.List<string> { System.DateTime.UtcNow.ToString("yyyyMMdd") };
            // Thresholds in thousandths; a 0-100 score of 75 is 750, which reaches 700.
            var gradeMin = new System.Collections.Generic.List<int> { 850, 700, 550, 400 };   // EVAL_GRADE_MIN, in thousandths
            var evaluation = GameSocket.Evaluation(club, now, gradeMin);        // one of two members' days: 12.5
            // 12.5 + 25 + 12.5 = 50, which is 500 thousandths: below 550, at least 400, so C.
            Assert.Equal(50.0, (double)evaluation["TotalScore"]);
            Assert.Equal("C", (string)evaluation["Grade"]);
            club.CostWeek--;                                                    // last week's spending counts no more
            // With the cost share gone the score is 25, that is 250 thousandths, below 400: D.
            Assert.Equal("D", (string)GameSocket.Evaluation(club, now, gradeMin)["Grade"]);
        }

        [Fact]
        public void An_exchange_needs_the_pieces_to_offer_and_is_given_once_by_another_member()
        {
            (int, int) Skill(int id) => (id < 20 ? 1 : 2, 100001);                      // 1x R, 2x SR
            var owner = new Account { ID = 101 };
            var taker = new Account { ID = 102 };
            // The owner holds pieces of skill 11, the taker pieces of skill 10; each has 50
            // vouchers.
            owner.Items = new() { ["SkillCurrency|11"] = 50, ["ClubSkillExchangeVoucher|1"] = 50 };
            taker.Items = new() { ["SkillCurrency|10"] = 50, ["ClubSkillExchangeVoucher|1"] = 50 };
            var club = ClubOf(0, 2);
            // The owner holds no pieces of skill 12 to offer.
            Assert.Equal(GameSocket.ErrExchangePieces, GameSocket.ExchangeCreateRefusal(club, owner, 10, new() { 12 }, Skill));   // no card to give
            // Skill 21 maps to rarity 2 while the wanted skill 10 maps to rarity 1.
            Assert.Equal(GameSocket.ErrExchangeSkill, GameSocket.ExchangeCreateRefusal(club, owner, 10, new() { 21 }, Skill));    // another rarity
            Assert.Equal(0, GameSocket.ExchangeCreateRefusal(club, owner, 10, new() { 11 }, Skill));
            // A hand-built order from the owner asking for skill 10 and offering 11 and 12.
            var order = new ExchangeOrder { ID = 1, OwnerID = 101, WantSkillID = 10, Rarity = 1, Offers = { 11, 12 } };
            // The owner may not take its own order.
            Assert.Equal(GameSocket.ErrExchangeOwn, GameSocket.ExchangeTakeRefusal(order, owner, 11));
            // Skill 13 is not among the order's offers.
            Assert.Equal(GameSocket.ErrExchangeOffer, GameSocket.ExchangeTakeRefusal(order, taker, 13));
            Assert.Equal(0, GameSocket.ExchangeTakeRefusal(order, taker, 11));
            // The taker picks offer 11: its 50 pieces of skill 10 go to the owner and it receives
            // 50 pieces of 11.
            GameSocket.ExchangeTrade(order, owner, taker, 11, 0);
            Assert.Equal(50, owner.Items["SkillCurrency|10"]);                  // the asked pieces
            Assert.Equal(50, owner.Items["SkillCurrency|12"]);                  // the offer not taken comes back
            Assert.Equal((50, 0), (taker.Items["SkillCurrency|11"], taker.Items["SkillCurrency|10"]));
            // The taker is given pieces again, so the next refusal comes from the closed order
            // alone.
            taker.Items["SkillCurrency|10"] = 50;
            Assert.Equal(GameSocket.ErrExchangeClosed, GameSocket.ExchangeTakeRefusal(order, taker, 12));   // a second give
            Assert.Equal(GameSocket.ErrExchangeClosed, GameSocket.ExchangeTakeRefusal(null, taker, 12));
        }

        [Fact]
        public void The_week_boss_ranking_counts_this_weeks_runs_only_most_damage_first()
        {
            // The current week index, counted the same way as CostWeek and BossWeek.
            long week = GameServer.Program.NowMs() / (7 * 86400000L);
            Club Ran(int id, long bossWeek, params long[] damage) => new Club
            {
                ClubID = id, BossWeek = bossWeek, WeekBossRuns = damage.Select(d => new Club.BossRun { AccountID = id, Damage = d }).ToList(),
            };
            // Club 2's single 800 run ranks ahead of club 1's 300 and 200; club 3 ran last week
            // and club 4 has no runs.
            var clubs = new[] { Ran(1, week, 300, 200), Ran(2, week, 800), Ran(3, week - 1, 900), Ran(4, week) };
            Assert.Equal(new[] { 2, 1 }, GameSocket.WeekBossClubRanking(clubs, week).Select(c => c.ClubID));   // last week's and no runs: out
        }

        [Fact]
        public void Only_a_cadre_invites_a_player_with_no_club_who_answers_a_live_invite_once()
        {
            var club = ClubOf(0, 2);
            var player = new Account { ID = 7 };
            // Members[1] holds role 0 and may not invite.
            Assert.Equal(GameSocket.ErrClubRight, GameSocket.InviteRefusal(club, club.Members[1], player));      // a plain member
            Assert.Equal(GameSocket.ErrInvitePlayer, GameSocket.InviteRefusal(club, club.Members[0], null));
            Assert.Equal(0, GameSocket.InviteRefusal(club, club.Members[0], player));
            long now = GameServer.Program.NowMs();
            Assert.Equal(GameSocket.ErrInviteMissing, GameSocket.InviteReplyRefusal(club, player, now));          // never invited
            // An invite exactly InviteLifeMs old already counts as expired.
            club.Invites.Add(new Club.Invitation { AccountID = 7, Time = now - GameSocket.InviteLifeMs });
            Assert.Equal(GameSocket.ErrInviteMissing, GameSocket.InviteReplyRefusal(club, player, now));          // expired
            club.Invites[0].Time = now;
            Assert.Equal(0, GameSocket.InviteReplyRefusal(club, player, now));
            // Once the player joins a club, both the answer and a new invite are refused.
            player.ClubID = 9;
            Assert.Equal(GameSocket.ErrClubJoined, GameSocket.InviteReplyRefusal(club, player, now));
            Assert.Equal(GameSocket.ErrClubJoined, GameSocket.InviteRefusal(club, club.Members[0], player));
        }

        [Fact]
        public void A_member_shares_only_its_own_battle_record_and_only_once()
        {
            var club = ClubOf(0, 1);
            // The player's only battle record has RoundID 5.
            var player = new Account { ID = 101, BattleRecords = { new Account.BattleRecord { RoundID = 5 } } };
            // Round 6 is no record of this player and is refused with the club-not-found code.
            Assert.Equal(GameSocket.ErrClubNotFound, GameSocket.ReportShareRefusal(club, player, 6));       // not its record
            Assert.Equal(GameSocket.ErrClubNotFound, GameSocket.ReportShareRefusal(null, player, 5));       // no club
            Assert.Equal(0, GameSocket.ReportShareRefusal(club, player, 5));
            // A report shared by player 101 makes a second share of round 5 a duplicate.
            club.Reports.Add(new Club.Report { SharePlayerID = 101, Record = player.BattleRecords[0] });
            Assert.Equal(GameSocket.ErrReportShared, GameSocket.ReportShareRefusal(club, player, 5));
        }
    }
}
