/*
 * Drives the lobby's screens end to end by sending click and type commands to the running game,
 * then waiting on two signals: a controller's IsCanvasShown flag and server log lines read from an
 * index taken when the test starts. The tests share one GameFixture through the Game collection
 * and run in declaration order. That order matters, because the exp purchase test counts on the
 * 200 diamonds granted by the serial code test before it. Paths of generated rows are worked out
 * at run time by PathOf, so a click reaches the exact row the test picked.
 */
using System.Linq;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The lobby's own screens, through the start program as a player uses them: battle pass, serial code,
    /// achievements, beginner gift, item info and currency hint.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class LobbyScreensJobTests
    {
        /// <summary>
        /// Roots of the screens' object paths; each ends in a slash so a child's name can be
        /// appended directly.
        /// </summary>
        private const string LobbyView = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string Pass = "LobbyMGR/actorScript/TopLayer/Cav_BattlePass(Clone)/";
        private const string Serial = "LobbyMGR/actorScript/RightLayer/Cav_SerialRedeem(Clone)/";
        private const string Setting = "LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/";

        private readonly GameFixture _run;

        public LobbyScreensJobTests(GameFixture run)
        {
            _run = run;
            // xUnit builds a new instance for each test, so every test first asks the shared
            // fixture for the lobby home screen and fails at once if it is not reached.
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        /// <summary>
        /// An input is a text command: the word click, a space, then the full object path.
        /// </summary>
        private void Click(string path) => _run.Game.Input("click " + path);

        /// <summary>
        /// A null find never satisfies the wait, so waiting for a closed screen still needs its
        /// controller to be found with IsCanvasShown false; 60 is the limit handed to WaitFor.
        /// </summary>
        private void WaitShown<T>(bool shown = true) where T : BaseUIController =>
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<T>() is T c && c.IsCanvasShown == shown, 60), typeof(T).Name + (shown ? " was not shown" : " stayed open"));

        /// <summary>Waits for the server's answer to a request of this t|m whose line holds every part.</summary>
        private string WaitAnswer(int from, string request, params string[] parts)
        {
            string line = null;
            // Each poll rescans the log from index from and keeps the first line holding the
            // request and every part. Any matching line since that index counts, including one
            // that arrived before the wait began.
            Assert.True(_run.Game.WaitFor(() => (line = _run.ServerLog.Skip(from).FirstOrDefault(l => l.Contains(request) && parts.All(l.Contains))) != null, 60),
                $"no answer to {request} with {string.Join(", ", parts)}");
            return line;
        }

        /// <summary>Closes the popup of the prizes just granted.</summary>
        private void CloseGetItem()
        {
            WaitShown<CanvasItem>();
            Click("BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            WaitShown<CanvasItem>(false);
        }

        /// <summary>The input path of an object; same-named siblings get their index.</summary>
        private static string PathOf(Transform t)
        {
            string path = "";
            // Walks from the object up to its root, putting each name in front. For example, a
            // third sibling named Row(Clone) under Content becomes Content/Row(Clone)[2], and a
            // root object never gets an index.
            for (; t != null; t = t.parent)
            {
                string name = t.name;
                // The index counts only the earlier siblings with the same name, so the first of
                // several duplicates gets [0]. A name that is unique under its parent gets no
                // index.
                if (t.parent != null && Enumerable.Range(0, t.parent.childCount).Count(i => t.parent.GetChild(i).name == name) > 1)
                    name += $"[{Enumerable.Range(0, t.GetSiblingIndex()).Count(i => t.parent.GetChild(i).name == t.name)}]";
                path = path.Length == 0 ? name : name + "/" + path;
            }
            return path;
        }

        /// <summary>The shown battle pass row of a level.</summary>
        private static Transform LevelRow(int level) => Object.FindObjectsOfType<BattlePassItem>()
            .FirstOrDefault(i => i.gameObject.activeInHierarchy && JobTests.Node(i, "txt_LevelBGIcon")?.text == level.ToString())?.transform;

        [Fact]
        public void Battle_pass_redeems_a_free_level_shows_its_screens_and_recovers_from_a_declined_purchase()
        {
            // Log index taken before the first click, so answers to earlier tests are never
            // matched.
            int from = _run.ServerLog.Length;
            Click(LobbyView + "btn_BattlePass");
            Assert.True(_run.Game.WaitFor(() => LevelRow(1) != null, 60), "the pass levels were not shown");
            // The row's path is computed once and reused for both the redeem button and its reward
            // icon.
            string row = _run.Game.OnMain(() => PathOf(LevelRow(1)));

            Click(row + "/btn_BattlePassFreeGitItem");
            // The free redeem of level 1 must end with error 0 and claim no paid level.
            WaitAnswer(from, "\"m\":\"redeem\"", "\"e\":0", "\"FreeItems\":{\"Levels\":[1]}", "\"BuyItems\":{\"Levels\":[]}");
            CloseGetItem();
            // The paid row stays locked on a pass not bought.
            Assert.True(_run.Game.OnMain(() => LevelRow(1).Find("BattlePassBuyDoTween/BuyGiftLeft/img_LicenseBG").gameObject.activeInHierarchy));

            // A reward cell opens the item info.
            Click(row + "/btn_BattlePassFreeGitItem/img_LevelIcon");
            WaitShown<CanvasItemInfo>();
            Click("BaseMGR/Layer/Cav_ItemInfo(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            WaitShown<CanvasItemInfo>(false);

            Click(Pass + "BattlePassView/img_TitleInfo/btn_PassInstructions");
            WaitShown<CanvasPassInstructions>();
            Click("LobbyMGR/actorScript/TopLayer/Cav_PassInstructions(Clone)/PassInstructionsView/btn_Confirm");
            WaitShown<CanvasPassInstructions>(false);

            // The advanced pass: an order is asked for and its Android code goes to the billing stand-in, which declines;
            // the buy button works again.
            using var log = new GameLog();
            const string rewards = "LobbyMGR/actorScript/TopLayer/Cav_AdvancedRewardsManage(Clone)/";
            Click(Pass + "BattlePassView/img_TitleInfo/btn_GoToMission");
            WaitShown<CanvasAdvancedRewardsManage>();
            Click(rewards + "AdvancedRewardsManage/btn_BuyStep1");
            // A guest's first real-money purchase is held by the reminder to bind the account; its cancel goes on.
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null || _run.ServerLog.Skip(from).Any(l => l.Contains("\"m\":\"purchaseselect\"")), 60), "nothing answered the buy");
            // The bind reminder may or may not appear, so the test cancels it only when a box is
            // open.
            string box = _run.Game.OnMain(JobTests.OpenBox);
            if (box != null) Click(box + "btn_Cancel");
            int first = _run.ServerLog.Length;
            // The first buy must reach purchaseselect for store 102 with IsOK true before the
            // purchase is declined.
            WaitAnswer(from, "\"m\":\"purchaseselect\"", "\"StoreID\":102", "\"IsOK\":true");
            Assert.True(_run.Game.WaitFor(() => log.Has("[IAP stand-in] purchase of pass_basic declined"), 60), "the purchase did not reach the billing stand-in");
            // The index is moved past the first answer, so the second buy must produce a new
            // purchaseselect line. That is what proves the button works again after the decline.
            first = _run.ServerLog.Length;
            Click(rewards + "AdvancedRewardsManage/btn_BuyStep1");
            WaitAnswer(first, "\"m\":\"purchaseselect\"", "\"StoreID\":102");
            Click(rewards + "BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            WaitShown<CanvasAdvancedRewardsManage>(false);
            Click(Pass + "BattlePassView/btn_CloseView");
            WaitShown<CanvasBattlePass>(false);
        }

        /// <summary>
        /// Reads the serial screen's hint text, which the refusals below are compared against.
        /// </summary>
        private static string Hint() => JobTests.Node(Object.FindObjectOfType<CanvasSerialRedeem>(), "txt_Hint").text;

        [Fact]
        public void Serial_code_grants_its_prize_once_and_unknown_and_used_codes_are_refused_with_their_messages()
        {
            int from = _run.ServerLog.Length;
            Click(JobTests.RightMenu(_run.Game, RightListName.Setting));
            Click(Setting + "btn_SerialRedeem");
            WaitShown<CanvasSerialRedeem>();

            // The expected message is fetched from the game itself, so the comparison holds
            // whatever its wording.
            string unknown = _run.Game.OnMain(() => SerialRedeemComment.ErrorMessage(1001));
            _run.Game.Input("type " + Serial + "InputField_SerialCode NO-SUCH-CODE");
            Click(Serial + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => Hint() == unknown, 60), "the unknown code was not refused with its message");

            _run.Game.Input("type " + Serial + "InputField_SerialCode welcome2026");
            Click(Serial + "btn_Confirm");
            // A good code must answer IsOk true with an amount of 200. This grant is what the
            // later exp test spends.
            WaitAnswer(from, "\"m\":\"redeem\"", "\"IsOk\":true", "\"Amount\":200");
            WaitShown<CanvasSerialRedeem>(false);
            // The prize's two items (diamonds and ether) each get a cell.
            Assert.True(_run.Game.WaitFor(() => UnityEngine.EventSystems.ConsoleInput.Find("BaseMGR/Layer/Cav_GetItem(Clone)/obj_RewardPanel/Scroll View/Viewport/ScrollContent/_prefab(Clone)[1]") is GameObject c
                && c.activeInHierarchy, 60), "the prize's second item was not shown");
            CloseGetItem();

            string used = _run.Game.OnMain(() => SerialRedeemComment.ErrorMessage(1002));
            Click(Setting + "btn_SerialRedeem");
            WaitShown<CanvasSerialRedeem>();
            // The same code typed in capitals must be refused with the used-code message, so the
            // game is expected to treat the two spellings as one code.
            _run.Game.Input("type " + Serial + "InputField_SerialCode WELCOME2026");
            Click(Serial + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => Hint() == used, 60), "the used code was not refused with its message");
            Click(Serial + "btn_Cancel");
            WaitShown<CanvasSerialRedeem>(false);
            Click(Setting + "btn_CloseView");
            WaitShown<CanvasSetting>(false);
        }

        [Fact]
        public void Pass_exp_is_bought_with_diamonds_and_a_level_they_do_not_cover_is_refused()
        {
            int from = _run.ServerLog.Length;
            Click(LobbyView + "btn_BattlePass");
            // Level 1 lacks 100 exp (100 diamonds, the serial code gave 200); level 2 lacks 1000.
            foreach (var (level, answer) in new[] { (2, "\"CurrentLevel\":2"), (3, "\"e\":922") })
            {
                // The level's row must be shown with its buy exp button active before it is
                // clicked; the row's path is recomputed each pass because rows change after a
                // purchase.
                Assert.True(_run.Game.WaitFor(() => LevelRow(level) != null && LevelRow(level).Find("btn_Level").gameObject.activeInHierarchy, 60), $"level {level} offers no exp to buy");
                Click(_run.Game.OnMain(() => PathOf(LevelRow(level))) + "/btn_Level");
                Click(Pass + "LevelBuyExpView/btn_LevelBuyExp");
                // Both levels wait from the same index, so each expected answer must differ from
                // the other's. Level 2 must report the new current level, while level 3 must carry
                // e 922.
                WaitAnswer(from, "\"m\":\"buyexp\"", answer);
            }
            // The refused purchase shows a message box; its path is built from the first active
            // box, and its confirm button closes it.
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectsOfType<MessageBox>().Any(m => m.gameObject.activeInHierarchy), 60), "the refusal was not shown");
            Click(_run.Game.OnMain(() => PathOf(Object.FindObjectsOfType<MessageBox>().First(m => m.gameObject.activeInHierarchy).transform)) + "/img_Frame/Bottom/Buttons/btn_Confirm");
            Click(Pass + "BattlePassView/btn_CloseView");
            WaitShown<CanvasBattlePass>(false);
        }

        [Fact]
        public void Achievement_list_claims_a_reached_sticker()
        {
            int from = _run.ServerLog.Length;
            const string list = "LobbyMGR/actorScript/RightLayer/Cav_AchieveListInfo(Clone)/";
            Click(JobTests.RightMenu(_run.Game, RightListName.Achievement));
            WaitShown<CanvasAchievement>();
            Click("LobbyMGR/actorScript/RightLayer/Cav_Achievement(Clone)/LoopVerticalScroll/Viewport/Content/AchieveRow(Clone)/AchieveItem");
            WaitShown<CanvasAchieveListInfo>();
            // The second type tab is opened before the first cell's check button is pressed.
            Click(list + "TypeLayout/btn_Type_2");
            Click(list + "TextureLoopVerticalScroll/Viewport/Content/Row(Clone)/Cell0/btn_Check");
            // The claim must name mission 2001 and end with error 0, which opens the prize popup
            // closed next.
            WaitAnswer(from, "\"m\":\"collectRewardget\"", "\"MissionIDs\":[2001]", "\"e\":0");
            CloseGetItem();
            Click(list + "btn_CloseView");
            Click("LobbyMGR/actorScript/RightLayer/Cav_Achievement(Clone)/btn_CloseView");
            WaitShown<CanvasAchievement>(false);
        }

        [Fact]
        public void Beginner_gift_lists_the_first_recharge_whose_purchase_the_billing_service_declines()
        {
            int from = _run.ServerLog.Length;
            const string gift = "LobbyMGR/actorScript/StoreLayer/Cav_BeginnerGift(Clone)/";
            using var log = new GameLog();
            Click(LobbyView + "btn_FirstReserve");
            // Opening the gift must list it as not yet first recharged.
            WaitAnswer(from, "\"m\":\"giftList\"", "\"FirstRecharged\":false");
            WaitShown<CanvasBeginnerGift>();
            Click(gift + "FirstRechargeController/btn_Buy");
            WaitAnswer(from, "\"m\":\"purchaseselect\"", "\"StoreID\":101", "\"IsOK\":true");
            // The gift's Android code goes to the billing stand-in, which declines: the purchase ends at the code's own tip.
            Assert.True(_run.Game.WaitFor(() => log.Has("[IAP stand-in] purchase of first_recharge declined"), 60), "the purchase did not reach the billing stand-in");
            // The expected tip is read from the game's constant, and the purchase counts as ended
            // once the fading tip shows exactly that text.
            string tip = _run.Game.OnMain(() => BeginnerGiftConst.TipPurchaseFail);
            Assert.True(_run.Game.WaitFor(() => GameObject.Find("CanvasTip/fadeTipActor/TxtMessage")?.GetComponent<Text>().text == tip, 60), "the purchase did not end");
            Click(gift + "btn_CloseView");
            WaitShown<CanvasBeginnerGift>(false);
        }

        [Fact]
        public void Currency_hint_opens_from_a_wallet()
        {
            // The hint is opened from the gold wallet's button and closed by its full-screen
            // background.
            Click("LobbyMGR/actorScript/TopLayer/Cav_UserWallet(Clone)/_goldWalletActor/btn_Hint");
            WaitShown<CanvasCurrencyHint>();
            Click("BaseMGR/Layer/Cav_CurrencyHint(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            WaitShown<CanvasCurrencyHint>(false);
        }
    }
}
