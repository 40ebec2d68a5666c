using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Lobby;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The new player's tutorial: the shared start plays it (JobTests.TutorialInputs); a second game stops in it and
    /// starts again where it stopped, and its nickname step answers an empty and a refused name.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class TutorialJobTests
    {
        private readonly GameFixture _run;

        public TutorialJobTests(GameFixture run)
        {
            _run = run;
        }

        [Fact]
        public void A_new_guest_plays_the_tutorial_to_the_lobby_under_the_name_given_with_its_fight_deck()
        {
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");

            var state = _run.Game.OnMain(() =>
            {
                int fighter = Singleton<UserEditorHandler>.Inst.FightCharacterID;
                var deck = Singleton<CharacterRemarkTool>.Inst.GetCharacterRemarkData(fighter)?.SkillDatas.FirstOrDefault(d => d.isUsing);
                return (Singleton<UserEditorHandler>.Inst.TutorialStatus, Singleton<CacheData>.Inst.SelfInfo.NickName, deck?.SkillList.Count(id => id != 0) ?? 0);
            });
            Assert.Equal(0, state.TutorialStatus);
            // The name the nickname step sent is the one the server gave back and the lobby shows (HomeShown).
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"nickname\"") && l.Contains("\"NewNickName\":\"" + state.NickName + "\"") && l.Contains("\"IsOk\":true")), "the server's answer was not logged");
            Assert.Equal(8, state.Item3);
        }

        [Fact]
        public void A_player_who_plays_both_tutorial_battles_stopping_in_the_second_starts_again_there_then_at_the_nickname_where_an_empty_or_refused_name_is_answered()
        {
            string persistent;
            using (var first = new SecondGame())
            {
                persistent = first.PersistentDataPath;
                Assert.True(first.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
                // The first battle played, not skipped: its lines tapped on, its guided chains dragged as its finger shows.
                first.Input(JobTests.GuestInputs.TakeWhile(l => !l.Contains("Cav_BattleTutorialStep0")).Concat(FirstBattle()).ToArray());
                // The second battle begun (TutorialStatus 3), the player stops in it.
                Assert.True(WaitForStatus(first, 3, 300), "the second tutorial battle was not saved:\n" + string.Join("\n", first.Log.TakeLast(40)));
                Assert.Contains(first.Log, l => l.Contains("step_id=t_a_06"));
                Assert.DoesNotContain(first.Log, l => l.Contains("Exception"));
            }
            using (var second = new SecondGame(persistent))
            {
                Assert.True(second.WaitForLine("[BigFSM] LoginState [onEnter]"), "the second start did not reach the login screen");
                // It starts again in that battle, played through its guided steps (README). The chain after the 4-0 is
                // dragged once the game marks the player idle: its hit must land after the monster's attack window
                // (4.5 s, CanvasTutorialStep2's _b2EnemyReleasing), a game rule.
                second.Input(new[] { "click CanvasTouchToStart/btn_TouchToStart" }.Concat(SecondBattle(0)).ToArray());
                Assert.True(second.WaitForLine("step_id=t_b_03, idle_ms=", 300), "the second battle did not reach its third chain:\n" + string.Join("\n", second.Log.TakeLast(40)));
                second.Input(SecondBattle(1));
                // Its last guided step taken (t_b_06 done: the free fight begins after its 1-second pause, a game rule), the
                // free fight deals both sides cards; the idle player's board fills and its deal pauses (the drop countdown's
                // block shows), as does the monster's once it stops picking; then the player skips that fight. The battles
                // done, the step that follows is saved (TutorialStatus 99, the nickname): past the end touch the player stops there.
                Assert.True(second.WaitForLine("step_id=t_b_06", 300), "the second battle did not reach its last step:\n" + string.Join("\n", second.Log.TakeLast(40)));
                Assert.True(second.WaitForLine("tutorial_step_complete", 120, Array.FindIndex(second.Log, l => l.Contains("step_id=t_b_06"))), "its last step was not taken");
                const string Block = "(Clone)/CharacterPlayer/img_BackgroundBlock", Layers = "GameNormalMGR/actorScript/";
                string[] blocks = { Layers + "BottomLayer/cav_UserFloatingWord" + Block, Layers + "TopLayer/cav_PlayerFloatingWord" + Block };
                second.Input(blocks.Select(b => "waitfor " + b + " 300").Concat(JobTests.Tap(Battle + "Cav_BattleTutorialStep2(Clone)/btn_skip"))
                    .Concat(JobTests.Tap(Battle + "cav_Table(Clone)/EndTutorial")).ToArray());
                Assert.True(WaitForStatus(second, 99, 720), "the resumed battle did not end");
                Assert.DoesNotContain(second.Log, l => blocks.Any(b => l.Contains("no object at '" + b)));
                Assert.DoesNotContain(second.Log, l => l.Contains("tutorial_battle_start"));
                Assert.Single(second.Log, l => l.Contains("tutorial_step_complete") && l.Contains("step_id=t_b_06"));
                Assert.DoesNotContain(second.Log, l => l.Contains("Exception"));
            }
            using var again = new SecondGame(persistent);
            Assert.True(again.WaitForLine("[BigFSM] LoginState [onEnter]"), "the third start did not reach the login screen");
            string nick = "GameNormalMGR/actorScript/PublicLayer/Cav_TutorialNickNameStep0(Clone)/";
            const string Box = "CanvasMessageBox/Content/_messageBox(Clone)/img_Frame/Bottom/Buttons/btn_Confirm";
            // "wait 3": a name press locks the button for 3 s (CanvasTutorialNickNameStep0.Unlock), a game rule.
            again.Input(new[] { "click CanvasTouchToStart/btn_TouchToStart" }
                .Concat(JobTests.Tap(nick + "btn_touch")).Concat(JobTests.Tap(nick + "btn_touch")).Append("waitfor " + nick + "SetNickname 180")
                .Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(Box)).Append("wait 3")
                .Append("type " + nick + "InputField admin1").Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(Box)).Append("wait 3")
                .Append("type " + nick + "InputField Resumed1").Concat(JobTests.Tap(nick + "btn_Enter")).Concat(JobTests.Tap(nick + "btn_touch"))
                .Concat(JobTests.Tap("BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose")).ToArray());
            Assert.True(again.WaitForLine("[BigFSM] LobbyState [onEnter]", 180), "the resumed tutorial did not reach the lobby:\n" + string.Join("\n", again.Log));
            var log = again.Log;
            // Resumed at the nickname step: no tutorial battle in this start.
            Assert.DoesNotContain(log, l => l.Contains("tutorial_battle_start"));
            var results = log.Where(l => l.StartsWith("[FirebaseAnalytics] player_name_result")).ToArray();
            Assert.Equal(3, results.Length);
            Assert.Contains("reject_reason=length", results[0]);
            Assert.Contains("reject_reason=other", results[1]);
            Assert.Contains("success=1", results[2]);
            Assert.Single(log, l => l.Contains("[C2S] {\"t\":\"self\",\"m\":\"nickname\""));
        }

        /// <summary>Waits until the game saves a user remark (gzip + Base64 JSON) that holds what is asked for.</summary>
        private static bool WaitForRemark(SecondGame game, Func<JObject, bool> holds, int seconds = 120)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                foreach (string line in game.Log.Where(l => l.StartsWith("[C2S] {\"t\":\"remark\",\"m\":\"userset\"")))
                {
                    string remark = ((string)JObject.Parse(line.Substring(6))["Remark"]).Replace('-', '+').Replace('_', '/');
                    remark += new string('=', (4 - remark.Length % 4) % 4);
                    using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(remark)), CompressionMode.Decompress);
                    if (holds(JObject.Parse(new StreamReader(zip).ReadToEnd()))) return true;
                }
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }

        private static bool WaitForStatus(SecondGame game, int status, int seconds = 120) => WaitForRemark(game, r => (int?)r["TutorialStatus"] == status, seconds);

        private const string Battle = "GameNormalMGR/actorScript/PublicLayer/";

        /// <summary>
        /// A battle's tap once its button shows, past the half-second block; a guided chain once its finger's arrow shows,
        /// dragged from the first cell over the next.
        /// </summary>
        private static string[] Taps(string view, int n) =>
            Enumerable.Repeat(new[] { "waitfor " + Battle + view + "/Btn_Click 180", "wait 1", "click " + Battle + view + "/Btn_Click" }, n).SelectMany(t => t).ToArray();

        private static string[] Chain(string view, int arrow, params int[] cells)
        {
            const string Pool = "GameNormalMGR/actorScript/CenterLayer/cav_UserCardPool(Clone)/";
            return new[] { "waitfor " + Battle + view + "/arrow_" + arrow + " 180",
                "drag " + string.Join(" ", cells.Select((c, i) => "\"" + Pool + (i == 0 ? $"selectCard/Trigger ({c})" : $"targetCardPool/Card ({c})") + "\"")) };
        }

        /// <summary>The first tutorial battle played (README): its taps and guided chains.</summary>
        private static string[] FirstBattle()
        {
            const string View = "Cav_BattleTutorialStep0(Clone)";
            return Taps(View, 6).Concat(Chain(View, 0, 5, 1, 2)).Concat(Chain(View, 1, 0, 4, 5, 6, 2)).Concat(Taps(View, 1)).Concat(Chain(View, 2, 11, 7, 3))
                .Concat(Chain(View, 3, 13, 9, 5)).Concat(Taps(View, 1)).Concat(Chain(View, 4, 7, 3, 2)).Concat(Taps(View, 8)).ToArray();
        }

        /// <summary>The second tutorial battle's guided steps (README), up to its third chain (part 0) and on to its last tap (part 1).</summary>
        private static string[] SecondBattle(int part)
        {
            const string View = "Cav_BattleTutorialStep2(Clone)", Card = "BaseMGR/Layer/Cav_TutorialCard(Clone)/";
            var next = JobTests.Tap(Card + "btn_TutorialCardNext");
            var main = JobTests.Tap(Card + "btn_TutorialCardMain");
            return part == 0
                ? Taps(View, 5).Concat(Chain(View, 1, 5, 1)).Concat(Taps(View, 1)).Concat(next).Concat(main).Concat(Taps(View, 1)).Concat(Chain(View, 2, 4, 0)).ToArray()
                : Chain(View, 3, 11, 7, 3, 2, 6).Concat(next).Concat(main).Concat(Taps(View, 1)).Concat(Chain(View, 5, 4, 0, 1)).Concat(main)
                    .Concat(Chain(View, 4, 1, 0, 4)).Concat(Taps(View, 1)).ToArray();
        }

        /// <summary>
        /// Taps a button once it shows, again while the game drops the tap (a guide's while its dialogue frame still
        /// bounces in, the lobby's while it settles, as for a player), until the game logs what the tap leads to.
        /// </summary>
        private static void TapUntil(SecondGame game, string path, string line, string failure)
        {
            int from = game.Log.Length;
            for (int tap = 0; tap == 0 || !game.WaitForLine(line, 5, from); tap++)
            {
                Assert.True(tap < 30, failure);
                game.Input(JobTests.Tap(path));
            }
        }

        /// <summary>Taps a guide button once it shows (a tap dropped while the dialogue frame bounces in is given again) until the
        /// guide saves the point it leads to.</summary>
        private static void GuideStep(SecondGame game, string path, int point)
        {
            for (int tap = 0; !WaitForRemark(game, r => (int?)r["GuideStatePoint"] == point, tap == 0 ? 0 : 15); tap++)
            {
                Assert.True(tap < 8, "the guide did not reach " + point + " from " + path);
                game.Input("waitfor " + path + " 60", "wait 1", "click " + path);
            }
        }

        [Fact]
        public void A_new_guest_who_follows_the_lobby_guide_fights_its_story_battle_and_the_guide_answers_the_loss()
        {
            const string Guide = "BaseMGR/Layer/Cav_Guide(Clone)/";
            using var game = new SecondGame();
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
            // The tutorial as the shared start plays it, but the lobby guide is followed, not skipped.
            game.Input(JobTests.GuestInputs.TakeWhile(l => !l.Contains("Cav_Guide(Clone)/btn_skip")).ToArray());
            Assert.True(game.WaitForLine("[BigFSM] LobbyState [onEnter]", 300), "the tutorial did not reach the lobby");
            Assert.True(WaitForRemark(game, r => (int?)r["GuideStatePoint"] == 8270), "the lobby guide did not start");

            // Its opening line, the story's entry (the map opens), then the first stage: the guide's battle.
            TapUntil(game, Guide + "btn_touch", "[C2S] {\"t\":\"system\",\"m\":\"condition\"}", "the guide's line did not move on");
            TapUntil(game, Guide + "Tip1/btn_Tip", "前往位置[MainStory]", "the guide did not open the story map");
            TapUntil(game, Guide + "Tip2/btn_Tip", "\"m\":\"pVE\"", "the guide did not enter its battle");
            Assert.Contains(game.Log, l => l.Contains("\"m\":\"pVE\",\"ChapterMainKey\":\"S1C01\"") && l.Contains("\"ChapterSceneID\":1,\"SelectCharacterID\":100001"));
            // A story battle: its rule tip, then the fight; the player plays no card, so the monster wins.
            game.Input(JobTests.Tap(Battle + "Cav_GameRuleTip(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose"));
            Assert.True(game.WaitForLine("[S2C] table|fight", 180), "the guide's battle did not start");
            Assert.True(game.WaitForLine("[S2C] table|finishPVE", 400), "the guide's battle did not end");
            game.Input(JobTests.Tap(Battle + "Cav_MainDefeat(Clone)/btn_BackLobby"));
            // Back from the first loss the guide shows its result hint (8335) and saves it, once.
            Assert.True(WaitForRemark(game, r => (int?)r["GuideStatePoint"] == 8335 && (int?)r["Guide8335Shown"] == 1, 180),
                "the guide did not answer the lost battle:\n" + string.Join("\n", game.Log.TakeLast(80)));
            Assert.DoesNotContain(game.Log, l => l.Contains("Exception"));
        }

        [Fact]
        public void A_new_guest_of_score_600_gets_the_ranking_guide_then_the_ether_guide_whose_reward_the_server_grants()
        {
            const string Ranking = "BaseMGR/Layer/Cav_RankingGuide(Clone)/", Ether = "BaseMGR/Layer/Cav_EsterGuide(Clone)/";
            using var server = new OpsJobTests.OtherServer("--new-account", "{" + RankedJobTests.ThreeCharacters + ",\"RankScore\":600}");
            using var game = server.StartGame();
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
            game.Input(JobTests.GuestInputs);
            Assert.True(game.WaitForLine(JobTests.TutorialPlayedLine, 300), "the tutorial did not reach the lobby");
            // A score of 600 starts the ranking guide at the lobby (8300). Its touches and tips lead through the mode list to
            // the ranked mode (the account owns the three characters it needs), the current rank and the start button; the last one ends it (0). "wait 1": the guide drops
            // a touch within half a second of its last (GuideClickCooldown), a game rule.
            Assert.True(WaitForRemark(game, r => (int?)r["RankingGuideStatePoint"] == 8300), "the ranking guide did not start");
            game.Input(JobTests.Tap(Ranking + "btn_touch").Append("wait 1").Concat(JobTests.Tap(Ranking + "btn_touch"))
                .Concat(new[] { 1, 2, 3 }.SelectMany(n => JobTests.Tap(Ranking + $"Tip{n}/btn_Tip"))).Append("wait 1")
                .Concat(JobTests.Tap(Ranking + "btn_touch")).Concat(JobTests.Tap(Ranking + "Tip4/btn_Tip")).ToArray());
            Assert.True(WaitForRemark(game, r => (int?)r["RankingGuideStatePoint"] == 0), "the ranking guide did not end:\n" + string.Join("\n", game.Log.TakeLast(60)));
            Assert.True(server.Logged(l => l.Contains("\"m\":\"prizeList\"") && l.Contains("\"s\":\"Open\"}")), "the server's answer was not logged");

            // The workshop's first opening starts the ether guide (8307); its first touch is the reward step (8308). The lobby
            // takes no press while it is still settling, so the gacha's is given again until the gacha opens.
            TapUntil(game, "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/btn_Gacha", "前往位置[Gacha]", "the gacha did not open");
            game.Input(JobTests.Tap("LobbyMGR/actorScript/GachaLayer/Cav_Gacha(Clone)/btn_Exchange")
                .Concat(JobTests.Tap(Ether + "btn_touch")).ToArray());
            Assert.True(game.WaitForLine("[S2C] guide|rewardget", 180), "the guide's reward was not asked for");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"rewardget\"") && l.Contains("\"s\":\"ester\",\"IsOK\":true,\"Awards\":[{\"PrizeType\":\"SkillCurrency\",\"TargetID\":\"100102-100001\",\"Amount\":10}]")), "the server's answer was not logged");
            // The reward popup's tip closes it and leads on to the decomposition (8309), saved.
            game.Input(JobTests.Tap(Ether + "Tip1/btn_Tip"));
            Assert.True(WaitForRemark(game, r => (int?)r["EsterGuideStatePoint"] == 8309, 180), "the guide did not move on past its reward");
            Assert.DoesNotContain(game.Log, l => l.Contains("Exception"));
        }

        [Fact]
        public void Guide_points_saved_at_the_lobby_guides_draw_and_the_ranking_guides_last_tip_resume_at_the_next_start_where_the_draw_grants_a_character_the_account_lacks()
        {
            const string Guide = "BaseMGR/Layer/Cav_Guide(Clone)/", Ranking = "BaseMGR/Layer/Cav_RankingGuide(Clone)/";
            // New accounts whose remark holds the lobby guide's gacha step (8342, past its battles) with a score past its
            // gate (40), and the ranking guide's last tip (8306).
            using var server = new OpsJobTests.OtherServer("--new-account",
                "{\"RankScore\":100,\"Items\":{\"SkillCurrency|100103\":20},\"UserRemark\":{\"GuideStatePoint\":8342,\"RankingGuideStatePoint\":8306}}");
            using (var first = server.StartGame("player"))
            {
                Assert.True(first.WaitForLine("[BigFSM] LoginState [onEnter]"), "the game did not reach the login screen");
                first.Input(JobTests.GuestInputs.TakeWhile(l => !l.Contains("Cav_Guide(Clone)/btn_skip")).ToArray());
                // The tutorial played to the lobby keeps the saved guide points.
                Assert.True(WaitForRemark(first, r => (int?)r["TutorialStatus"] == 0 && (int?)r["GuideStatePoint"] == 8342
                    && (int?)r["RankingGuideStatePoint"] == 8306, 300), "the tutorial did not end");
            }
            // The next start resumes both: the ranking guide's last tip ends it (0); the lobby guide's gacha entry tip opens
            // the mall, its library tab the gacha, where the draw's tip (8344) asks the server for the guide's draw.
            using var game = server.StartGame("player");
            Assert.True(game.WaitForLine("[BigFSM] LoginState [onEnter]"), "the second start did not reach the login screen");
            game.Input(new[] { "click CanvasTouchToStart/btn_TouchToStart" }.Concat(JobTests.Tap(Ranking + "Tip4/btn_Tip")).ToArray());
            Assert.True(WaitForRemark(game, r => (int?)r["RankingGuideStatePoint"] == 0), "the ranking guide did not resume at its last tip");
            TapUntil(game, Guide + "Tip13/btn_Tip", "前往位置[Shop]", "the guide did not resume at its gacha entry");
            TapUntil(game, Guide + "Tip13/btn_Tip", "前往位置[Gacha]", "the guide did not open the gacha");
            TapUntil(game, Guide + "Tip14/btn_Tip", "[S2C] guide|gachaspin", "the guide did not draw");
            Assert.True(server.Logged(l => l.Contains("\"m\":\"gachaspin\",\"e\":0") && l.Contains("\"SpinAwards\":[[{\"PrizeType\":\"CharacterID\",\"TargetID\":\"100002\"")), "the server's answer was not logged");
            // The game asks for the drawn character, which the account now holds.
            Assert.True(game.WaitForLine("[S2C] character|list", 60, Array.FindIndex(game.Log, l => l.Contains("[S2C] guide|gachaspin"))), "the drawn character was not asked for");
            Assert.True(server.Logged(l => l.Contains("\"s\":\"GuideGacha\",\"Characters\":[{\"CharacterID\":100002")), "the server's answer was not logged");
            // Through the draw's screens (its animation, the new character) the guide goes on (8298), then to the frost
            // skill's pass through the character page (8362, which asks for the skills).
            game.Input(JobTests.Tap("LobbyMGR/actorScript/GachaLayer/Cav_GachaAnimation(Clone)/btn_Skip")
                .Concat(JobTests.Tap("BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose")).ToArray());
            TapUntil(game, Guide + "btn_touch", "\"s\":\"GuideFrost\"", "the guide did not go on past its draw");
            Assert.True(WaitForRemark(game, r => (int?)r["GuideStatePoint"] == 8362), "the guide did not save its next step");
            // The frost pass (GuideFrostSegment 1) on the character page: the character (8282), its frost skill (8286), the upgrade
            // tip (8287), whose skill|uplv the server pays from the account's shards (8288), the character's level (8289); back at
            // the lobby the pass steps (8364, 8371, 8372), the pass window (8365) and its claim-all (8293 to 8368).
            foreach (var (tip, point) in new[] { ("btn_touch", 8281), ("Tip5/btn_Tip", 8282), ("Tip6/btn_Tip", 8286), ("Tip15/btn_Tip", 8287),
                ("Tip8/btn_Tip", 8288), ("btn_touch", 8289), ("btn_touch", 8364), ("btn_touch", 8371), ("btn_touch", 8372),
                ("Tip16/btn_Tip", 8365), ("btn_touch", 8293), ("Tip17/btn_Tip", 8368) })
                GuideStep(game, Guide + tip, point);
            Assert.True(server.Logged(l => l.Contains("\"m\":\"uplv\",\"e\":0") && l.Contains("{\"ID\":100103,\"Level\":2,")), "the server's answer was not logged");
            // The claimed reward's window closes to the last line, whose touch ends the guide (its done key, saved).
            game.Input(JobTests.Tap("BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose"));
            GuideStep(game, Guide + "btn_touch", 8399);
            Assert.DoesNotContain(game.Log, l => l.Contains("Exception"));
        }

        [Fact]
        public void The_help_entry_opens_the_tutorial_book_whose_cards_read_in_the_tutorial_stay_marked()
        {
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
            const string Book = "LobbyMGR/actorScript/RightLayer/Cav_TutorialBook(Clone)/", Card = "BaseMGR/Layer/Cav_TutorialCard(Clone)/";
            static bool Shown<T>() where T : BaseUIController => UnityEngine.Object.FindObjectOfType<T>() is { IsCanvasShown: true };
            // The cards the book lists, each with its title and whether its red point (unread) shows.
            static (string, bool)[] Items() => UnityEngine.Object.FindObjectOfType<CanvasTutorialBook>().transform.Find("Content")
                .GetComponentsInChildren<UnityEngine.Transform>().Where(t => t.name == "item(Clone)")
                .Select(t => (t.Find("txt_Title").GetComponent<UnityEngine.UI.Text>().text, t.Find("img_RedPoint").gameObject.activeSelf)).ToArray();

            _run.Game.Input("click " + JobTests.RightMenu(_run.Game, RightListName.TutorialBook));
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasTutorialBook>() && Items().Length == 3, 60), "the tutorial book did not list its three cards");
            // The tutorial's end marked every card read (its remark's TutorialCardRead): no red point.
            Assert.All(_run.Game.OnMain(Items), i => Assert.False(i.Item2, i.Item1 + " shows as unread"));

            _run.Game.Input("click " + Book + "Content/item(Clone)[1]");
            Assert.True(_run.Game.WaitFor(Shown<CanvasTutorialCard>, 60), "the card did not open");
            Assert.Equal(_run.Game.OnMain(Items)[1].Item1, _run.Game.OnMain(() => JobTests.Node(UnityEngine.Object.FindObjectOfType<CanvasTutorialCard>(), "txt_TutorialCardTitle").text));
            _run.Game.Input("click " + Card + "btn_TutorialCardClose");
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasTutorialCard>() && Items().Length == 3, 60), "the card did not close back to the book");
            Assert.All(_run.Game.OnMain(Items), i => Assert.False(i.Item2, i.Item1 + " shows as unread"));
            Assert.Equal("1001,1002,1003", _run.Game.OnMain(() => Singleton<UserEditorHandler>.Inst.TutorialCardRead));

            _run.Game.Input("click " + Book + "btn_Close");
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasTutorialBook>(), 60), "the book did not close");
        }
    }
}
