/*
 * Two game processes on one server exercise friends, invites, private chat and rankings.
 * SecondPlayer starts a second game as a new guest, reads its ID, account and nickname from the
 * server and game logs, and leaves its friend screen open. Through IClassFixture every test in
 * SocialJobTests shares that one SecondPlayer, so its open tab, friendships and blacklist carry
 * over from test to test. Each test starts at the shared game's lobby home and sends console click
 * and type lines to both games. It checks results in this player's cache data and in server log
 * lines read after a mark taken before the action. Tests run in declaration order, and the last
 * one first undoes a friendship an earlier test may have left.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// A second player (its own game process on the same server) for the jobs between two players: a new guest in the
    /// lobby, with the account the server gave it.
    /// </summary>
    public sealed class SecondPlayer : IDisposable
    {
        /// <summary>
        /// With no path given, SecondGame makes a fresh temporary data folder, so every
        /// SecondPlayer is a brand-new player on the server.
        /// </summary>
        public SecondGame Game { get; } = new SecondGame();
        public string Account { get; }
        public string NickName { get; }
        /// <summary>
        /// ID is the number the server writes into its "WS account {ID} &lt;- " lines, which
        /// Received filters on.
        /// </summary>
        public int ID { get; }

        public SecondPlayer()
        {
            // The server log length before the guest logs in, so the self|info search below skips
            // the lines of the shared game's own session.
            int before = GameServerFixture.Shared.ServerLog.Count;
            // A class fixture's constructor has no Assert; an exception here fails every test in
            // the class, and its message carries the second game's whole log.
            if (!Game.WaitForLine("[BigFSM] LoginState [onEnter]", 120))
                throw new InvalidOperationException("the second player's game did not reach the login screen:\n" + string.Join("\n", Game.Log));
            Game.Input(JobTests.GuestInputs);
            // The tutorial ends on the fight character's page, whose deploy returns to the lobby by itself.
            if (!Game.WaitForLine(JobTests.TutorialPlayedLine, 180))
                throw new InvalidOperationException("the second player did not reach the lobby:\n" + string.Join("\n", Game.Log));
            // The server's first packet on a new socket is the account's self|info.
            Match info = GameServerFixture.Shared.ServerLog.Skip(before)
                .Select(l => Regex.Match(l, "push -> \\{\"t\":\"self\",\"m\":\"info\".*?\"ID\":(\\d+),\"Account\":\"([^\"]+)\",\"NickName\":\"([^\"]+)\""))
                .Last(m => m.Success);
            // Group 1 is the numeric ID, 2 the account and 3 the nickname at connect time; Last
            // throws if no line after the mark matched.
            ID = int.Parse(info.Groups[1].Value);
            Account = info.Groups[2].Value;
            // The tutorial's nickname step renames the new player.
            NickName = Game.Log.Select(l => Regex.Match(l, "\"NewNickname\":\"([^\"]+)\"")).LastOrDefault(m => m.Success)?.Groups[1].Value ?? info.Groups[3].Value;
            // Its friend screen stays open: the jobs go on from there.
            Game.Input("click " + JobTests.Lobby + "RightIconItem(Clone)[2]");
            // The game logs this line when it moves to the Friend destination; waiting for it
            // shows the friend screen is up before any test sends it input.
            if (!Game.WaitForLine("前往位置[Friend]", 60))
                throw new InvalidOperationException("the second player's friend screen did not open:\n" + string.Join("\n", Game.Log));
        }

        /// <summary>Server log lines of answers and pushes to this player after the first <paramref name="from"/>.</summary>
        public string[] Received(int from) =>
            GameServerFixture.Shared.ServerLog.Skip(from).Where(l => l.Contains($"WS account {ID} <- ")).ToArray();

        /// <summary>
        /// Disposing kills the second game's process tree if it is still running.
        /// </summary>
        public void Dispose() => Game.Dispose();
    }

    /// <summary>
    /// Friends, invites, private chat and rankings: the shared game's player and a second player on the same server.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class SocialJobTests : IClassFixture<SecondPlayer>
    {
        /// <summary>
        /// F prefixes every friend-screen path; the three row paths below name only the first
        /// Item(Clone) of each list, so every click on them acts on the first row.
        /// </summary>
        private const string F = "LobbyMGR/actorScript/FriendLayer/Cav_FriendList(Clone)/";
        private const string Applying = F + "ApplyingView/ApplyingLoopVerticalScroll/Viewport/Content/Item(Clone)/";
        private const string Friend = F + "FriendListView/FriendListLoopVerticalScroll/Viewport/Content/Item(Clone)/";
        private const string Review = F + "ReviewView/ReviewLoopVerticalScroll/Viewport/Content/Item(Clone)/";

        private readonly GameFixture _run;
        /// <summary>
        /// The same instance for every test in this class, so the second game's screen state at the
        /// start of a test is whatever the previous test left.
        /// </summary>
        private readonly SecondPlayer _other;

        public SocialJobTests(GameFixture run, SecondPlayer other)
        {
            _run = run;
            _other = other;
        }

        /// <summary>
        /// LobbyHome gets the shared game to the lobby home, using the login and lobby checks and
        /// the guest inputs it is handed.
        /// </summary>
        private void Home() =>
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");

        private void Input(params string[] lines)
        {
            foreach (var line in lines)
                _run.Game.Input(line);
        }

        /// <summary>
        /// Every wait in this class gives its condition 60 seconds.
        /// </summary>
        private bool Wait(Func<bool> condition) => _run.Game.WaitFor(condition, 60);

        /// <summary>
        /// This player's friend lists as the client's cache last received them from the server.
        /// </summary>
        private static FriendListInfo Lists() => Singleton<CacheData>.Inst.FriendListInfo;

        /// <summary>
        /// True only when the chosen list exists and holds that account; a null list gives false
        /// through ?. and == true.
        /// </summary>
        private static bool Lists(Func<FriendListInfo, System.Collections.Generic.List<FriendPlayerInfo>> list, string account) =>
            list(Lists())?.Exists(p => p.Account == account) == true;

        /// <summary>"click" line for the active node of that name under the first active component of type T.</summary>
        private static string ClickIn<T>(string name) where T : Component
        {
            // Looks through the children of every active T and picks the first active node with
            // that name.
            var node = UnityEngine.Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy)
                .SelectMany(c => c.GetComponentsInChildren<Transform>()).FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);
            // Null when nothing matches, which the wait for btn_AddBlack uses to tell that the
            // profile is not open yet.
            if (node == null) return null;
            string path = node.name;
            // Climbs to the root, so the line names the full hierarchy path that the console input
            // expects, as in
            // CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm.
            for (var t = node.parent; t != null; t = t.parent)
                path = t.name + "/" + path;
            return "click " + path;
        }

        /// <summary>
        /// The body text of the first active message box, or null when none shows; tests compare it
        /// with a localized string and wait for null to see the box closed.
        /// </summary>
        private static Text ShownBox() => UnityEngine.Object.FindObjectsOfType<MessageBox>()
            .Where(b => b.gameObject.activeInHierarchy).Select(b => JobTests.Node(b, "txt_Body")).FirstOrDefault();

        /// <summary>
        /// Keeps only the digits of the diamond label, so "1,234" becomes "1234", ready for
        /// long.Parse and for comparison with a number's ToString.
        /// </summary>
        private static string Diamonds() =>
            new string(UnityEngine.Object.FindObjectOfType<CanvasUserWallet>().transform.Find("_diamondWalletActor/_amount").GetComponent<Text>().text.Where(char.IsDigit).ToArray());

        private void CloseFriends()
        {
            Input("click " + F + "btn_CloseView");
            // The friend canvas stays in the scene, so a closed screen is read as its CanvasGroup
            // alpha at 0 with the home screen shown again.
            Assert.True(Wait(() => UnityEngine.Object.FindObjectOfType<CanvasFriendList>().GetComponent<CanvasGroup>().alpha == 0 && JobTests.HomeShown()), "the friend screen did not close");
        }

        private const string Notify = "BaseMGR/Layer/Cav_FriendRequestNotify(Clone)/";

        /// <summary>
        /// Null when no notify canvas exists; blocksRaycasts on its CanvasGroup tells whether the
        /// pop-up is taking taps.
        /// </summary>
        private static CanvasGroup RequestPopup() => UnityEngine.Object.FindObjectOfType<BaseService.CanvasFriendRequestNotify>()?.GetComponent<CanvasGroup>();

        /// <summary>The second player's request popped up on this player's lobby and takes input.</summary>
        private bool RequestPoppedUp(string nickName) => Wait(() => RequestPopup()?.blocksRaycasts == true
            && RequestPopup().transform.Find("ApplyingItem/txt_Name").GetComponent<Text>().text == nickName
            && Time.unscaledTime > RequestPopup().GetComponentInChildren<ApplyingItem>().InputUnlockTime);

        /// <summary>A tap beside the request's pop-up closes it; the request stays on the Applying tab.</summary>
        private void DismissRequestPopup()
        {
            // The pop-up must name the second player, since that player sent the request.
            Assert.True(RequestPoppedUp(_other.NickName), "the request did not pop up");
            Input("click " + Notify + "BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            Assert.True(Wait(() => !RequestPopup().blocksRaycasts), "the request's pop-up stayed");
        }

        [Fact]
        public void Friend_search_for_a_name_nobody_has_shows_the_not_found_box()
        {
            Home();
            // The search runs from the Applying tab, whose input field and add button these paths
            // name.
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_Applying",
                "type " + F + "input_AddFriend nobodyname", "click " + F + "btn_AddFriend");

            // The expected body is the game's own localized string for key 8105, so the check
            // follows the current language.
            string notFound = _run.Game.OnMain(() => LocalizationMGR.Inst.GetLocalizedString("8105"));
            Assert.True(Wait(() => ShownBox()?.text == notFound), "the search for a name nobody has did not show the not-found box");
            // The path to the box's confirm button is built at this moment, because the box's
            // hierarchy exists only while it shows.
            Input(_run.Game.OnMain(() => ClickIn<MessageBox>("btn_Confirm")));
            Assert.True(Wait(() => ShownBox() == null), "the not-found box did not close");
            CloseFriends();
        }

        [Fact]
        public void Friend_request_from_the_second_player_is_accepted_then_deleted_and_both_lists_follow()
        {
            Home();
            // This player's account is the search term the second player types, whereas the
            // blacklist test searches by nickname.
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.Account);
            // The mark is taken before the request, so Received below sees only the pushes this
            // exchange causes.
            int mark = _run.ServerLog.Length;
            // The second player's friend screen has stayed open since the fixture opened it, so
            // its tabs can be clicked directly.
            _other.Game.Input("click " + F + "btn_Applying", "type " + F + "input_AddFriend " + me, "click " + F + "btn_AddFriend", "click " + F + "ApplyingItemPopup/btn_Apply");
            Assert.True(Wait(() => Lists(l => l.ToBeConfirmendList, _other.Account)), "the second player's request did not reach this player's list");
            // The request's pop-up covers the lobby, so it is dismissed before the friend menu is
            // tapped.
            DismissRequestPopup();

            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_Applying", "click " + Applying + "btn_Confirm");
            // Both conditions at once: the accepted player has moved out of the to-be-confirmed
            // list and into the friend list.
            Assert.True(Wait(() => Lists(l => l.FriendList, _other.Account) && Lists().ToBeConfirmendList.Count == 0), "the accepted player is not in the friend list");
            // The server's list push to the second player must carry a non-empty FriendList that
            // holds this player's account.
            Assert.True(Wait(() => _other.Received(mark).Any(l => l.Contains("\"m\":\"list\"") && l.Contains("\"FriendList\":[{") && l.Contains(me))),
                "the second player's friend list did not gain this player");

            // A new mark, so the check below sees only the deletion's pushes.
            mark = _run.ServerLog.Length;
            Input("click " + F + "btn_FriendList", "click " + Friend + "btn_Delete");
            Assert.True(Wait(() => Lists().FriendList.Count == 0), "the deleted friend stayed in the list");
            // The second player is told of the deletion through an s field of "Delete:" followed
            // by the deleting player's account.
            Assert.Contains(_other.Received(mark), l => l.Contains("\"s\":\"Delete:" + me));
            CloseFriends();
        }

        [Fact]
        public void Friend_request_refused_leaves_no_friend_and_no_request_on_either_side()
        {
            Home();
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.Account);
            // No tab click here: the second game is still on the Applying tab the previous test
            // opened.
            _other.Game.Input("type " + F + "input_AddFriend " + me, "click " + F + "btn_AddFriend", "click " + F + "ApplyingItemPopup/btn_Apply");
            Assert.True(Wait(() => Lists(l => l.ToBeConfirmendList, _other.Account)), "the second player's request did not reach this player's list");
            DismissRequestPopup();
            // Marked after the request has arrived, so only the refusal's pushes are read.
            int mark = _run.ServerLog.Length;

            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_Applying", "click " + Applying + "btn_Cancel");
            Assert.True(Wait(() => Lists().ToBeConfirmendList.Count == 0 && Lists().FriendList.Count == 0), "the refused request stayed");
            // The second player's next list push must show both its request list and its friend
            // list empty.
            Assert.True(Wait(() => _other.Received(mark).Any(l => l.Contains("\"m\":\"list\"") && l.Contains("\"ApplyingList\":[]") && l.Contains("\"FriendList\":[]"))),
                "the second player still sees its request");
            CloseFriends();
        }

        [Fact]
        public void Blacklist_from_the_searched_players_profile_refuses_its_request_until_lifted()
        {
            Home();
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.Account);
            // Searched by nickname this time; btn_Icon on the search result opens that player's
            // profile.
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_Applying",
                "type " + F + "input_AddFriend " + _other.NickName, "click " + F + "btn_AddFriend", "click " + F + "ApplyingItemPopup/btn_Icon");
            Assert.True(Wait(() => ClickIn<CanvasAcademyInfo>("btn_AddBlack") != null), "the searched player's profile did not open");
            Input(_run.Game.OnMain(() => ClickIn<CanvasAcademyInfo>("btn_AddBlack")));
            // BlackList may be null before anyone is blocked, hence the ?. with == true.
            Assert.True(Wait(() => Singleton<CacheData>.Inst.BlackList?.Exists(b => b.Account == _other.Account) == true), "the player was not blacklisted");

            // A blocked player's request is refused.
            int mark = _run.ServerLog.Length;
            _other.Game.Input("type " + F + "input_AddFriend " + me, "click " + F + "btn_AddFriend", "click " + F + "ApplyingItemPopup/btn_Apply");
            // The refusal shows in the server's answer to the second player's add request.
            Assert.True(Wait(() => _other.Received(mark).Any(l => l.Contains("\"m\":\"add\"") && l.Contains("blacklisted"))), "the blocked player's request was not refused");
            // Closes the message box the refusal opened in the second game, so that game's later
            // input is not blocked.
            _other.Game.Input("click CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm");

            // The Review tab lists blocked players; cancelling its first row lifts the block.
            Input("click " + F + "btn_Review", "click " + Review + "btn_Cancel");
            Assert.True(Wait(() => Singleton<CacheData>.Inst.BlackList.Count == 0), "the blacklist was not lifted");
            // The refused request must never have reached this player's to-be-confirmed list.
            Assert.False(_run.Game.OnMain(() => Lists(l => l.ToBeConfirmendList, _other.Account)));
            CloseFriends();
        }
        [Fact]
        public void Invite_code_bound_by_the_second_player_lets_the_inviter_redeem_its_tier()
        {
            Home();
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_Invite");
            // The invite view fetches this player's code on opening; the wait ends once a
            // five-character code is cached.
            Assert.True(Wait(() => Singleton<CacheData>.Inst.InviteInfo?.MyCode?.Length == 5), "the invite view has no code");
            string code = _run.Game.OnMain(() => Singleton<CacheData>.Inst.InviteInfo.MyCode);
            long diamonds = long.Parse(_run.Game.OnMain(Diamonds));
            int mark = _run.ServerLog.Length;

            // A code nobody has is refused; this player's code binds.
            string wrong = code == "99999" ? "99998" : "99999";
            // The wrong code always differs from this player's: when the own code is 99999 the
            // test binds 99998 instead.
            _other.Game.Input("click " + F + "btn_Invite", "type " + F + "InviteView/input_Code " + wrong, "click " + F + "InviteView/btn_Bind");
            Assert.True(Wait(() => _other.Received(mark).Any(l => l.Contains("\"m\":\"bind\",\"e\":1105"))), "the wrong code was not refused");
            _other.Game.Input("type " + F + "InviteView/input_Code " + code, "click " + F + "InviteView/btn_Bind");
            // The inviter learns of the bind by push: one bound invitee and a tier that can now be
            // claimed.
            Assert.True(Wait(() => Singleton<CacheData>.Inst.InviteInfo.BindCount == 1 && Singleton<CacheData>.Inst.InviteInfo.HasRedeemableTier()),
                "the inviter was not told of the bind");

            Input("click " + F + "InviteView/LadderContent/InviteTierItem(Clone)/btn_Claim");
            // The label must show exactly ten more, for example 1234 before and "1244" after, with
            // the first tier's state moved to 2.
            Assert.True(Wait(() => Diamonds() == (diamonds + 10).ToString() && Singleton<CacheData>.Inst.InviteInfo.InviterTiers[0].State == 2),
                "the first tier's reward (10 diamonds) was not redeemed");
            // Closes the reward pop-up so the invite view takes input again.
            Input("click BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");

            // The invitee's code bound back by its inviter is refused.
            string theirs = Regex.Match(_other.Received(mark).Last(l => l.Contains("\"MyCode\"")), "\"MyCode\":\"(\\d+)\"").Groups[1].Value;
            // The error text the bind below must show, read from the same localization table as
            // the game uses.
            string mutual = _run.Game.OnMain(() => LocalizationMGR.Inst.GetLocalizedString("9064"));
            Input("type " + F + "InviteView/input_Code " + theirs, "click " + F + "InviteView/btn_Bind");
            Assert.True(Wait(() => JobTests.Node(UnityEngine.Object.FindObjectOfType<InviteView>(), "txt_BindError").text == mutual), "binding the invitee's code was not refused");
            CloseFriends();
        }
        [Fact]
        public void Private_chat_text_and_sticker_reach_the_other_player_with_its_unread_count()
        {
            Home();
            const string Chat = "LobbyMGR/actorScript/FriendLayer/cav_Chat(Clone)/";
            // The nickname, because the chat window prints each message as "nickname: text".
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.NickName);
            int mark = _run.ServerLog.Length;
            // No lobby screen offers a private chat (its callers are the QA chat list and the club members): the test
            // opens it as those callers do, after the friend screen has made the chat window.
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend));
            // The chat window is a lobby service that the friend screen registers, so OpenChat can
            // only be reached after this.
            Assert.True(Wait(() => LobbyServiceLocator.Inst.TryGetService<CanvasChat>(out _)), "the friend screen did not make the chat window");
            _run.Game.OnMain(() =>
            {
                // Opened directly with the second player's ID, nickname and account, which the
                // fixture read at start.
                LobbyServiceLocator.Inst.GetService<CanvasChat>().OpenChat(_other.ID, _other.NickName, 0, null, 20, _other.Account);
                return true;
            });
            // Opening the chat must both load the history and mark it read on the server.
            Assert.True(Wait(() => _run.ServerLog.Skip(mark).Any(l => l.Contains("\"m\":\"history\"")) && _run.ServerLog.Skip(mark).Any(l => l.Contains("\"m\":\"markread\""))),
                "the chat did not load its history and mark it read");

            Text shown() => JobTests.Node(LobbyServiceLocator.Inst.GetService<CanvasChat>(), "txt_Messages");
            // The click focuses the input field, the text is typed into its editor child, and then
            // it is sent.
            Input("click " + Chat + "BottomLayout/inputField", "type " + Chat + "BottomLayout/inputField/inputEditor hello there", "click " + Chat + "BottomLayout/btn_Send");
            Assert.True(Wait(() => shown().text.Contains(me + ": hello there")), "the sent text is not in the chat");
            // The game clock at the moment the text was sent.
            float sent = _run.Game.OnMain(() => Time.unscaledTime);
            Assert.True(Wait(() => Time.unscaledTime - sent > 0.5f), "the game clock stopped");   // the window's send cooldown
            Input("click " + Chat + "BottomLayout/btn_Sticker", "click " + Chat + "StickerFrame/StickerScroll/Viewport/Content/StickerItem(Clone)");
            // A sticker prints as the nickname followed by a bracketed name; Regex.Escape keeps
            // any special characters in the nickname literal.
            Assert.True(Wait(() => Regex.IsMatch(shown().text, Regex.Escape(me) + ": \\[.+\\]")), "the sent sticker is not in the chat");

            // Searches the second game's whole log with WaitForLine's default of 120 seconds.
            Assert.True(_other.Game.WaitForLine("[S2C] chat|receive") && _other.Game.WaitForLine("[S2C] chat|unread"), "the other player did not receive the messages");
            // Two unread messages: the text and the sticker, neither read yet on the second
            // player's side.
            Assert.True(Wait(() => _other.Received(mark).Any(l => l.Contains("\"m\":\"unread\"") && l.Contains("\"UnreadCount\":2"))), "the other player's unread count is not 2");
            Input("click " + Chat + "btn_Close");

            // The chat list (opened as its QA entry does) lists the conversation; its row opens the chat again.
            const string List = "LobbyMGR/actorScript/LobbyLayer/Cav_ChatList(Clone)/";
            _run.Game.OnMain(() =>
            {
                // CloneChatList builds the list window and then shows it through the callback.
                LobbyCreate.Inst.CloneChatList(() => LobbyServiceLocator.Inst.GetService<CanvasChatList>().ShowCanvas());
                return true;
            });
            Assert.True(Wait(() => UnityEngine.Object.FindObjectsOfType<ChatItemActor>().Any(c => c.gameObject.activeInHierarchy && c.txt_NickName.text == _other.NickName)),
                "the chat list does not list the conversation");
            // Marked before the row tap, so only a history request that the tap causes counts.
            int listed = _run.ServerLog.Length;
            Input("click " + List + "Scroll/Viewport/Content/Item(Clone)/btn_Touch");
            Assert.True(Wait(() => _run.ServerLog.Skip(listed).Any(l => l.Contains("\"m\":\"history\"")) && LobbyServiceLocator.Inst.GetService<CanvasChat>().IsCanvasShown),
                "the chat list's row did not open the chat");
            // Closes the chat and the list, then the friend screen this test opened first.
            Input("click " + Chat + "btn_Close", "click " + List + "btn_Close");
            CloseFriends();
        }
        [Fact]
        public void Ranking_lists_the_servers_accounts_overall_and_per_character_with_the_players_own_row()
        {
            Home();
            const string Ranking = "LobbyMGR/actorScript/RightLayer/Cav_OverallRanking(Clone)/";
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.NickName);
            // The nicknames listed in one ranking view, or an empty array when no ranking canvas
            // exists.
            string[] shown(string view) => UnityEngine.Object.FindObjectOfType<CanvasOverallRanking>()?.transform.Find(view)
                .GetComponentsInChildren<Text>().Where(t => t.name == "txt_NickName").Select(t => t.text).ToArray() ?? new string[0];
            // The rank label in this player's own row of the given view.
            string myRank(string item) => JobTests.Node(UnityEngine.Object.FindObjectOfType<CanvasOverallRanking>().transform.Find(item), "txt_Ranking").text;
            int mark = _run.ServerLog.Length;

            Input("click " + JobTests.RightMenu(_run.Game, RightListName.OverallRankingList));
            Assert.True(Wait(() => shown("ScoreRankingView").Contains(me) && shown("ScoreRankingView").Contains(_other.NickName)),
                "the overall ranking does not list both players");
            // Starting with 1 to 9 means the player's own row shows a real place rather than 0 or
            // a blank.
            Assert.Matches("^[1-9]", _run.Game.OnMain(() => myRank("ScoreRankingView/SelfScoreRankingItem")));

            Input("click " + Ranking + "btn_CharacterTab");
            Assert.True(Wait(() => shown("CharacterRankingView").Contains(me) && shown("CharacterRankingView").Contains(_other.NickName)),
                "the character ranking does not list both players");
            // The character tab's request goes out with character ID 100001, and the server's
            // answer has to appear after the mark.
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"sortList\",\"CharacterID\":100001"), mark), "the server's answer was not logged");
            Assert.Matches("^[1-9]", _run.Game.OnMain(() => myRank("CharacterRankingView/SelfCharacterRankingItem")));

            Input("click " + Ranking + "btn_CloseView");
            // As with the friend screen, a closed ranking is read as CanvasGroup alpha 0 with the
            // home screen shown again.
            Assert.True(Wait(() => UnityEngine.Object.FindObjectOfType<CanvasOverallRanking>().GetComponent<CanvasGroup>().alpha == 0 && JobTests.HomeShown()),
                "the ranking did not close");
        }

        [Fact]
        public void Friend_request_pops_up_on_the_other_players_lobby_and_is_refused_there()
        {
            Home();
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.Account);
            // Checked first, so the request below comes from a stranger whichever earlier tests
            // ran.
            if (_run.Game.OnMain(() => Lists(l => l.FriendList, _other.Account)))
            {
                // The invite made the two friends: only a stranger's request is one.
                Input("click " + JobTests.RightMenu(_run.Game, RightListName.Friend), "click " + F + "btn_FriendList", "click " + Friend + "btn_Delete");
                Assert.True(Wait(() => Lists().FriendList.Count == 0), "the friend was not deleted");
                CloseFriends();
            }
            _other.Game.Input("click " + F + "btn_Applying", "type " + F + "input_AddFriend " + me, "click " + F + "btn_AddFriend", "click " + F + "ApplyingItemPopup/btn_Apply");
            Assert.True(RequestPoppedUp(_other.NickName), "the request did not pop up");

            // The pop-up's own cancel button refuses the request without opening the friend
            // screen.
            Input("click " + Notify + "ApplyingItem/btn_Cancel");
            // The pop-up must stop taking taps and both of this player's lists must end empty.
            Assert.True(Wait(() => !RequestPopup().blocksRaycasts && Lists().ToBeConfirmendList.Count == 0 && Lists().FriendList.Count == 0),
                "the request refused from the pop-up stayed");
        }
    }
}
