/*
 * Drives the lobby as a player through fixture inputs, reading game objects and singletons on the
 * main thread and checking the server's log after a mark taken at each test's start. The
 * constructor brings the game to the lobby home before each test. WaitShown, WaitAnswer and
 * BackHome poll until a canvas state, a server answer or an unlocked lobby appears, and PathOf
 * turns found objects into input paths. The ether test taps through the workshop guide until it
 * saves its end, then checks rewards, the ether count and a refused exchange; the record test
 * gives up a normal match and replays it from the battle record.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The ether workshop and the battle records, through the start program as a player uses them.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class MiscJobTests
    {
        /// <summary>
        /// UI path prefixes joined with child names to form click targets.
        /// </summary>
        private const string Home = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string Gacha = "LobbyMGR/actorScript/GachaLayer/Cav_Gacha(Clone)/";
        private const string Workshop = "LobbyMGR/actorScript/OtherLayer/Cav_EtherWorkshop(Clone)/";
        private const string Other = "LobbyMGR/actorScript/OtherLayer/";

        private readonly GameFixture _run;

        public MiscJobTests(GameFixture run)
        {
            _run = run;
            // Runs before each test, so every test starts at the lobby home.
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        private void Click(string path) => _run.Game.Input("click " + path);

        /// <summary>
        /// With shown false the canvas must still exist and report hidden; if it is gone, the wait
        /// fails.
        /// </summary>
        private void WaitShown<T>(bool shown = true) where T : BaseUIController =>
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<T>() is T c && c.IsCanvasShown == shown, 60), typeof(T).Name + (shown ? " was not shown" : " stayed open"));

        /// <summary>Waits for the server's answer to a request holding `request` whose line holds every part.</summary>
        private string WaitAnswer(int from, string request, params string[] parts)
        {
            string line = null;
            // Captures the first answered line after the mark that holds the request and every
            // part.
            Assert.True(_run.Game.WaitFor(() => (line = _run.ServerLog.Skip(from).FirstOrDefault(l => l.Contains(request) && l.Contains(" -> ") && parts.All(l.Contains))) != null, 60),
                $"no answer to {request} with {string.Join(", ", parts)}");
            return line;
        }

        /// <summary>The input path of an object; same-named siblings get their index.</summary>
        private static string PathOf(Transform t)
        {
            // Walks from the object up to its root, putting each name in front.
            string path = "";
            for (; t != null; t = t.parent)
            {
                string name = t.name;
                // Indexes only names repeated among siblings: with three children named Cell, the
                // third gets Cell[2], and a unique name none.
                if (t.parent != null && Enumerable.Range(0, t.parent.childCount).Count(i => t.parent.GetChild(i).name == name) > 1)
                    name += $"[{Enumerable.Range(0, t.GetSiblingIndex()).Count(i => t.parent.GetChild(i).name == t.name)}]";
                path = path.Length == 0 ? name : name + "/" + path;
            }
            return path;
        }

        private void BackHome()
        {
            Click(Home + "btn_Lobby");
            // The lobby's private lock flag, read by reflection, must be clear before the home
            // counts as reached.
            var locked = typeof(CanvasLobby).GetField("_isLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.True(_run.Game.WaitFor(() => JobTests.HomeShown() && !(bool)locked.GetValue(Object.FindObjectOfType<CanvasLobby>()), 60), "not back at the lobby home");
        }

        /// <summary>
        /// The player's SkillEther count under the key "0".
        /// </summary>
        private static long Ether() => Singleton<ItemTool>.Inst.GetItem("SkillEther", "0");

        [Fact]
        public void Ether_workshop_guide_decomposes_its_shards_after_the_warning_and_exchanges_ether_to_its_end_then_a_short_exchange_is_refused()
        {
            // The guide's prefix and the prize popup's close button.
            const string Guide = "BaseMGR/Layer/Cav_EsterGuide(Clone)/", Popup = "BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose";
            int from = _run.ServerLog.Length;
            // The starting ether, read on the main thread.
            long ether = _run.Game.OnMain(Ether);
            // Collects any exception line the game logs during the test; disposed at its end.
            using var exceptions = new GameLog(l => l.Contains("Exception"));
            // Collects the userset remarks the game sends, for Sent below.
            using var remarks = new GameLog(l => l.StartsWith("[C2S] {\"t\":\"remark\",\"m\":\"userset\""));
            Click(Home + "btn_Gacha");
            WaitShown<CanvasGacha>();
            Click(Gacha + "btn_Exchange");
            WaitShown<CanvasEtherWorkshop>();

            // The first opening starts the ether guide (8307). Its shown button (the touch or a tip) is tapped, and the prize
            // popups of its decomposition and exchange closed, until it saves its end (0): reward, skill, count, confirm,
            // decomposition past the warning, the exchange tab, the gold tab, the guide's exchange.
            int Point() => Singleton<UserEditorHandler>.Inst.EsterGuideStatePoint;
            // The first opening must put the guide at 8307.
            Assert.True(_run.Game.WaitFor(() => Point() == 8307, 60), "the ether guide did not start");
            // The guide's btn_touch if active, else the first active Tip1 to Tip10; FirstOrDefault
            // gives 0 when none is active, which maps to null.
            string Shown()
            {
                var guide = Object.FindObjectOfType<CanvasEsterGuide>();
                if (guide == null || !guide.IsCanvasShown) return null;
                if (guide.transform.Find("btn_touch")?.gameObject.activeInHierarchy == true) return "btn_touch";
                int tip = Enumerable.Range(1, 10).FirstOrDefault(n => guide.transform.Find($"Tip{n}/btn_Tip")?.gameObject.activeInHierarchy == true);
                return tip > 0 ? $"Tip{tip}/btn_Tip" : null;
            }
            // A prize popup is the player's to close where the guide waits for it: after its decomposition (8313) and exchange (8318).
            bool PopupShown() => Object.FindObjectOfType<CanvasItem>() is CanvasItem c && c.IsCanvasShown;
            // Taps until the guide point reads 0, failing after 60 taps.
            for (int tap = 0; _run.Game.OnMain(Point) != 0; tap++)
            {
                Assert.True(tap < 60, $"the ether guide stopped at {_run.Game.OnMain(Point)}");
                string button = null;
                // Waits for a button, a prize popup while the point is 8313 or 8318, or the end.
                Assert.True(_run.Game.WaitFor(() => (button = Shown()) != null || PopupShown() && Point() is 8313 or 8318 || Point() == 0, 60), $"the ether guide showed nothing at {_run.Game.OnMain(Point)}");
                int point = _run.Game.OnMain(Point);
                // Ends with no button and the end saved.
                if (button == null && point == 0) break;
                // With no button, the popup is what the guide waits on.
                Click(button != null ? Guide + button : Popup);
                // Waits up to 3 s for the point or the button to change, so the same state is not
                // tapped twice.
                _run.Game.WaitFor(() => Point() != point || Shown() != button, 3);
            }
            // The end is saved: the last user remark the game sent holds it.
            int? Sent()
            {
                string line = remarks.Lines.LastOrDefault();
                if (line == null) return null;
                // Substring(6) drops the "[C2S] " prefix; the Remark field is base64 of gzipped
                // JSON holding the guide point.
                using var zip = new GZipStream(new MemoryStream(System.Convert.FromBase64String(JObject.Parse(line.Substring(6))["Remark"].ToString())), CompressionMode.Decompress);
                return (int?)JObject.Parse(new StreamReader(zip).ReadToEnd())["EsterGuideStatePoint"];
            }
            // The last remark sent must hold the end point 0.
            Assert.True(_run.Game.WaitFor(() => Sent() == 0, 60), $"the guide's end was not sent ({Sent()})");
            WaitAnswer(from, "\"m\":\"rewardget\"", "\"IsOK\":true", "\"TargetID\":\"100102-100001\",\"Amount\":10");
            WaitAnswer(from, "\"m\":\"skillfragment\"", "\"e\":0", "\"UseCurrency\":10", "\"GetPrizeAmount\":100");
            WaitAnswer(from, "\"m\":\"exchangeskill\"", "\"IsOK\":true", "\"ExchangeID\":1");
            // Expects the count to end 80 above the start: the decomposition's 100 less 20.
            Assert.True(_run.Game.WaitFor(() => Ether() == ether + 100 - 20, 60), "the ether was not counted");
            // The exchange's prizes play a moment after its popup opens and may open it again.
            for (int tap = 0; tap < 12 && !_run.Game.WaitFor(() => !PopupShown(), 2); tap++)
                Click(Popup);

            // The second gold exchange costs more than is left and is refused by its tip.
            string[] cells = null;
            // Exactly two active gold exchange cells, ordered by ExchangeID, as input paths.
            Assert.True(_run.Game.WaitFor(() => (cells = Object.FindObjectsOfType<EtherExchangeGoldCell>()
                .Where(c => c.gameObject.activeInHierarchy).OrderBy(c => c.ExchangeID).Select(c => PathOf(c.transform)).ToArray()).Length == 2, 60), "the exchange list was not shown");
            // The tip text by its localization key, so the check holds in any language.
            string tip = _run.Game.OnMain(() => LocalizationMGR.Inst.GetLocalizedString("7128"));
            // The second exchange, which the ether left does not cover.
            Click(cells[1] + "/btn_Buy");
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectsOfType<Text>().Any(t => t.text == tip && t.gameObject.activeInHierarchy), 60), "the short exchange showed no tip");
            // The refused exchange sent no request for ExchangeID 2.
            Assert.DoesNotContain(_run.ServerLog.Skip(from), l => l.Contains("\"m\":\"exchangeskill\"") && l.Contains("\"ExchangeID\":2"));

            // Opens and closes the info panel, then the workshop, waiting on each change.
            Click(Workshop + "img_shop_icon_hint3");
            WaitShown<CanvasEtherInfo>();
            Click(Other + "Cav_EtherInfo(Clone)/img_frame/btn_OK");
            WaitShown<CanvasEtherInfo>(false);
            Click(Workshop + "btn_CloseView");
            WaitShown<CanvasEtherWorkshop>(false);
            BackHome();
            // No exception was logged in the whole test.
            Assert.Empty(exceptions.Lines);
        }

        [Fact]
        public void Battle_record_lists_a_given_up_match_with_both_players_and_replays_it_to_its_defeat()
        {
            const string G = "GameNormalMGR/actorScript/PublicLayer/";
            const string Record = "LobbyMGR/actorScript/RightLayer/Cav_BattleRecord(Clone)/";
            int from = _run.ServerLog.Length;
            // Picks the first mode item, which the next line checks is game type 0.
            Click(Home + "btn_SetMode");
            Click(Home + "_lobbyFightSettingActor/_content/ModeTypeItem(Clone)[0]");
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.GetCardGameType() == 0, 30), "the normal mode was not picked");
            Click(Home + "_lobbyFightSettingActor/btn_StartBattle");
            // The battle has started once the card pool holds a card with a SkillID above 0.
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<CanvasUserCardPool>() is CanvasUserCardPool p && p.cardList.Any(c => c != null && c.SkillID > 0), 120), "the battle did not start");
            // Returning from the game settings gives the match up and shows the defeat.
            Click(G + "Cav_GameSetting(Clone)/btn_Return");
            WaitShown<QUAMEDOR.CanvasDefeat>();
            // The round id comes from the server's init answer.
            string round = WaitAnswer(from, "\"m\":\"init\"");
            round = System.Text.RegularExpressions.Regex.Match(round, "\"RoundID\":(\\d+)").Groups[1].Value;
            Click(G + "Cav_Defeat(Clone)/btn_BackLobby");
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 120), "the defeat did not return to the lobby");

            // The newest row is the match just given up: this player lost to the bot.
            Click(JobTests.RightMenu(_run.Game, RightListName.BattleRecord));
            // The record page asks for scores, and the answer must include this round.
            WaitAnswer(from, "\"m\":\"score\"", $"\"RoundID\":{round}");
            WaitShown<CanvasBattleRecord>();
            string me = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.NickName);
            // A shown row with this player's name, the lose mark and the enemy side.
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectsOfType<RoundRecordActor>().Any(a => a.gameObject.activeInHierarchy
                && a.transform.Find("user/txt_NickName").GetComponent<Text>().text == me && a.transform.Find("img_lose").gameObject.activeSelf
                && a.transform.Find("enemy").gameObject.activeSelf), 60), "the record row was not shown");

            // Its play icon asks before the replay; confirmed, the kept packets play through the battle screens to the
            // same defeat (no new match is asked for), whose only button returns to the lobby.
            Click(Record + "LoopVerticalScroll/Viewport/Content/RoundRecordItem(Clone)[0]/img_play/img_playIconTip");
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null, 60), "the replay was not offered");
            // A mark for the replay's requests only.
            int replay = _run.ServerLog.Length;
            Click(_run.Game.OnMain(JobTests.OpenBox) + "btn_Confirm");
            // The replay fetches the round's detail.
            WaitAnswer(replay, "\"m\":\"detail\"", $"\"RoundID\":{round}");
            // The replay counts as done at a shown defeat while the record flag is still set.
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<QUAMEDOR.CanvasDefeat>() is { IsCanvasShown: true } && Singleton<CacheData>.Inst.EnterRecord, 120), "the replay did not play to its defeat");
            // No match or ready request since the mark, so the replay used the kept packets.
            Assert.DoesNotContain(_run.ServerLog.Skip(replay), l => l.Contains("\"m\":\"normalMatch\"") || l.Contains("\"m\":\"ready\""));
            Click(G + "Cav_Defeat(Clone)/btn_BackLobby");
            // The flag must clear once the replay returns to the lobby.
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown() && !Singleton<CacheData>.Inst.EnterRecord, 120), "the replay did not return to the lobby");
        }
    }
}
