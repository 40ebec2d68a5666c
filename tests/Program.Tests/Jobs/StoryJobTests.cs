using System.Linq;
using BaseService;
using Lobby;
using QUAMEDOR;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Xunit;
using Object = UnityEngine.Object;
using Transform = UnityEngine.Transform;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The main story through the start program: the stages of the story map's first chapter fought against their
    /// monsters, won, and marked done on the map the battle returns to, which then opens the next chapter, whose stage of
    /// two rounds is won round by round.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class StoryJobTests
    {
        private const string LobbyView = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private readonly GameFixture _run;

        public StoryJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        /// <summary>The input path of t: `Name[n]` where siblings share its name.</summary>
        private static string PathOf(Transform t)
        {
            if (t.parent == null) return t.name;
            var same = Enumerable.Range(0, t.parent.childCount).Select(t.parent.GetChild).Where(c => c.name == t.name).ToList();
            return PathOf(t.parent) + "/" + t.name + (same.Count > 1 ? $"[{same.IndexOf(t)}]" : "");
        }

        private static bool Shown<T>() where T : BaseUIController => Object.FindObjectOfType<T>() is { IsCanvasShown: true };

        private void Click(string path) => _run.Game.Input("click " + path);

        /// <summary>The path of the first active object of that name under the shown canvas, or null.</summary>
        private static string Active<T>(string name) where T : BaseUIController
        {
            var node = Object.FindObjectOfType<T>()?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);
            return node == null ? null : PathOf(node);
        }

        /// <summary>A chain of two side-by-side cards of one kind on the player's board, as drag input; null if none.</summary>
        private static string Chain()
        {
            var pool = Object.FindObjectOfType<CanvasUserCardPool>();
            if (Singleton<CacheData>.Inst.NowState != BaseServiceState.GameNormal || pool == null) return null;
            var cards = pool.cardList;
            var triggers = pool.transform.Find("selectCard");
            var board = pool.transform.Find("targetCardPool");
            bool Open(int i) => i < cards.Count && cards[i] != null && cards[i].IsNormal
                && triggers.GetChild(i).gameObject.activeInHierarchy && board.GetChild(i).gameObject.activeInHierarchy;
            for (int i = 0; i < 16; i++)
            {
                if (!Open(i) || cards[i].SkillID <= 0 || cards[i].Status.Count > 0) continue;
                foreach (int j in new[] { i % 4 != 3 ? i + 1 : -1, i + 4 })
                    if (j >= 0 && j < 16 && Open(j) && cards[j].AttributesType == cards[i].AttributesType)
                        return $"drag \"{PathOf(triggers.GetChild(i))}\" \"{PathOf(board.GetChild(j))}\"";
            }
            return null;
        }

        /// <summary>From the scene's rule tip to the victory's way back: closing the tip starts the fight (each round of
        /// the stage opens with its tip), chains of two are played, each once the board has taken the one before, until
        /// the monster falls, and the stage's finish (with its awards) reaches the client. False when the monster won
        /// instead (a race a busy machine may lose): the defeat's way back is taken, to fight the stage again.</summary>
        private bool WinTheBattle(int before)
        {
            // The scene's rule tip opens before the fight; closing it starts the fight.
            string close = null;
            bool Tip() => Shown<CanvasGameRuleTip>() && (close = Active<CanvasGameRuleTip>("btn_BackgroundClose")) != null;
            Assert.True(_run.Game.WaitFor(Tip, 180), "the rule tip did not show");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!_run.Game.OnMain(Shown<CanvasMainVictory>))
            {
                if (_run.Game.OnMain(Tip))
                {
                    Click(close);
                    _run.Game.WaitFor(() => !Shown<CanvasGameRuleTip>(), 30);
                    clock.Restart();
                }
                Assert.True(clock.Elapsed.TotalSeconds < 300, "the round was not won");
                if (_run.Game.OnMain(Shown<CanvasMainDefeat>))
                {
                    string lost = null;
                    Assert.True(_run.Game.WaitFor(() => (lost = Active<CanvasMainDefeat>("btn_BackLobby")) != null, 120), "the defeat had no way back");
                    Click(lost);
                    return false;
                }
                // The next chain once the board has taken this one (a busy machine must not slow the player down).
                string chain = _run.Game.OnMain(Chain);
                if (chain != null) _run.Game.Input(chain);
                _run.Game.WaitFor(() => Shown<CanvasMainVictory>() || Shown<CanvasMainDefeat>() || Chain() != chain, 2);
            }
            Assert.True(_run.ServerLogged(l => l.Contains("\"m\":\"finishPVE\"") && l.Contains("\"PrizeType\":\"CharacterItemExp\""), before), "the server's answer was not logged");

            string back = null;
            Assert.True(_run.Game.WaitFor(() => (back = Active<CanvasMainVictory>("btn_BackLobby")) != null, 120), "the victory had no way back");
            Click(back);
            return true;
        }

        /// <summary>Taps the button again while the lobby's short click lock drops a tap (as a player's would be), until
        /// the screen it leads to shows.</summary>
        private void Tap(string path, System.Func<bool> shown, string failure)
        {
            for (int tap = 0; tap == 0 || !_run.Game.WaitFor(shown, 3); tap++)
            {
                Assert.True(tap < 40, failure);
                Click(path);
            }
        }

        private void BackHome() => Tap(LobbyView + "btn_Lobby", () => Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Lobby && JobTests.HomeShown(), "not back at the lobby home");

        [Fact]
        public void A_main_story_chapter_is_won_stage_by_stage_and_the_next_chapter_opens_on_the_map()
        {
            static bool InfoShown() => Object.FindObjectOfType<LevelInfoActor>() is { } info && info.gameObject.activeInHierarchy;
            static MainStoryItemActor Level(string chapter, int stage) => Object.FindObjectsOfType<MainStoryChapterCell>()
                .FirstOrDefault(c => c.ChapterKey == chapter && c.gameObject.activeInHierarchy)?.GetLevelActor(stage);
            static bool Open(string chapter, int stage, bool open = true) => Level(chapter, stage) is { } a && a.gameObject.activeInHierarchy
                && a.transform.Find("img_lock").gameObject.activeSelf != open;
            string Node(string chapter, int stage) => _run.Game.OnMain(() => PathOf(Level(chapter, stage).transform)) + "/img_back";
            void Win(string chapter, int stage)
            {
                // A lost stage is fought again from the map, as a player would.
                for (int fight = 1; ; fight++)
                {
                    Tap(Node(chapter, stage), InfoShown, "the stage's info not shown");
                    int before = _run.ServerLog.Length;
                    Click(_run.Game.OnMain(() => PathOf(Object.FindObjectOfType<LevelInfoActor>().transform)) + "/btn_Enter");
                    if (WinTheBattle(before)) break;
                    Assert.True(fight < 5, "the monster won five times");
                    Map(() => Open(chapter, stage));
                    Assert.True(_run.Game.WaitFor(() => Open(chapter, stage), 60), "the lost stage was not on the map");
                }
                // The return reopens the story map and asks for its progress.
                Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && MainChapterUnlock.IsStageCleared(chapter, stage), 180), "the stage was not marked done on return");
            }
            // The lobby's own start may show its home over the map the battle returned to: the map is opened again.
            void Map(System.Func<bool> shown)
            {
                _run.Game.WaitFor(() => Shown<CanvasMainStoryMap>() && shown() || Singleton<CacheData>.Inst.NowLobbyTarget == LobbyTarget.Lobby, 30);
                if (!_run.Game.OnMain(Shown<CanvasMainStoryMap>)) Tap(LobbyView + "btn_Battle", Shown<CanvasMainStoryMap>, "the story map not shown");
            }
            Tap(LobbyView + "btn_Battle", Shown<CanvasMainStoryMap>, "the story map not shown");
            Assert.True(_run.Game.WaitFor(() => Open("S1C01", 1) && Open("S1C01", 2, false), 60), "the story map showed no open and locked stage");

            // The stage after the current one is not open yet: its tip shows, no battle is asked for.
            int tried = _run.ServerLog.Length;
            string tip = _run.Game.OnMain(() => LocalizationMGR.Inst.GetLocalizedString("8352"));
            Click(Node("S1C01", 2));
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasTip>() && Object.FindObjectOfType<CanvasTip>().fadeTipActor.TxtMessage.text == tip, 30), "the locked stage's tip did not show");
            Assert.False(_run.Game.OnMain(InfoShown), "the locked stage's info opened");
            Assert.DoesNotContain(_run.ServerLog.Skip(tried), l => l.Contains("\"m\":\"pVE\""));

            Win("S1C01", 1);
            using var exceptions = new GameLog(l => l.Contains("Exception"));
            Map(() => Open("S1C01", 2));
            Assert.True(_run.Game.WaitFor(() => Open("S1C01", 2), 60), "the next stage did not open");
            // The last stage clears the chapter: its clouds part and the next chapter's first stage opens, the
            // walking character on it.
            Win("S1C01", 2);
            static bool NextOpen() => Open("S1C02", 1) && Object.FindObjectsOfType<MainStoryChapterCell>().First(c => c.ChapterKey == "S1C02")
                .transform.Find("LevelContainer/spine_character").gameObject.activeSelf;
            Map(NextOpen);
            Assert.True(_run.Game.WaitFor(NextOpen, 60), "the next chapter did not open on the map");

            // S1C02's stage has two rounds (scenes): the won first round's end asks for the next (user|next), whose
            // table then plays to the stage's victory.
            int rounds = _run.ServerLog.Length;
            Win("S1C02", 1);
            Assert.True(_run.ServerLogged(l => l.Contains("{\"t\":\"user\",\"m\":\"next\"}") && l.Contains("\"IsOk\":true"), rounds), "the server's answer was not logged");
            static bool Cleared() => Level("S1C02", 1) is { } a && a.gameObject.activeInHierarchy && a.transform.Find("img_clear").gameObject.activeSelf;
            Map(Cleared);
            Assert.True(_run.Game.WaitFor(Cleared, 60), "the two-round stage was not marked done on the map");
            Assert.Empty(exceptions.Lines);

            BackHome();
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasMainStoryMap>(), 60), "the story map stayed open");
        }

        [Fact]
        public void A_student_story_chapter_battle_is_won_and_marked_done()
        {
            const string Story = "LobbyMGR/actorScript/StoryLayer/Cav_StudentStory(Clone)/";
            Tap(LobbyView + "btn_Battle", Shown<CanvasMainStoryMap>, "the story map not shown");
            Click("LobbyMGR/actorScript/StoryLayer/Cav_MainStoryMap(Clone)/btn_plot");
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasStudentStory>() && Active<CanvasStudentStory>("Card_1") != null, 120), "the student story showed no character");
            Click(Story + "Gallery/Content/Card_1");
            Assert.True(_run.Game.WaitFor(() => Active<CanvasStudentStory>("Chapter_1") != null && Object.FindObjectOfType<CanvasStudentStory>().transform.Find("Expanded/Chapters").GetComponent<UnityEngine.CanvasGroup>().blocksRaycasts, 60), "the character's chapters not shown");
            int before = _run.ServerLog.Length;
            Click(Story + "Expanded/Chapters/Content/Chapter_1");

            Assert.True(WinTheBattle(before), "the monster won");
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && _run.ServerLog.Skip(before).Any(l => l.Contains("\"m\":\"characterList\"") && l.Contains("\"ChapterCharacterKey\":\"C100001\",\"IsDone\":true")), 180), "the chapter was not marked done on return");
            BackHome();
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasStudentStory>(), 60), "the student story stayed open");
        }
    }
}
