using System.Linq;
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
    /// <summary>
    /// The main story through the start program: a stage of the story map fought against its monster, won, and
    /// marked done on the map the battle returns to.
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

        /// <summary>From the scene's rule tip to the victory's way back: closing the tip starts the fight, chains of two
        /// are played until the monster falls, and the stage's finish (with its awards) reaches the client.</summary>
        private void WinTheBattle(int before)
        {
            // The scene's rule tip opens before the fight; closing it starts the fight.
            string close = null;
            Assert.True(_run.Game.WaitFor(() => Shown<CanvasGameRuleTip>() && (close = Active<CanvasGameRuleTip>("btn_BackgroundClose")) != null, 180), "the rule tip did not show");
            Click(close);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!_run.Game.OnMain(Shown<CanvasMainVictory>))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 300, "the stage was not won");
                Assert.False(_run.Game.OnMain(Shown<CanvasMainDefeat>), "the monster won");
                string chain = _run.Game.OnMain(Chain);
                if (chain != null) _run.Game.Input(chain);
                _run.Game.WaitFor(Shown<CanvasMainVictory>, 2);
            }
            Assert.Contains(_run.ServerLog.Skip(before), l => l.Contains("\"m\":\"finishPVE\"") && l.Contains("\"PrizeType\":\"CharacterItemExp\""));

            string back = null;
            Assert.True(_run.Game.WaitFor(() => (back = Active<CanvasMainVictory>("btn_BackLobby")) != null, 120), "the victory had no way back");
            Click(back);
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
        public void A_main_story_stage_is_won_against_its_monster_and_marked_done_on_the_map()
        {
            string stage = null, locked = null;
            static bool InfoShown() => Object.FindObjectOfType<LevelInfoActor>() is { } info && info.gameObject.activeInHierarchy;
            string Stage(bool isLocked) => Object.FindObjectsOfType<MainStoryItemActor>()
                .Where(a => a.gameObject.activeInHierarchy && a.transform.Find("img_lock").gameObject.activeSelf == isLocked).Select(a => PathOf(a.transform)).FirstOrDefault();
            Tap(LobbyView + "btn_Battle", Shown<CanvasMainStoryMap>, "the story map not shown");
            Assert.True(_run.Game.WaitFor(() => (stage = Stage(false)) != null && (locked = Stage(true)) != null, 60), "the story map showed no open and locked stage");

            // The stage after the current one is not open yet: its tip shows, no battle is asked for.
            int tried = _run.ServerLog.Length;
            Click(locked + "/img_back");
            Assert.True(_run.Game.WaitFor(Shown<CanvasTip>, 30), "the locked stage's tip did not show");
            Assert.False(_run.Game.OnMain(InfoShown), "the locked stage's info opened");
            Assert.DoesNotContain(_run.ServerLog.Skip(tried), l => l.Contains("\"m\":\"pVE\""));

            Click(stage + "/img_back");
            Assert.True(_run.Game.WaitFor(InfoShown, 60), "the stage's info not shown");
            int before = _run.ServerLog.Length;
            Click(_run.Game.OnMain(() => PathOf(Object.FindObjectOfType<LevelInfoActor>().transform)) + "/btn_Enter");

            WinTheBattle(before);
            // The return reopens the story map and asks for its progress; the lobby's own start then shows its home.
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && MainChapterUnlock.IsStageCleared("S1C01", 1), 180), "the stage was not marked done on return");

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

            WinTheBattle(before);
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && _run.ServerLog.Skip(before).Any(l => l.Contains("\"m\":\"characterList\"") && l.Contains("\"ChapterCharacterKey\":\"C100001\",\"IsDone\":true")), 180), "the chapter was not marked done on return");
            BackHome();
            Assert.True(_run.Game.WaitFor(() => !Shown<CanvasStudentStory>(), 60), "the student story stayed open");
        }
    }
}
