/*
 * Checks the season milestone info for event 110. It covers personal points from an account's
 * valid battles and, for a club member, the club's summed points, its count of members active
 * during the event, and a target scaled by that count. Each test puts accounts and a club into one
 * `ServerState`. `Info` then makes a socket for the account being asked about and invokes the
 * `seasonactivity|milestoneinfo` handler from the static handler table. This way the same club
 * figures can be read through any member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using GameServer;
using Xunit;

namespace Program.Tests.Server
{
    /// <summary>The server stand-in's season milestone (event 110): a member's club side is its members' points against a
    /// target per active member; a player with no club has none.</summary>
    public class MilestoneRulesTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own state. Both tests
        /// can add a club with `ClubID` 1 without seeing each other's club.
        /// </summary>
        private readonly ServerState _state = new ServerState(new SpecData(Path.Combine(AppContext.BaseDirectory, "data")));

        /// <summary>seasonactivity|milestoneinfo of event 110 for that account, through the server's own handler.</summary>
        private JsonObject Info(Account account)
        {
            var socket = (GameSocket)Activator.CreateInstance(typeof(GameSocket), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _state, account, null }, null);
            var handlers = (IDictionary)typeof(GameSocket).GetField("Handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var r = new JsonObject { ["e"] = 0 };
            ((Delegate)handlers["seasonactivity|milestoneinfo"]).DynamicInvoke(socket, new JsonObject { ["EventID"] = 110 }, r);
            return r;
        }

        private const long Day = 1767312000000;                                         // 2026-01-02, the event's second day

        [Fact]
        public void A_member_gets_its_clubs_points_and_the_target_per_member_by_its_active_members()
        {
            Account leader = _state.AccountFor("milestone-leader"), member = _state.AccountFor("milestone-member");
            // `Day + 1` is one millisecond later, so it falls on the same day as `Day`. Only the
            // third entry, a full day later, starts a new day.
            leader.ValidBattles.AddRange(new[] { Day, Day + 1, Day + 86400000L });      // two a day, then one: 2 × 10 + 10
            member.ValidBattles.Add(Day);                                               // 10
            leader.ClubID = member.ClubID = 1;
            var club = new Club { ClubID = 1, Members = { new Club.Member { AccountID = leader.ID, Role = 3 }, new Club.Member { AccountID = member.ID } } };
            club.ActiveDays[leader.ID] = new List<string> { "20251231", "20260105" };   // in the club room during the event
            club.ActiveDays[member.ID] = new List<string> { "20251231" };               // only before it opened
            _state.Clubs.Add(club);

            // Asking as the member, who has only 10 points, shows that the club side sums both
            // members' battles.
            JsonObject info = Info(member);
            Assert.Equal(10, (int)info["PersonalPoint"]);
            Assert.Equal(1, (int)info["ClubID"]);
            // 40 is the leader's 30 plus the member's 10.
            Assert.Equal(40, (int)info["ClubPoint"]);
            // Only the leader has an active day inside the event. The member's one day lies before
            // it opened, so it does not count.
            Assert.Equal(1, (int)info["ActiveMemberCount"]);
            Assert.Equal(1000, (int)info["ClubTarget"]);                                // TARGET_PER_MEMBER × 1
            // A day inside the event makes the member active, so the count becomes 2 and the
            // target 2000. Reading it through the leader shows both members see the same club
            // values.
            club.ActiveDays[member.ID].Add("20260103");
            Assert.Equal(2000, (int)Info(leader)["ClubTarget"]);
        }

        [Fact]
        public void A_player_with_no_club_gets_its_own_points_and_no_club_side()
        {
            Account alone = _state.AccountFor("milestone-alone");
            alone.ValidBattles.Add(Day);
            // The club lists only a different account ID, and `alone` keeps its default `ClubID`.
            // The club that exists in the state must therefore not be applied to it.
            _state.Clubs.Add(new Club { ClubID = 1, Members = { new Club.Member { AccountID = alone.ID + 1, Role = 3 } } });

            JsonObject info = Info(alone);
            Assert.Equal(10, (int)info["PersonalPoint"]);
            Assert.Equal(0, (int)info["ClubID"]);
            // Summing the three club fields checks in one assert that none is set.
            Assert.Equal(0, (int)info["ClubPoint"] + (int)info["ClubTarget"] + (int)info["ActiveMemberCount"]);
        }
    }
}
