using System;
using System.IO;
using System.Linq;
using Xunit;
using OtherServer = Program.Tests.Jobs.OpsJobTests.OtherServer;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// Clubs, played by two players on a server whose new accounts have cleared the story stage and earned the rank
    /// score the club gate asks (--new-account), with the diamonds a club costs: each player is a game process of its
    /// own, read through its log.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class ClubJobTests
    {
        internal const string ClubReady = "{\"RankScore\":200,\"RankedSeasons\":{\"1\":{\"Score\":200,\"ScoreMax\":200}},\"GammaCoin\":500,\"LastMainKey\":\"S1C02\",\"LastMainStage\":1,"
            + "\"ClearedStages\":{\"S1C01\":[1],\"S1C02\":[1]}}";
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Init = Right + "Cav_SocietiesInit(Clone)/";
        private const string Member = Right + "Cav_SocietiesMember(Clone)/";
        private const string Cell = Member + "LoopVerticalScroll/Viewport/Content/Item(Clone)";

        /// <summary>Gives the input again every few seconds until the log shows the line (the screen it needs may
        /// still be on its way).</summary>
        private static bool Until(SecondGame game, string line, params string[] input)
        {
            int from = game.Log.Length;
            return Until(game, () => game.WaitForLine(line, 6, from), input);
        }

        private static bool Until(SecondGame game, Func<bool> done, params string[] input)
        {
            for (int i = 0; i < 20; i++)
            {
                game.Input(input);
                if (done()) return true;
            }
            return false;
        }

        /// <summary>The first listed club's card, its detail from the server, then its apply button; true once the server
        /// answered one more application.</summary>
        private static bool Apply(SecondGame game, OtherServer server)
        {
            int applied = server.Log.Count(l => l.Contains("\"m\":\"apply\""));
            return Until(game, "[S2C] clubgroup|detail", "click " + Init + "InitPage/LoopVerticalScroll/Viewport/Content/Item(Clone)/btn_Card")
                && Until(game, () => OpsJobTests.OtherServer.Wait(() => server.Log.Count(l => l.Contains("\"m\":\"apply\"")) > applied, 6),
                    "click " + Init + "ModalLayer/DetailModal/btn_DetailApply");
        }

        /// <summary>A new guest's way to the lobby, then the club button.</summary>
        private static void ToClub(SecondGame game, string expect)
        {
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 240), "the guest did not reach the lobby");
            Assert.True(Until(game, expect, "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_club"), "the club button did not open " + expect);
        }

        /// <summary>The leader's club: the create form after a click on it (a submit with no name is kept from the server
        /// by the code's own check), then the name; the club home opens.</summary>
        private static void Create(SecondGame leader, string name, string form)
        {
            leader.Input("click " + Init + "InitPage/btn_Create", "click " + Init + "ModalLayer/CreateModal/" + form);
            Assert.True(Until(leader, "[S2C] club|info", "type " + Init + "ModalLayer/CreateModal/input_Name " + name,
                "click " + Init + "ModalLayer/CreateModal/btn_Submit"), "the club was not created and entered");
            Assert.Single(leader.Log, l => l.Contains("\"m\":\"create\""));
            Assert.True(leader.WaitForLine("前往位置[League]"), "the club home did not open");
        }

        [Fact]
        public void A_club_is_created_joined_by_a_second_player_left_and_disbanded()
        {
            using var server = new OtherServer("--new-account", ClubReady);
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");
            Create(leader, "Alpha", "btn_Submit");

            using var joiner = server.StartGame("joiner");
            ToClub(joiner, "[S2C] clubgroup|recommendlist");
            Assert.True(Until(joiner, "[S2C] clubgroup|search", "type " + Init + "InitPage/SearchRow/input_Search Alpha",
                "click " + Init + "InitPage/SearchRow/btn_Search"));
            Assert.True(Apply(joiner, server) && joiner.WaitForLine("[S2C] club|info"), "the second player did not join");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"apply\"") && l.Contains("\"Joined\":true")), "the server's answer was not logged");

            // The member list holds both, leader first; the second player leaves from its own row.
            Assert.True(Until(joiner, "[S2C] club|memberlist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member"));
            Assert.True(Until(joiner, "[S2C] club|leave", "click " + Cell + "[1]/obj_Leave/btn_Leave", "click " + Member + "LeaveConfirm/btn_LeaveConfirm"),
                "the member did not leave");

            // The leader, alone now, ends the club.
            Assert.True(Until(leader, "[S2C] club|memberlist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member"));
            Assert.True(Until(leader, "[S2C] club|disband", "click " + Cell + "/obj_Leave/btn_Leave",
                "click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm"), "the club was not disbanded");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"disband\"") && l.Contains("\"DisbandAt\"")), "the server's answer was not logged");
            Assert.DoesNotContain(leader.Log.Concat(joiner.Log), l => l.StartsWith("[Exception]"));
        }
    
        [Fact]
        public void A_review_club_refuses_then_takes_an_application_appoints_and_kicks_the_member()
        {
            const string Modal = Right + "Cav_SocietiesMemberModal(Clone)/ReviewPanel/ApplyContent/ApplyItem_00/";
            using var server = new OtherServer("--new-account", ClubReady);
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");
            Create(leader, "Beta", "btn_Join_1");
            Assert.Contains(leader.Log, l => l.Contains("\"m\":\"create\"") && l.Contains("\"JoinType\":1"));

            using var joiner = server.StartGame("joiner");
            ToClub(joiner, "[S2C] clubgroup|recommendlist");
            Assert.True(Apply(joiner, server), "the application was not sent");
            // The leader is told of the application, refuses it, and takes the next one.
            Assert.True(leader.WaitForLine("[S2C] tableclub|notify"), "the leader was not told of the application");
            Assert.True(Until(leader, "[S2C] club|applyreview", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member", "click " + Member + "btn_Review",
                "click " + Modal + "btn_Reject"), "the application was not refused");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"applyreview\"") && l.Contains("\"Accept\":false") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.True(Apply(joiner, server), "the second application was not sent");
            Assert.True(Until(leader, "[S2C] club|applyreview", "click " + Member + "btn_Review", "click " + Modal + "btn_Accept"));
            Assert.True(server.Logged(l => l.Contains("\"m\":\"applyreview\"") && l.Contains("\"Accept\":true") && l.Contains("\"e\":0")), "the server's answer was not logged");

            // The taken player, asking for clubs again, is told it has one and enters it.
            joiner.Input("click " + Init + "InitPage/btn_CloseView");
            Assert.True(Until(joiner, "[S2C] club|info", "click LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_club"), "the member did not enter its club");

            // The leader names it vice leader, then removes it; it is told and leaves the club home.
            leader.Input("click " + Right + "Cav_SocietiesMemberModal(Clone)/ReviewPanel/btn_ReviewClose");
            Assert.True(Until(leader, "[S2C] club|appoint", "click " + Cell + "[1]/obj_Appoint/btn_Appoint",
                "click " + Right + "Cav_SocietiesAppoint(Clone)/btn_Role_01", "click " + Right + "Cav_SocietiesAppoint(Clone)/btn_Submit"));
            Assert.True(server.Logged(l => l.Contains("\"m\":\"appoint\"") && l.Contains("\"Role\":2") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.True(joiner.WaitForLine("[S2C] tableclub|appoint"), "the member was not told of its new role");
            Assert.True(Until(leader, "[S2C] club|kick", "click " + Cell + "[1]/obj_Kick/btn_Kick",
                "click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm"));
            Assert.True(joiner.WaitForLine("[S2C] tableclub|kick"), "the kicked member was not told");
            Assert.DoesNotContain(leader.Log.Concat(joiner.Log), l => l.StartsWith("[Exception]"));
        }
            [Fact]
        public void A_dispatch_brings_the_club_fund_and_club_coin_the_plan_the_club_shop_the_review_and_the_plan_upgrade_take()
        {
            const string Dispatch = Right + "Cav_SocietiesDispatch(Clone)/";
            const string Shop = Right + "Cav_SocietiesShop(Clone)/";
            using var server = new OtherServer("--new-account", ClubReady);
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");
            Create(leader, "Gamma", "btn_Submit");

            // The leader recommends the first direction to the club (its place, 1, on the server); then a student, the
            // confirm; the finished dispatch is claimed.
            Assert.True(Until(leader, "[S2C] club|dispatchrecommend", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Dispatch",
                "click " + Dispatch + "PhaseDir/DirItem0", "click " + Dispatch + "PhaseStudent/btn_Recommend"), "the direction was not recommended");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"dispatchrecommend\"") && l.Contains("\"Direction\":1") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.True(Until(leader, "[S2C] club|dispatchstart", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Dispatch",
                "click " + Dispatch + "PhaseDir/DirItem0", "click " + Dispatch + "PhaseStudent/CharacterLoopScroll/Viewport/Content/Item(Clone)",
                "click " + Dispatch + "PhaseStudent/btn_Dispatch", "click " + Dispatch + "ConfirmPopup/btn_ConfirmOk"));
            Assert.True(Until(leader, "[S2C] club|dispatchclaim", "click " + Dispatch + "PhaseDone/btn_Claim"), "the dispatch was not claimed");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"dispatchclaim\"") && l.Contains("\"ClubMedal\"") && l.Contains("\"ClubFund\":100")), "the server's answer was not logged");

            // The club coin buys a shelf of the club shop.
            leader.Input("click " + Dispatch + "btn_CloseView");
            Assert.True(Until(leader, "[S2C] club|shopbuy", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Shop",
                "click " + Shop + "ShopSections/ShopFixedBlock/LoopVerticalScrollFixed/Viewport/Content/Item(Clone)",
                "click " + Shop + "ExchangePopup/btn_ExchangeConfirm"), "nothing was bought");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"shopbuy\"") && l.Contains("\"SkinCoin\":30") && l.Contains("\"e\":0")), "the server's answer was not logged");

            // The fund buys the week's plan (ClubPlanUpLvs level 1 costs 10).
            const string Plan = Right + "Cav_SocietiesPlan(Clone)/";
            leader.Input("click " + Shop + "btn_CloseView");
            Assert.True(Until(leader, "[S2C] club|planbuy", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Menu",
                "click " + Right + "Cav_SocietiesInfo(Clone)/MenuPanel/btn_MenuPlan", "click " + Plan + "LoopVerticalScroll/Viewport/Content/Item(Clone)/obj_Activate",
                "click " + Plan + "PlanConfirmModal/btn_ConfirmSubmit"), "the plan was not bought");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"planbuy\"") && l.Contains("\"ClubFund\":90")), "the server's answer was not logged");

            // The week's review counts the construction (2.5 of 25) and the day the leader entered the club room (25).
            leader.Input("click " + Plan + "btn_CloseView");
            Assert.True(Until(leader, "[S2C] club|evaluationinfo", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Menu",
                "click " + Right + "Cav_SocietiesInfo(Clone)/MenuPanel/btn_MenuReview"), "the review did not open");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"evaluationinfo\"") && l.Contains("\"TotalScore\":27.5")), "the server's answer was not logged");

            // The rest of the fund raises the plan to level 2 (ClubPlanUpLvs level 2 costs 50), and the plan is listed again;
            // the record shows the leader's plan bought.
            Assert.True(Until(leader, "[S2C] club|planuplv", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Menu",
                "click " + Right + "Cav_SocietiesInfo(Clone)/MenuPanel/btn_MenuPlan", "click " + Plan + "btn_PlanUpgrade",
                "click " + Plan + "UpgradeModal/btn_UpgradeSubmit"), "the plan was not upgraded");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"planuplv\"") && l.Contains("\"PlanLevel\":2,\"ClubFund\":40")), "the server's answer was not logged");
            Assert.True(leader.WaitForLine("[S2C] club|planlist", 30, Array.FindLastIndex(leader.Log, l => l.Contains("[S2C] club|planuplv"))));
            Assert.True(Until(leader, "[S2C] club|planactivation", "click " + Plan + "btn_PlanRecord"), "the plan record did not open");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"planactivation\"") && l.Contains("\"PlanLevel\":1,\"PlanPrizeID\":1")), "the server's answer was not logged");
            Assert.DoesNotContain(leader.Log, l => l.StartsWith("[Exception]"));
        }

        [Fact]
        public void A_skill_card_exchange_asked_by_one_member_is_given_by_another()
        {
            const string Ex = Right + "Cav_SocietiesExchange(Clone)/";
            const string Cards = Ex + "ExchangeCreateModal/ExPickerBoard/ExBlockScroll/Viewport/Content/Row(Clone)";
            // Both hold pieces of two R skills of the starting character and the R vouchers a trade takes.
            using var server = new OtherServer("--new-account", ClubReady[..^1] + ",\"Items\":{\"SkillCurrency|100101\":50,"
                + "\"SkillCurrency|100105\":50,\"ClubSkillExchangeVoucher|1\":100}}");
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");
            Create(leader, "Delta", "btn_Submit");
            using var member = server.StartGame("member");
            ToClub(member, "[S2C] clubgroup|recommendlist");
            Assert.True(Apply(member, server) && member.WaitForLine("[S2C] club|info"), "the second player did not join");

            // The leader asks for skill 100105 (the R row's third card), offering 100101 (the only R card it may give).
            Assert.True(Until(leader, "[S2C] club|exchangelist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Exchange"));
            leader.Input("click " + Ex + "btn_StartExchange", "click " + Ex + "SlotBoardModal/SlotBoardGrid/SlotBoardCell_0", "wait 1",
                "click " + Cards + "[5]/ExRowCards/ExCardSlot_2", "click " + Ex + "ExchangeCreateModal/btn_ExNext", "wait 1",
                "click " + Cards + "[1]/ExRowCards/ExCardSlot_0", "click " + Ex + "ExchangeCreateModal/btn_ExNext", "wait 1",
                "click " + Ex + "ExchangeCreateModal/ExConfirmBoard/btn_ExConfirmSubmit");
            Assert.True(leader.WaitForLine("[S2C] club|exchangecreate", 30), "the exchange was not asked");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"exchangecreate\"") && l.Contains("\"WantSkillID\":100105") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.True(member.WaitForLine("[S2C] tableclub|notify"), "the member was not told of the exchange");

            // The member gives its 100105 pieces for the offer (picked already: the only one), confirmed twice (a second apart: a button takes no second click at once).
            Assert.True(Until(member, "[S2C] club|exchangelist", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Exchange"));
            Assert.True(Until(member, "[S2C] club|exchangetake", "click " + Ex + "ExchangePage/ExchangeLoopScroll/Viewport/Content/Item(Clone)/btn_Action",
                "click " + Ex + "TakeBoardModal/btn_TakeConfirm", "wait 1", "click " + Ex + "TakeBoardModal/btn_TakeConfirm"), "the exchange was not given");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"exchangetake\"") && l.Contains("\"TakeSkillID\":100101") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.True(leader.WaitForLine("[S2C] tableclub|notify"), "the asking member was not told of the trade");
            Assert.DoesNotContain(leader.Log.Concat(member.Log), l => l.StartsWith("[Exception]"));
        }

        /// <summary>A state file holding the club Epsilon of the first account, its leader since last week, who entered it
        /// last week under that week's plan (level 1).</summary>
        private static string HeldClub()
        {
            const long Week = 7 * 86400000L;
            long at = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / Week - 1) * Week + 1;
            string path = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{\"Accounts\":[],\"ByLogin\":{},\"TicketSerial\":0,\"Clubs\":[{\"ClubID\":1,\"Name\":\"Epsilon\",\"Members\":[{\"AccountID\":1,\"Role\":3,"
                + $"\"JoinTime\":{at}}}],\"PlanWeek\":{at / Week},\"PlanBought\":1,\"PlanActivateTime\":{at},\"ActiveDays\":{{\"1\":[\"{DateTimeOffset.FromUnixTimeMilliseconds(at):yyyyMMdd}\"]}}}}]}}");
            return path;
        }

        [Fact]
        public void The_club_ranking_tabs_the_club_level_and_the_detail_are_shown_from_the_clubs_the_server_holds()
        {
            const string Info = Right + "Cav_SocietiesInfo(Clone)/", Rank = Right + "Cav_SocietiesRank(Clone)/";
            using var server = new OtherServer("--state", HeldClub(), "--new-account", ClubReady[..^1] + ",\"ClubID\":1}");
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] club|info");

            // Entering it claims last week's prizes once: the evaluation's (grade D: EVAL tier 1, CLUB_PRIZE_ID 5; rank 1:
            // EVAL_RANK 9) and the plan's (PLAN_PRIZE_ID 1: 100 gold); the week prize popup shows them, then the get-item screen.
            // The popup waits for the lobby's login popups: the sign-in page the first lobby entry opened is closed first.
            Assert.True(leader.WaitForLine("[S2C] club|evaluationprizeget") && leader.WaitForLine("[S2C] club|planprizeget"), "the prizes were not claimed");
            int shown = leader.Log.Length;
            leader.Input("click " + Right + "Cav_MonthlySign(Clone)/btn_CloseView", "waitfor " + Right + "Cav_SocietiesWeekPrize(Clone)/img_Card/btn_Confirm 60", "click " + Right + "Cav_SocietiesWeekPrize(Clone)/img_Card/btn_Confirm",
                "waitfor BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose 60",
                "click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");

            // The ranking opens on the clubs' week-boss tab; the members' and the evaluation's tabs ask for theirs.
            Assert.True(Until(leader, "[S2C] club|weekbossclubrank", "click " + Info + "btn_Level"), "the ranking did not open");
            Assert.DoesNotContain(leader.Log.Skip(shown), l => l.Contains("input: no object at"));
            Assert.Single(server.Log, l => l.Contains("\"m\":\"evaluationprizeget\"") && l.Contains("\"e\":0") && l.Contains("\"GradePrizeID\":5,\"RankPrizeID\":9"));
            Assert.Single(server.Log, l => l.Contains("\"m\":\"planprizeget\"") && l.Contains("\"e\":0") && l.Contains("\"PrizeType\":\"GoldCoin\""));
            Assert.True(Until(leader, "[S2C] club|weekbosspersonalrank", "click " + Rank + "btn_RankTab_1"));
            Assert.True(Until(leader, "[S2C] club|evaluationrank", "click " + Rank + "btn_RankTab_2"));
            Assert.True(server.Logged(l => l.Contains("\"m\":\"evaluationrank\"") && l.Contains("\"Name\":\"Epsilon\"") && l.Contains("\"MyRank\":1")), "the server's answer was not logged");

            // The level page, from the menu: level 1 of the ClubUpLvs rows, 100 experience to the next.
            leader.Input("click " + Rank + "btn_CloseView");
            Assert.True(Until(leader, "[S2C] club|levelinfo", "click " + Info + "btn_Menu", "click " + Info + "MenuPanel/btn_MenuRanking"), "the level page did not open");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"levelinfo\"") && l.Contains("\"Level\":1,\"Exp\":0,\"ExpNext\":100")), "the server's answer was not logged");

            // The club's detail, from its button: the leader edits the notice, which the server keeps.
            leader.Input("click " + Right + "Cav_SocietiesLevel(Clone)/btn_CloseView");
            Assert.True(Until(leader, "[S2C] club|textset", "click " + Info + "btn_ClubDetail", "click " + Right + "Cav_SocietiesClubInfo(Clone)/btn_NoticeEdit",
                "type " + Right + "Cav_SocietiesTextEdit(Clone)/input_TextEditContent Welcome", "click " + Right + "Cav_SocietiesTextEdit(Clone)/btn_TextEditSubmit"),
                "the notice was not sent");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"textset\"") && l.Contains("\"Notice\":\"Welcome\"") && l.Contains("\"e\":0")), "the server's answer was not logged");
            Assert.DoesNotContain(leader.Log, l => l.StartsWith("[Exception]"));
        }

        [Fact]
        public void A_member_invites_a_player_found_by_search_who_joins_by_the_invite()
        {
            const string Invite = Right + "Cav_SocietiesMemberModal(Clone)/InvitePanel/";
            using var server = new OtherServer("--new-account", ClubReady);
            using var leader = server.StartGame("leader");
            ToClub(leader, "[S2C] clubgroup|recommendlist");
            Create(leader, "Zeta", "btn_Submit");
            using var player = server.StartGame("player");
            ToClub(player, "[S2C] clubgroup|recommendlist");

            // The leader finds the second account the new server made by its account name and invites it.
            Assert.True(Until(leader, "[S2C] club|invitesearch", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member", "click " + Member + "btn_Invite",
                "type " + Invite + "input_InvitePlayerID 0000-0000-0000-0002", "click " + Invite + "btn_InviteSearch"), "the player was not found");
            Assert.True(Until(leader, () => OtherServer.Wait(() => server.Log.Any(l => l.Contains("\"m\":\"invite\"") && l.Contains("\"e\":0")), 6),
                "click " + Invite + "InviteResult/btn_InviteSend"), "the invite was not sent");

            // The player is told, sees the club's invite and takes it.
            Assert.True(player.WaitForLine("[S2C] clubgroup|invitenotify"), "the player was not told of the invite");
            Assert.True(Until(player, "[S2C] clubgroup|invitereply", "click " + Init + "ModalLayer/InviteModal/btn_InviteAccept"), "the invite was not answered");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"invitereply\"") && l.Contains("\"Joined\":true")), "the server's answer was not logged");
            Assert.True(player.WaitForLine("[S2C] club|info"), "the player did not enter the club");
            Assert.DoesNotContain(leader.Log.Concat(player.Log), l => l.StartsWith("[Exception]"));
        }
}
}
