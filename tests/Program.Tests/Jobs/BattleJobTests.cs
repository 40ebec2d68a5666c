using System.Linq;
using System.Text.RegularExpressions;
using BaseService;
using Lobby;
using QUAMEDOR;
using Utility;
using Utility.Singleton;
using Xunit;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Program.Tests.Jobs
{
    // A normal match against the server stand-in's bot, from the lobby's fight setting to the result and back,
    // and the give-up from the game setting (with auto fight on first).
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class BattleJobTests
    {
        private const string Lobby = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string Setting = "GameNormalMGR/actorScript/PublicLayer/Cav_GameSetting(Clone)/";
        private readonly GameFixture _run;

        public BattleJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        private static bool Shown<T>() where T : BaseUIController => Object.FindObjectOfType<T>() is T c && c.IsCanvasShown;

        private static bool ResultShown() => Shown<CanvasVictory>() || Shown<CanvasDefeat>() || Shown<CanvasTie>();

        private static bool Fighting()
        {
            var pool = Object.FindObjectOfType<CanvasUserCardPool>();
            return Singleton<CacheData>.Inst.NowState == BaseServiceState.GameNormal && pool != null
                && pool.cardList.Count(c => c != null && c.SkillID > 0) > 0;
        }

        // A drag over the player's board: from card i's touch cell over card j (i itself for a chain of one), or a
        // chain of two side-by-side cards of one kind when single is false; null if none is open.
        private static string Chain(bool single)
        {
            var pool = Object.FindObjectOfType<CanvasUserCardPool>();
            var cards = pool.cardList;
            var triggers = pool.transform.Find("selectCard");
            var board = pool.transform.Find("targetCardPool");
            bool Open(int i) => i < cards.Count && cards[i] != null && cards[i].IsNormal
                && triggers.GetChild(i).gameObject.activeInHierarchy && board.GetChild(i).gameObject.activeInHierarchy;
            for (int i = 0; i < 16; i++)
            {
                if (!Open(i) || cards[i].SkillID <= 0 || cards[i].Status.Count > 0) continue;
                foreach (int j in single ? new[] { i } : new[] { i % 4 != 3 ? i + 1 : -1, i + 4 })
                    if (j >= 0 && j < 16 && Open(j) && cards[j].AttributesType == cards[i].AttributesType)
                        return $"drag \"{PathOf(triggers.GetChild(i))}\" \"{PathOf(board.GetChild(j))}\"";
            }
            return null;
        }

        private string[] ServerLogSince(int from) => _run.ServerLog.Skip(from).ToArray();

        // Gives the input line again (the board takes touches once its cards have dropped) until seen holds.
        private bool Until(System.Func<string> line, System.Func<bool> seen)
        {
            for (int i = 0; i < 30; i++)
            {
                string input = _run.Game.OnMain(() => Fighting() ? line() : null);
                if (input != null) _run.Game.Input(input);
                if (_run.Game.WaitFor(seen, 3)) return true;
            }
            return false;
        }

        // Starts a normal match from the lobby home; returns the gold the wallet showed before.
        private long StartNormalMatch()
        {
            long gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            _run.Game.Input("click " + Lobby + "btn_SetMode");
            _run.Game.Input("click " + Lobby + "_lobbyFightSettingActor/_content/ModeTypeItem(Clone)[0]");
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.GetCardGameType() == 0, 30), "the normal mode was not picked");
            _run.Game.Input("click " + Lobby + "_lobbyFightSettingActor/btn_StartBattle");
            Assert.True(_run.Game.WaitFor(Fighting, 180), "the battle did not start");
            return gold;
        }

        private Player BackToLobby()
        {
            var self = _run.Game.OnMain(() => GameData.Inst.TableResultInfo.Players.First(p => p.Account == GameData.Inst.UserPlayerData.Account));
            var back = _run.Game.OnMain(() => PathOf(new BaseUIController[] { Object.FindObjectOfType<CanvasVictory>(), Object.FindObjectOfType<CanvasDefeat>(), Object.FindObjectOfType<CanvasTie>() }
                .First(c => c != null && c.IsCanvasShown).transform.Find("btn_BackLobby")));
            _run.Game.Input("click " + back);
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 120), "the result's back button did not return to the lobby home");
            Assert.Equal(self.AfterScore, _run.Game.OnMain(() => Singleton<CacheData>.Inst.NowCardGameScore));
            return self;
        }

        // Opens the battle pass, waits until its title shows the exp the server answered, closes it; returns that exp.
        private int PassExp()
        {
            int from = _run.ServerLog.Length;
            _run.Game.Input("click " + Lobby + "btn_BattlePass");
            string line = null;
            Assert.True(_run.Game.WaitFor(() => (line = _run.ServerLog.Skip(from).FirstOrDefault(l => l.Contains("\"m\":\"info\",") && l.Contains("\"CurrentExp\""))) != null, 60), "the pass info was not answered");
            int exp = int.Parse(Regex.Match(line, "\"CurrentExp\":(\\d+)").Groups[1].Value);
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasBattlePass>() && JobTests.Node(Object.FindObjectOfType<CanvasBattlePass>(), "txt_PassIconExperience").text.StartsWith(exp + "/"), 60), "the pass screen did not show its exp");
            _run.Game.Input("click LobbyMGR/actorScript/TopLayer/Cav_BattlePass(Clone)/BattlePassView/btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasBattlePass>(), 60), "the pass screen stayed open");
            return exp;
        }

        [Fact]
        public void Normal_match_is_played_from_the_lobby_to_its_result_and_back()
        {
            int passExp = PassExp();
            long gold = StartNormalMatch();

            // A chain of one card is taken back, never released.
            int from = _run.ServerLog.Length;
            Assert.True(Until(() => Chain(true), () => ServerLogSince(from).Any(l => l.Contains("\"m\":\"unselectCard\",\"PosIDs\":[]"))), "the chain of one was not taken back");

            // An emoji from the game setting reaches the table.
            _run.Game.Input("click " + Setting + "btn_Chat");
            _run.Game.Input("click " + Setting + "btn_Emoji_1");
            Assert.True(_run.Game.WaitFor(() => ServerLogSince(from).Any(l => l.Contains("push -> {\"t\":\"table\",\"m\":\"emoji\"")), 30), "the emoji was not sent");
            Assert.DoesNotContain(ServerLogSince(from), l => l.Contains("\"m\":\"releaseSkill\""));

            // Chains of two until a side's HP runs out or the clock does (two minutes and overtime on the server).
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!_run.Game.OnMain(ResultShown))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 400, "the battle did not end");
                string chain = _run.Game.OnMain(() => Fighting() ? Chain(false) : null);
                if (chain != null) _run.Game.Input(chain);
                _run.Game.WaitFor(ResultShown, 2);
            }

            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"releaseSkill\""), from), "the server's answer was not logged");
            Assert.Equal(0, _run.Game.OnMain(() => GameData.Inst.TableResultInfo.ResultMode));
            // The pass exp of the result shows in the fast tip: the day's exp of its limit.
            var ticket = _run.Game.OnMain(() => GameData.Inst.TableResultInfo.Players.First(p => p.Account == GameData.Inst.UserPlayerData.Account).FindNormalPassTicket());
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<CanvasFastTip>() is CanvasFastTip tip && JobTests.Node(tip, "txt_msg").text == $"{ticket.ExpGained}/{ticket.ExpDailyMax}", 60), "the pass exp tip was not shown");
            var self = BackToLobby();
            // The pass screen shows the exp the match gave (the PassTickets row: 20 a victory, else 10; no level is crossed).
            Assert.Equal(passExp + (self.ResultType == 1 ? 20 : 10), PassExp());
            // A victory raises the score and pays its awards into the wallet; a defeat pays nothing.
            Assert.Equal(self.ResultType == 1, self.AfterScore > self.BeforeScore);
            Assert.Equal(gold + self.Awards.Where(a => a.PrizeType == "GoldCoin").Sum(a => a.Amount), long.Parse(_run.Game.OnMain(JobTests.Gold)));
        }

        [Fact]
        public void Give_up_from_the_game_setting_ends_the_match_as_a_defeat()
        {
            StartNormalMatch();
            string self = _run.Game.OnMain(() => GameData.Inst.UserPlayerData.Account);

            // Auto fight: the server plays the player's chains.
            int from = _run.ServerLog.Length;
            _run.Game.Input("click GameNormalMGR/actorScript/PublicLayer/Cav_AutoFight(Clone)/btn_Auto");
            Assert.True(_run.Game.WaitFor(() => ServerLogSince(from).Any(l => l.Contains("\"m\":\"selectCard\",\"e\":0,\"ErrString\":\"\",\"Players\":[{\"Account\":\"" + self + "\"")), 60),
                "auto fight played no chain for the player");
            _run.Game.Input("click GameNormalMGR/actorScript/PublicLayer/Cav_AutoFight(Clone)/btn_Auto");
            Assert.True(_run.Game.WaitFor(() => ServerLogSince(from).Any(l => l.Contains("\"AutoFight\":false")), 30), "auto fight was not switched off");

            _run.Game.Input("click " + Setting + "btn_Return");
            Assert.True(_run.Game.WaitFor(Shown<CanvasDefeat>, 60), "the give-up did not show the defeat screen");
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"giveup\""), from), "the server's answer was not logged");
            Assert.Equal(2, _run.Game.OnMain(() => GameData.Inst.TableResultInfo.ResultMode));
            Assert.Equal(0, BackToLobby().ResultType);
        }
    }
}
