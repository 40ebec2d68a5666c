using System;
using System.Linq;
using Xunit;
using OtherServer = Program.Tests.Jobs.OpsJobTests.OtherServer;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The friend PK between two players, each a game process of its own on a server whose new accounts may open clubs
    /// (the entry the code offers is a club friend's spar button): friends through the friend request, one club, then
    /// an invite refused, a 1v1 invite and a 3v3 invite each played to the results of both sides; then a private chat
    /// from the member row, and the club's side of the season milestone page.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class FriendPkJobTests : IClassFixture<FriendPkJobTests.Pair>
    {
        /// <summary>The server and the two players the tests share (made friends in one club by the first test).</summary>
        public sealed class Pair : IDisposable
        {
            internal OtherServer Server { get; } = new OtherServer("--ranked-start-score", "200", "--new-account", Owned());
            internal SecondGame Inviter { get; }
            internal SecondGame Friend { get; }

            public Pair()
            {
                Inviter = Guest(Server, "PkHost");
                Friend = Guest(Server, "PkGuest");
            }

            private static string Owned()
            {
                // New accounts also own the spec's three characters, the other two with their eight skills as their deck in use
                // (the character remark the 3v3's deck check reads, gzip + Base64 as the client keeps it), and have played a
                // valid battle on the season milestone's second day (10 of its points).
                static string Skills(int c) => string.Join(",", Enumerable.Range(1, 8).Select(k => $"100{c}0{k}"));
                static string Deck(int c)
                {
                    using var zipped = new System.IO.MemoryStream();
                    using (var gzip = new System.IO.Compression.GZipStream(zipped, System.IO.Compression.CompressionLevel.Fastest))
                        gzip.Write(System.Text.Encoding.UTF8.GetBytes($"{{\"SkillDatas\":[{{\"Index\":0,\"SkillList\":[{Skills(c)}],\"isUsing\":true}}]}}"));
                    return Convert.ToBase64String(zipped.ToArray());
                }
                return ClubJobTests.ClubReady[..^1] + ",\"Characters\":[{\"CharacterID\":100001,\"SkinID\":100101},{\"CharacterID\":100002,\"SkinID\":100201},"
                    + "{\"CharacterID\":100003,\"SkinID\":100301}],\"Skins\":[100101,100201,100301],\"Skills\":{" + string.Join(",", new[] { 1, 2, 3 }.Select(c =>
                        $"\"10000{c}\":{{" + string.Join(",", Skills(c).Split(',').Select(id => $"\"{id}\":1")) + "}"))
                    + $"}},\"CharacterRemarks\":{{\"100002\":\"{Deck(2)}\",\"100003\":\"{Deck(3)}\"}},\"ValidBattles\":[1767312000000]}}";
            }

            public void Dispose()
            {
                Inviter.Dispose();
                Friend.Dispose();
                Server.Dispose();
            }
        }

        private readonly Pair _pair;

        public FriendPkJobTests(Pair pair) => _pair = pair;

        private const string Lobby = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        /// <summary>The right menu's friends entry of a new account (announcement, mail, friends, ...).</summary>
        private const string Friends = Lobby + "RightLoopVerticalScroll/Viewport/Content/RightIconItem(Clone)[2]";
        private const string F = "LobbyMGR/actorScript/FriendLayer/Cav_FriendList(Clone)/";
        private const string Right = "LobbyMGR/actorScript/RightLayer/";
        private const string Init = Right + "Cav_SocietiesInit(Clone)/";
        private const string Row = Right + "Cav_SocietiesMember(Clone)/LoopVerticalScroll/Viewport/Content/Item(Clone)[0]/";
        private const string Spar = Row + "obj_Spar/btn_Spar";
        private const string Invite = "BaseMGR/Layer/Cav_InviteFriendPK(Clone)/";
        private const string Notify = "BaseMGR/Layer/Cav_FriendRequestNotify(Clone)/InvitingItem/";
        private const string Match = "BaseMGR/Layer/Cav_FriendFightMatch(Clone)/MatchPrepare/";
        private const string Game = "GameNormalMGR/actorScript/PublicLayer/";

        /// <summary>Gives the input again every few seconds until a log line after it holds the text.</summary>
        private static bool Until(SecondGame game, string line, params string[] input)
        {
            for (int i = 0; i < 15; i++)
            {
                int from = game.Log.Length;
                game.Input(input);
                if (game.WaitForLine(line, 8, from)) return true;
            }
            return false;
        }

        private static SecondGame Guest(OtherServer server, string name)
        {
            SecondGame game = server.StartGame(name);
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]", 180), name + " did not reach the login screen");
            game.Input(JobTests.GuestInputs.TakeWhile(l => !l.Contains("Cav_BattleTutorialStep0")).Concat(JobTests.TutorialInputs(name)).ToArray());
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 240), name + " did not reach the lobby");
            return game;
        }

        /// <summary>The inviter's spar button on its club's member list (the friend's row, the inviter's own being last)
        /// opens the invite; the mode and confirm send it, and the friend is told.</summary>
        private static void InviteFromClub(SecondGame inviter, SecondGame friend, string mode = "btn_1V1")
        {
            int told = friend.Log.Length;
            Assert.True(Until(inviter, "[S2C] friendFight|invite", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member", "wait 2",
                "click " + Spar, "click " + Invite + "PKSelectMode/" + mode, "click " + Invite + "btn_Confirm"), "the invite was not sent");
            Assert.True(friend.WaitForLine("[S2C] friendFight|inviteNotify", 30, told), "the friend was not told of the invite");
        }

        [Fact]
        public void A_friend_refuses_a_PK_then_accepts_a_1v1_and_a_3v3_played_to_the_results_of_both()
        {
            OtherServer server = _pair.Server;
            SecondGame inviter = _pair.Inviter, friend = _pair.Friend;

            // Friends through the game's own friend request: asked by name, confirmed on the applying tab.
            Assert.True(Until(friend, "[S2C] friend|add", "click " + Friends, "wait 2", "click " + F + "btn_Applying",
                "type " + F + "input_AddFriend PkHost", "click " + F + "btn_AddFriend", "wait 2", "click " + F + "ApplyingItemPopup/btn_Apply"));
            friend.Input("click " + F + "btn_CloseView");
            Assert.True(Until(inviter, "[S2C] friend|confirmed", "click " + Friends, "wait 2", "click " + F + "btn_Applying",
                "wait 1", "click " + F + "ApplyingView/ApplyingLoopVerticalScroll/Viewport/Content/Item(Clone)/btn_Confirm"));
            inviter.Input("click " + F + "btn_CloseView");

            // One club: the inviter makes it, the friend joins it and goes back to the lobby home (an invite reaching a
            // player anywhere else is refused as busy).
            Assert.True(Until(inviter, "[S2C] club|info", "click " + Lobby + "btn_club", "wait 2", "click " + Init + "InitPage/btn_Create",
                "type " + Init + "ModalLayer/CreateModal/input_Name PkClub", "click " + Init + "ModalLayer/CreateModal/btn_Submit"));
            Assert.True(Until(friend, "[S2C] club|info", "click " + Lobby + "btn_club", "wait 2", "type " + Init + "InitPage/SearchRow/input_Search PkClub",
                "click " + Init + "InitPage/SearchRow/btn_Search", "wait 2", "click " + Init + "InitPage/LoopVerticalScroll/Viewport/Content/Item(Clone)/btn_Card",
                "wait 2", "click " + Init + "ModalLayer/DetailModal/btn_DetailApply"));
            Assert.True(Until(friend, "前往位置[Lobby]", "click " + Lobby + "btn_Lobby"));

            // Refused: the inviter is told why (user|quit "FriendRejectFight", the code's message box).
            InviteFromClub(inviter, friend);
            int before = inviter.Log.Length;
            friend.Input("click " + Notify + "btn_Cancel");
            Assert.True(inviter.WaitForLine("[S2C] user|quit", 30, before), "the inviter was not told of the refusal");
            Assert.True(server.Logged(l => l.Contains("\"s\":\"FriendRejectFight\"")), "the server's answer was not logged");
            inviter.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm", "wait 4");

            // Accepted: both set their character, the table is played (the inviter gives up) to each side's result screen.
            InviteFromClub(inviter, friend);
            friend.Input("click " + Notify + "btn_Confirm");
            foreach (SecondGame side in new[] { inviter, friend })
                Assert.True(Until(side, "[S2C] user|normalMatchSet", "click " + Match + "SelectCharacterUI/ScrollView/Viewport/Content/HavingArea/CharacterItem(Clone)/BtnCharacter",
                    "click " + Match + "btn_Match"), "the character was not set");
            Assert.True(inviter.WaitForLine("[S2C] table|fight", 60) && friend.WaitForLine("[S2C] table|fight", 60), "the PK did not start");
            Assert.True(Until(inviter, "[S2C] table|result", "click " + Game + "Cav_GameSetting(Clone)/btn_Return"), "the give-up ended nothing");
            Assert.True(friend.WaitForLine("[S2C] table|result", 30), "the friend got no result");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"result\"") && l.Contains("\"ResultType\":1") && l.Contains("\"AfterScore\":200")), "the server's answer was not logged");
            Assert.True(Until(inviter, "[S2C] user|quit", "click " + Game + "Cav_FriendPK_Defeat(Clone)/btn_BackLobby"), "the defeat screen did not lead back");
            Assert.True(Until(friend, "[S2C] user|quit", "click " + Game + "Cav_FriendPK_Victory(Clone)/btn_BackLobby"), "the victory screen did not lead back");

            // The 3v3: both set three characters (user|groupMatchSet) and their order, the inviter gives up two rounds; each
            // side gets its finish and its friend-PK result screen.
            var sides = new[] { (Game: inviter, From: inviter.Log.Length), (Game: friend, From: friend.Log.Length) };
            inviter.Input("click " + Lobby + "btn_club", "wait 2");
            InviteFromClub(inviter, friend, "btn_3V3");
            friend.Input("click " + Notify + "btn_Confirm");
            const string Pick = Match + "SelectCharacterUI/ScrollView/Viewport/Content/HavingArea/CharacterItem(Clone)";
            const string Ready = "BaseMGR/Layer/Cav_FriendFightMatch(Clone)/MatchReady/";
            foreach (var (side, from) in sides)
            {
                Assert.True(side.WaitForLine("前往位置[FriendFightMatch]", 60, from), "the PK screen did not open");
                side.Input("wait 2", "click " + Pick + "[0]/BtnCharacter", "click " + Pick + "[1]/BtnCharacter", "click " + Pick + "[2]/BtnCharacter", "click " + Match + "btn_Match");
            }
            Assert.True(inviter.WaitForLine("[S2C] room|groupMatch", 60) && friend.WaitForLine("[S2C] room|groupMatch", 60), "the sides were not matched");
            foreach (SecondGame side in new[] { inviter, friend })
                side.Input("click " + Ready + "3p_PlayerMatch/mask_3pMatch", "click " + Ready + "1p_PlayerMatch/mask_1pMatch", "click " + Ready + "2p_PlayerMatch/mask_2pMatch", "click " + Ready + "btn_Ready");
            Assert.True(inviter.WaitForLine("[S2C] table|animation", 60) && friend.WaitForLine("[S2C] table|animation", 60), "the orders did not lead on");
            for (int round = 0; round < 2; round++)
            {
                int a = inviter.Log.Length, b = friend.Log.Length;
                Assert.True(inviter.WaitForLine("[S2C] table|fight", 90, a) && friend.WaitForLine("[S2C] table|fight", 90, b), "round " + (round + 1) + " did not start");
                Assert.True(Until(inviter, "[S2C] table|result", "click " + Game + "Cav_GameSetting(Clone)/btn_Return"), "the give-up ended nothing");
            }
            Assert.True(inviter.WaitForLine("[S2C] table|finish", 30) && friend.WaitForLine("[S2C] table|finish", 30), "the PK did not finish");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"finish\"") && l.Contains("\"ResultType\":1,\"BeforeScore\":200,\"AfterScore\":200")), "the server's answer was not logged");
            const string Wrapper = "(Clone)/SafeAreaRoot/ScaledContentWrapper/btn_BackLobby";
            Assert.True(Until(inviter, "[S2C] user|quit", "click " + Game + "Cav_FriendPK_QualifyingDefeat" + Wrapper), "the 3v3 defeat screen did not lead back");
            Assert.True(Until(friend, "[S2C] user|quit", "click " + Game + "Cav_FriendPK_QualifyingVictory" + Wrapper), "the 3v3 victory screen did not lead back");
            Assert.DoesNotContain(inviter.Log.Concat(friend.Log), l => l.StartsWith("[Exception]"));
        }

        [Fact]
        public void A_club_friend_chats_privately_from_the_member_row_and_finds_the_message_again_on_reopening()
        {
            const string Chat = "LobbyMGR/actorScript/FriendLayer/cav_Chat(Clone)/";
            SecondGame inviter = _pair.Inviter, friend = _pair.Friend;
            int told = friend.Log.Length, mark = _pair.Server.Log.Length;
            Assert.True(Until(inviter, "[S2C] chat|history", "click " + Lobby + "btn_club", "wait 2", "click " + Right + "Cav_SocietiesInfo(Clone)/btn_Member",
                "wait 2", "click " + Row + "obj_Chat/btn_Chat"), "the member row did not open the chat");
            Assert.True(Until(inviter, "[S2C] chat|send", "click " + Chat + "BottomLayout/inputField", "type " + Chat + "BottomLayout/inputField/inputEditor hello club",
                "click " + Chat + "BottomLayout/btn_Send"), "the message was not sent");
            Assert.True(friend.WaitForLine("[S2C] chat|receive", 30, told), "the friend did not receive the message");
            // Closed and opened again, the chat's history holds the message.
            inviter.Input("click " + Chat + "btn_Close");
            Assert.True(Until(inviter, "[S2C] chat|history", "click " + Row + "obj_Chat/btn_Chat"));
            Assert.True(OtherServer.Wait(() => _pair.Server.Log.Skip(mark).Count(l => l.Contains("\"m\":\"history\"") && l.Contains("hello club")) > 0, 30),
                "the reopened chat's history lacks the message");
            Assert.DoesNotContain(inviter.Log.Concat(friend.Log), l => l.StartsWith("[Exception]"));
        }

        /// <summary>
        /// The club's inviter opens the season milestone page (from its character's season skin, the hub's schedule): the
        /// club side is both members' points against the target per member by the two active members, and the join-a-club
        /// screen stays down.
        /// </summary>
        [Fact]
        public void A_club_member_sees_the_clubs_milestone_points_and_target_with_no_join_screen()
        {
            const string Character = "LobbyMGR/actorScript/CharacterLayer/";
            const string Entry = Right + "Cav_ThemeSeasonHome(Clone)/Scroll/Viewport/Content/item_Entry(Clone)";
            const string Join = Right + "Cav_ThemeMilestone(Clone)/img_ClubDim/btn_ClubJoin";
            SecondGame inviter = _pair.Inviter;
            inviter.Input("click LobbyMGR/actorScript/FriendLayer/cav_Chat(Clone)/btn_Close");
            Assert.True(Until(inviter, "前往位置[Lobby]", "click " + Lobby + "btn_Lobby"));
            Assert.True(Until(inviter, "前往位置[Character]", "click " + Lobby + "btn_Character"));
            int from = inviter.Log.Length;
            inviter.Input("click " + Character + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter", "click " + Character + "Cav_StudentSkill(Clone)/btn_Skin",
                "click " + Character + "Cav_SetSkin(Clone)/WardrobeScrollView/Viewport/Content/SkinItem3", "click " + Character + "Cav_SetSkin(Clone)/btn_SetSkin",
                "click " + Entry + "[0]", "wait 2", "click " + Entry + "[5]");
            Assert.True(inviter.WaitForLine("[S2C] seasonactivity|milestoneinfo", 120, from), "the milestone page did not open");
            Assert.Contains(_pair.Server.Log, l => l.Contains("\"PersonalPoint\":10,") && l.Contains("\"ClubPoint\":20,\"ClubTarget\":2000,\"ActiveMemberCount\":2"));
            from = inviter.Log.Length;
            inviter.Input("waitfor " + Right + "Cav_ThemeMilestone(Clone)/btn_Back 30", "waitfor " + Join + " 1");
            Assert.True(inviter.WaitForLine("input: no object at '" + Join + "' within 1 s", 60, from), "the join-a-club screen covers the page");
            Assert.DoesNotContain(inviter.Log.Skip(from), l => l.Contains("btn_Back' within"));
            Assert.DoesNotContain(inviter.Log, l => l.StartsWith("[Exception]"));
        }
    }
}
