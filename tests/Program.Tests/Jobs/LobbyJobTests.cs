using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using Utility;
using Lobby;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Jobs
{
    /// <summary>
    /// The lobby's jobs, run by the start program against the server stand-in from the lobby home
    /// of the shared game; each test ends back at the lobby home.
    /// </summary>
    [Collection("Game")]
    [TestCaseOrderer("Program.Tests.Jobs.DeclarationOrder", "Program.Tests")]
    public class LobbyJobTests
    {
        private const string Home = "LobbyMGR/actorScript/LobbyLayer/Cav_Lobby(Clone)/";
        private const string GachaLayer = "LobbyMGR/actorScript/GachaLayer/";
        private const string Gacha = GachaLayer + "Cav_Gacha(Clone)/";
        private static readonly string[] DrawScreens =
        {
            GachaLayer + "Cav_GachaAnimation(Clone)/btn_Skip",
            "BaseMGR/Layer/Cav_GetCharacter(Clone)/FullScreenScaler/btn_BackgroundClose",
            GachaLayer + "Cav_GachaResult3(Clone)/btn_Close",
        };
        private const string Language = "LobbyMGR/actorScript/RightLayer/Cav_Language(Clone)/";

        private readonly GameFixture _run;
        /// <summary>The pages the shared game's lobby went to since the class began ("現在位置[..] >>>>> 前往位置[..]"), for a failure message.</summary>
        private static readonly GameLog _pages;

        static LobbyJobTests() => _pages = new GameLog(l => l.Contains("前往位置"));

        public LobbyJobTests(GameFixture run)
        {
            _run = run;
            Assert.True(_run.LobbyHome(JobTests.LoginScreenShown, JobTests.GuestInputs, JobTests.InLobby, JobTests.HomeShown), "the lobby home screen was not shown");
        }

        private void Input(params string[] lines)
        {
            foreach (var line in lines)
                _run.Game.Input(line);
        }

        private static bool Shown(string path)
        {
            var go = ConsoleInput.Find(path);
            return go != null && ConsoleInput.ReceivesRaycasts(go);
        }

        /// <summary>A touch on the object once it shows (a screen that loads may take longer than the input device waits).</summary>
        private void Tap(string path)
        {
            Assert.True(_run.Game.WaitFor(() => Shown(path), 60), "not shown: " + path);
            Input("click " + path);
        }

        /// <summary>The active objects under path, for a failure message.</summary>
        private string Dump(string path) => _run.Game.OnMain(() =>
        {
            var root = ConsoleInput.Find(path);
            if (root == null) return "no object at " + path;
            return string.Join("\n", root.GetComponentsInChildren<Transform>().Select(t =>
            {
                var names = string.Join("/", t.GetComponentsInParent<Transform>().Reverse().Select(p => p.name));
                return names + " " + string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name));
            }));
        });

        /// <summary>The answers the server gave since line `since` to requests holding `request`.</summary>
        private string[] Answers(int since, string request) =>
            _run.ServerLog.Skip(since).Where(l => l.Contains(request) && l.Contains(" -> ")).ToArray();

        /// <summary>The first of those answers, waited for (GameFixture.ServerLogged).</summary>
        private string Answer(int since, string request) =>
            _run.ServerLogged(l => l.Contains(request) && l.Contains(" -> "), since) ? Answers(since, request)[0] : "no answer to " + request;

        private void BackHome()
        {
            Input("click " + Home + "btn_Lobby");
            // The lobby takes no other button until its move's lock (half a second) is over.
            var locked = typeof(Lobby.CanvasLobby).GetField("_isLock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.True(_run.Game.WaitFor(() => JobTests.HomeShown() && !(bool)locked.GetValue(Object.FindObjectOfType<Lobby.CanvasLobby>()), 60), "not back at the lobby home");
        }

        [Fact]
        public void Gacha_draw_is_paid_with_tickets()
        {
            int before = _run.ServerLog.Length;
            Assert.True(_run.Game.WaitFor(() => Shown(Home + "btn_Gacha"), 60), Dump(Home));
            Input("click " + Home + "btn_Gacha");
            Assert.True(_run.Game.WaitFor(() => Shown(Gacha + "LayerBottom/btn_Gacha1"), 60), Dump(Gacha));
            Assert.True(_run.Game.OnMain(() => ConsoleInput.Find(Gacha).GetComponentsInChildren<GachaPoolCell>().Length > 1), Dump(Gacha));

            Input("click " + Gacha + "LayerBottom/btn_Gacha1");
            Assert.True(_run.Game.WaitFor(() => Answers(before, "\"m\":\"spin\"").Length > 0, 60), Dump(Gacha));
            // One draw, paid with a ticket (a new account holds ten) and no GammaCoin, answered with its award.
            string spin = Answers(before, "\"m\":\"spin\"")[0];
            Assert.Contains("\"TicketUse\":1", spin);
            Assert.Contains("\"CoinUse\":0", spin);
            Assert.Matches("\"e\":0.*\"SpinAwards\"", spin);
            // Touch through the draw's screens (its animation, a new character, the result) until the pool is back.
            Assert.True(_run.Game.WaitFor(() => DrawScreens.Any(Shown), 60), Dump(GachaLayer));
            int skips = 0;
            Assert.True(_run.Game.WaitFor(() =>
            {
                // The animation's skip button stays up behind the result: it is touched a few times only.
                var open = DrawScreens.Reverse().FirstOrDefault(p => Shown(p) && (p != DrawScreens[0] || skips++ < 3));
                if (open == null) return Shown(Gacha + "LayerBottom/btn_Gacha1");
                ConsoleInput.Click(ConsoleInput.Find(open));
                return false;
            }, 60), Dump(GachaLayer));

            // The record lists the account's draws, the newest (this one's award) first.
            const string Record = GachaLayer + "Cav_GachaSpinRecord(Clone)/";
            string prize = System.Text.RegularExpressions.Regex.Match(spin, "\"PrizeType\":\"(\\w+)\"").Groups[1].Value;
            Input("click " + Gacha + "btn_Record");
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<CanvasGachaSpinRecord>() is CanvasGachaSpinRecord r && r.IsCanvasShown
                && r.transform.Find("RecordLayout/SpinRecordItem (0)/txt_name").GetComponent<UnityEngine.UI.Text>().text != "", 60), Dump(GachaLayer) + string.Join("\n", Answers(before, "record")));
            Assert.Matches("\"e\":0.*\"SpinRecord\":\\[\\{\"ID\":\\d+,\"PrizeType\":\"" + prize, Answer(before, "\"m\":\"record\""));
            Tap(Record + "BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            Assert.True(_run.Game.WaitFor(() => !Object.FindObjectOfType<CanvasGachaSpinRecord>().IsCanvasShown, 60), Dump(Record));
            BackHome();
        }

        private const string Characters = "LobbyMGR/actorScript/CharacterLayer/";
        private const string Skill = Characters + "Cav_StudentSkill(Clone)/";

        private void OpenSkills()
        {
            // The lobby drops a press in its lock after a return (or under an entry popup): pressed again until the list opens.
            var press = System.Diagnostics.Stopwatch.StartNew();
            Input("click " + Home + "btn_Character");
            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Shown(Characters + "Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)/BtnCharacter")) return true;
                if (press.Elapsed.TotalSeconds > 5 && Shown(Home + "btn_Character")) { press.Restart(); ConsoleInput.Click(ConsoleInput.Find(Home + "btn_Character")); }
                return false;
            }, 60), Dump(Characters));
            // The default character 100001 (a gacha draw may have added another).
            int index = _run.Game.OnMain(() => System.Array.FindIndex(
                ConsoleInput.Find(Characters + "Cav_CharacteListUI(Clone)/HavingArea").GetComponentsInChildren<Lobby.CharacterItemActor>(),
                c => ((CharacterClass)typeof(Lobby.CharacterItemActor).GetField("_info", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c)).CHARACTERS_ID == 100001));
            Input($"click {Characters}Cav_CharacteListUI(Clone)/HavingArea/CharacterItem(Clone)[{index}]/BtnCharacter");
            Assert.True(_run.Game.WaitFor(() => Shown(Skill + "Content_Pool/SkillCellPrefab(Clone)"), 60), Dump(Characters));
        }

        private void CloseSkills()
        {
            // Back leaves a mode the screen is in (a skin or emoji screen may leave one) before it leaves the screen.
            int frames = 0;
            Assert.True(_run.Game.WaitFor(() =>
            {
                // Until the screen is gone, not only covered (an upgrade's effect or tip may lie over it for a while).
                if (!(Object.FindObjectOfType<CanvasStudentSkill>() is CanvasStudentSkill c && c.IsCanvasShown)) return true;
                if (frames++ % 20 == 0 && Shown(Skill + "btn_CloseView")) ConsoleInput.Click(ConsoleInput.Find(Skill + "btn_CloseView"));
                return false;
            }, 60), Dump(Characters));
            BackHome();
        }

        /// <summary>The click on the skill cell of that skill.</summary>
        private string SkillCell(int skill) => _run.Game.OnMain(() =>
        {
            var cells = ConsoleInput.Find(Skill + "Content_Pool").GetComponentsInChildren<Lobby.SkillCellActor>();
            return $"click {Skill}Content_Pool/SkillCellPrefab(Clone)[{System.Array.FindIndex(cells, c => c.SkillID == skill)}]";
        });

        [Fact]
        public void Skill_upgrade_pays_the_tables_gold_and_shards()
        {
            OpenSkills();
            long gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            int before = _run.ServerLog.Length;

            // A new account holds 20 shards of skill 100101; level 1 to 2 of an R skill costs 200 gold
            // and 10 shards (SkillUpLvs).
            Input(SkillCell(100101), "click " + Skill + "btn_LevelUp");
            Assert.True(_run.Game.WaitFor(() => JobTests.Gold() == (gold - 200).ToString(), 60), Dump(Skill) + string.Join("\n", Answers(before, "uplv")));
            Assert.Contains("\"e\":0", Answer(before, "\"m\":\"uplv\""));

            CloseSkills();
        }

        [Fact]
        public void Character_details_list_its_skills_and_a_skin_change_is_saved()
        {
            OpenSkills();
            // The roster's character 100001 opens with its eight default skills.
            Assert.Equal(8, _run.Game.OnMain(() => ConsoleInput.Find(Skill + "Content_Pool").GetComponentsInChildren<Lobby.SkillCellActor>().Length));
            int before = _run.ServerLog.Length;

            // Its second default skin (100102) is put on.
            const string SetSkin = Characters + "Cav_SetSkin(Clone)/";
            // The skins button is touched again while the skin page is not up (a touch on a busy machine may come before
            // the screen takes it).
            int frames = 0;
            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Shown(SetSkin + "WardrobeScrollView/Viewport/Content/SkinItem2")) return true;
                if (frames++ % 30 == 0 && Shown(Skill + "btn_Skin")) ConsoleInput.Click(ConsoleInput.Find(Skill + "btn_Skin"));
                return false;
            }, 60), Dump(Characters));
            Input("click " + SetSkin + "WardrobeScrollView/Viewport/Content/SkinItem2", "click " + SetSkin + "btn_SetSkin");
            Assert.True(_run.Game.WaitFor(() => Answers(before, "\"t\":\"skin\",\"m\":\"set\"").Length > 0, 60), Dump(SetSkin));
            Assert.Matches("\"e\":0.*\"SkinID\":100102", Answers(before, "\"t\":\"skin\",\"m\":\"set\"")[0]);
            Input("click " + SetSkin + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !Shown(SetSkin + "btn_CloseView") && Shown(Skill + "btn_CloseView"), 60), Dump(Characters));
            CloseSkills();
        }

        private const string Emoji = "LobbyMGR/actorScript/OtherLayer/Cav_EmojiSetting(Clone)/";

        /// <summary>The emoji each slot of the loadout on screen shows (main thread).</summary>
        private static string[] Slots() =>
            ConsoleInput.Find(Emoji).GetComponentsInChildren<AlreadySelectedEmojiActor>().Select(s => s.GetData()?.ItemName ?? "").ToArray();

        /// <summary>The index among the loadout screen's emoji cells of the first whose emoji `pick` takes.</summary>
        private int EmojiCell(System.Func<string, bool> pick) => _run.Game.OnMain(() => System.Array.FindIndex(
            ConsoleInput.Find(Emoji + "CharacterScrollView/Viewport/Content").GetComponentsInChildren<EmojiSettingActor>(),
            e => pick(((EmojiSettingClass)typeof(EmojiSettingActor).GetField("_emojiClass", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(e)).ItemName)));

        [Fact]
        public void Emoji_loadout_refuses_a_placed_emoji_saves_a_change_and_shows_it_after_a_new_start()
        {
            OpenSkills();
            Input("click " + Skill + "btn_Emoji");
            Assert.True(_run.Game.WaitFor(() => Shown(Emoji + "btn_select_1") && Slots().Skip(1).Any(n => n != ""), 60), Dump(Emoji));
            var placed = _run.Game.OnMain(Slots);
            int before = _run.ServerLog.Length;

            // An emoji another slot holds is refused (the code's fade tip) and slot 1 keeps its own.
            Input("click " + Emoji + "btn_select_1", $"click {Emoji}CharacterScrollView/Viewport/Content/btn_Emoji_1(Clone)[{EmojiCell(n => n == placed.Skip(1).First(p => p != ""))}]");
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<FadeTipActor>().CanvasGroup.alpha > 0, 60), "no tip for a placed emoji");
            Assert.Equal(placed, _run.Game.OnMain(Slots));

            // An owned emoji that the default loadout left out goes into slot 1.
            Input($"click {Emoji}CharacterScrollView/Viewport/Content/btn_Emoji_1(Clone)[{EmojiCell(n => !placed.Contains(n))}]");
            Assert.True(_run.Game.WaitFor(() => !placed.Contains(Slots()[0]), 60), string.Join(",", placed) + "\n" + Dump(Emoji));
            string chosen = _run.Game.OnMain(Slots)[0];
            Assert.True(_run.Game.WaitFor(() => Answers(before, "\"m\":\"userset\"").Length > 0, 60), "the loadout was not sent");
            Input("click " + Emoji + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !Shown(Emoji + "btn_select_1"), 60), Dump(Emoji));
            CloseSkills();

            JobTests.LogOut(_run.Game);
            Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 60), "the quick login did not reach the lobby home");
            OpenSkills();
            Input("click " + Skill + "btn_Emoji");
            Assert.True(_run.Game.WaitFor(() => Shown(Emoji + "btn_select_1") && Slots()[0] == chosen, 60), chosen + " not shown: " + string.Join(",", _run.Game.OnMain(Slots)));
            Input("click " + Emoji + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !Shown(Emoji + "btn_select_1"), 60), Dump(Emoji));
            CloseSkills();
        }

        private const string StoreLayer = "LobbyMGR/actorScript/StoreLayer/";

        /// <summary>The input path of an object: the names from the root, each with its index among same-named siblings.</summary>
        private static string PathOf(Transform t)
        {
            var names = new System.Collections.Generic.List<string>();
            for (; t != null; t = t.parent)
            {
                var same = t.parent == null ? new System.Collections.Generic.List<Transform> { t } : t.parent.Cast<Transform>().Where(c => c.name == t.name).ToList();
                names.Insert(0, same.Count > 1 ? $"{t.name}[{same.IndexOf(t)}]" : t.name);
            }
            return string.Join("/", names);
        }

        /// <summary>The page the lobby is on (and the pages it went to), whether the store shows, and the store room's traffic since line `since`.</summary>
        private string StoreState(int since) => _run.Game.OnMain(() => $"page {Singleton<CacheData>.Inst.NowLobbyTarget}, store shown "
            + (Object.FindObjectOfType<CanvasStore>()?.IsCanvasShown.ToString() ?? "none")
            + $", store entry pending {Singleton<CacheData>.Inst.PendingStoreEnter}, gacha entry pending {Singleton<CacheData>.Inst.PendingGachaEnter}\n")
            + string.Join("\n", _pages.Lines.TakeLast(12)) + "\n"
            + string.Join("\n", _run.ServerLog.Skip(since).Where(l => l.Contains("mallStore") || l.Contains("storeuser")).Select(l => l.Length > 300 ? l.Substring(0, 300) : l)) + "\n";

        [Fact]
        public void Store_sells_gold_for_diamonds_and_a_real_money_product_is_declined_by_the_billing_service()
        {
            long gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            int before = _run.ServerLog.Length;
            // The store shows once the server's product list has come; its tabs are touched from then on.
            Input("click " + Home + "btn_Mall");
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<CanvasStore>() is CanvasStore s && s.IsCanvasShown, 60), StoreState(before));
            Tap(StoreLayer + "Cav_Store(Clone)/btn_Money");
            // Store 4: 10 diamonds (a new account holds 100) for prize 1, 100 gold; its cell opens the item's buy dialog,
            // whose action opens the store's confirmation.
            string coin = null;
            Assert.True(_run.Game.WaitFor(() => (coin = Object.FindObjectsOfType<DiamondExchangeForGoldItem>().Where(c => c.ID == 4)
                .Select(c => PathOf(c.transform) + "/img_BG").FirstOrDefault(Shown)) != null, 60), StoreState(before) + Dump(StoreLayer));
            Input("click " + coin);
            Tap("BaseMGR/Layer/Cav_ItemInfo(Clone)/img_InfoFrame/btn_Action");
            Tap(StoreLayer + "Cav_StoreMessageBox(Clone)/MessageBox/btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => JobTests.Gold() == (gold + 100).ToString(), 60), Dump(StoreLayer + "Cav_StoreMessageBox(Clone)") + string.Join("\n", Answers(before, "storeuser")));
            Assert.Matches("\"m\":\"checkout\".*\"e\":0.*\"PrizeUnit\":\"鑽石\"", Answer(before, "\"m\":\"checkout\""));

            // Store 3, real money: its Android code goes to the billing stand-in with the server's order id; the stand-in
            // declines, the game cancels the checkout and tells the player, and nothing is granted.
            int from = _run.ServerLog.Length;
            using var log = new GameLog();
            string buy = _run.Game.OnMain(() => PathOf(Object.FindObjectsOfType<DiscountCurrencyItem>().First(c => c.gameObject.activeInHierarchy).transform) + "/btn_BuyTodayBook");
            Input("click " + buy);
            // A guest's first real-money purchase is held by the reminder to bind the account; its cancel goes on.
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null || Answers(from, "\"m\":\"select\"").Length > 0, 60), Dump(StoreLayer));
            if (Answers(from, "\"m\":\"select\"").Length == 0) Input("click " + _run.Game.OnMain(JobTests.OpenBox) + "btn_Cancel");
            Assert.True(_run.Game.WaitFor(() => log.Has("[IAP stand-in] purchase of gamma_10 declined"), 60), string.Join("\n", Answers(from, "storeuser")));
            Assert.Matches("\"m\":\"select\".*\"OrderId\":\"[^\"]+\"", Answer(from, "\"m\":\"select\""));
            string fail = _run.Game.OnMain(() => StoreConst.PromptPurchaseFail);
            Assert.True(_run.Game.WaitFor(() => GameObject.Find("CanvasTip/fadeTipActor/TxtMessage")?.GetComponent<UnityEngine.UI.Text>().text == fail, 60), "the failed purchase was not told");
            Assert.DoesNotContain(Answers(from, "\"m\":\"checkout\""), l => l.Contains("\"e\":0"));
            Assert.Equal((gold + 100).ToString(), _run.Game.OnMain(JobTests.Gold));
            Assert.True(_run.Game.WaitFor(() =>
            {
                var box = JobTests.OpenBox();
                if (box != null) ConsoleInput.Click(ConsoleInput.Find(box + "btn_Confirm"));
                return box == null;
            }, 60), "a box stays open");

            // The resources tab's gold products: store 2 (character 100002, 500 gold) is bought; store 5 (50000 gold) is refused
            // by the confirmation with its message, and nothing is sent.
            Tap(StoreLayer + "Cav_Store(Clone)/btn_Resources");
            var info = typeof(GoldTodayBookItem).GetField("Info", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            void Buy(int id)
            {
                string cell = null;
                Assert.True(_run.Game.WaitFor(() => (cell = Object.FindObjectsOfType<GoldTodayBookItem>().Where(c => ((ProductsInfo)info.GetValue(c))?.StoreID == id)
                    .Select(c => PathOf(c.transform) + "/img_BG").FirstOrDefault(Shown)) != null, 60), StoreState(from) + Dump(StoreLayer));
                Input("click " + cell);
                Tap("BaseMGR/Layer/Cav_ItemInfo(Clone)/img_InfoFrame/btn_Action");
                Tap(StoreLayer + "Cav_StoreMessageBox(Clone)/MessageBox/btn_Confirm");
            }
            from = _run.ServerLog.Length;
            gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            Buy(2);
            Assert.True(_run.Game.WaitFor(() => JobTests.Gold() == (gold - 500).ToString(), 60), StoreState(from));
            Assert.Matches("\"m\":\"checkout\".*\"e\":0.*\"PrizeUnit\":\"金幣\"", Answer(from, "\"m\":\"checkout\""));
            // The character is the account's: the game asks for it to show it.
            Assert.True(_run.Game.WaitFor(() => Answers(from, "StoreGetCharacter").Any(l => l.Contains("\"Characters\":[{\"CharacterID\":100002")), 60), StoreState(from));
            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Shown(DrawScreens[1])) ConsoleInput.Click(ConsoleInput.Find(DrawScreens[1]));
                return Object.FindObjectsOfType<GoldTodayBookItem>().Any(c => ((ProductsInfo)info.GetValue(c))?.StoreID == 5 && Shown(PathOf(c.transform) + "/img_BG"));
            }, 60), StoreState(from));
            from = _run.ServerLog.Length;
            string notEnough = _run.Game.OnMain(() => Utility.Localization.LocalizationMGR.Inst.GetLocalizedString("163"));
            Buy(5);
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null, 60), StoreState(from));
            Assert.Contains(notEnough, _run.Game.OnMain(() => string.Join(" ", Object.FindObjectsOfType<MessageBox>().First(b => b.gameObject.activeInHierarchy).GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text))));
            Input("click " + _run.Game.OnMain(JobTests.OpenBox) + "btn_Confirm");
            Assert.Empty(Answers(from, "\"m\":\"select\""));
            Assert.Equal((gold - 500).ToString(), _run.Game.OnMain(JobTests.Gold));
            BackHome();
        }

        /// <summary>The input path of the active object of that name under an active T, or null (main thread).</summary>
        private static string PathIn<T>(string name) where T : Component =>
            Object.FindObjectsOfType<T>().Where(c => c.gameObject.activeInHierarchy).SelectMany(c => c.GetComponentsInChildren<Transform>())
                .Where(t => t.name == name && t.gameObject.activeInHierarchy).Select(PathOf).FirstOrDefault();

        [Fact]
        public void Profile_rename_refuses_an_empty_name_then_renames_the_player()
        {
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasUserInformation>("UserFrame")));
            Assert.True(_run.Game.WaitFor(() => PathIn<CanvasAcademyInfo>("btn_Rename") is string p && Shown(p), 60), "the profile has no rename button");
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasAcademyInfo>("btn_Rename")));
            Assert.True(_run.Game.WaitFor(() => PathIn<CanvasAcademyRename>("input_NickName") is string p && Shown(p), 60), "the rename dialog did not open");
            string dialog = _run.Game.OnMain(() => PathOf(Object.FindObjectOfType<CanvasAcademyRename>().transform)) + "/";
            int before = _run.ServerLog.Length;

            // An empty name: the dialog's own check answers with its message box and nothing is sent.
            Input($"type {dialog}input_NickName ", "click " + dialog + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null, 60), "no message for an empty name");
            Input("click " + _run.Game.OnMain(JobTests.OpenBox) + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() == null, 60), "the message box stayed");
            Assert.Empty(Answers(before, "\"m\":\"nickname\""));

            // A new name, confirmed (a first rename is free): the server renames the player and the lobby shows it. The name
            // is the guest's with another last letter: as long, so the home's name label shows it whole, and still a guest's.
            string old = _run.Game.OnMain(() => Singleton<CacheData>.Inst.SelfInfo.NickName);
            string name = old.Substring(0, old.Length - 1) + (old.EndsWith("0") ? "1" : "0");
            Input($"type {dialog}input_NickName {name}", "click " + dialog + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => JobTests.OpenBox() != null, 60), "the rename was not asked to be confirmed");
            Input("click " + _run.Game.OnMain(JobTests.OpenBox) + "btn_Confirm");
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.SelfInfo.NickName == name, 60), string.Join("\n", Answers(before, "nickname")));
            Assert.Contains("\"e\":0", Answer(before, "\"m\":\"nickname\""));
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasAcademyInfo>("btn_CloseView")));
            Assert.True(_run.Game.WaitFor(() => !(PathIn<CanvasAcademyInfo>("btn_CloseView") is string p && Shown(p)), 60), "the profile stayed open");
            Assert.True(_run.Game.WaitFor(JobTests.HomeShown, 60), "the lobby home does not show the new name: " + _run.Game.OnMain(() => JobTests.Node(Object.FindObjectOfType<CanvasUserInformation>(), "txt_NickName").text));
        }

        [Fact]
        public void Academy_card_shows_the_accounts_records_saves_the_avatar_and_keeps_the_visibility_switch()
        {
            const string Switch = "LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/_academyShowRecordSwitchActor/";
            int before = _run.ServerLog.Length;
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasUserInformation>("UserFrame")));
            // The normal-match row shows the wins and games the server counted for the account. The rows of an earlier visit stay
            // under the card's hidden canvas: the row is read once this visit's answer has come, while the card shows.
            string info = Answer(before, "\"m\":\"info\"");
            var counted = System.Text.RegularExpressions.Regex.Match(info, "\"CardRoomType\":0,\"Wins\":(\\d+),\"TotalGames\":(\\d+)");
            Assert.True(counted.Success, info);
            string[] cells = null;
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectOfType<CanvasAcademyInfo>().IsCanvasShown && PathIn<CanvasAcademyInfo>("item_Match(Clone)") is string row
                && (cells = new[] { "cell0", "cell1" }.Select(c => ConsoleInput.Find(row + "/" + c + "/txt_Value").GetComponent<UnityEngine.UI.Text>().text).ToArray())
                    .SequenceEqual(new[] { counted.Groups[1].Value, counted.Groups[2].Value }), 60), "the card's normal-match row shows " + string.Join("/", cells ?? new string[0]));

            // The avatar screen: another owned avatar, confirmed, becomes the player's icon on the server.
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasAcademyInfo>("btn_Avatar")));
            string cell = null;
            Assert.True(_run.Game.WaitFor(() => (cell = Object.FindObjectsOfType<Academy.AcademyAvatarCell>()
                .Where(c => c.gameObject.activeInHierarchy && c.name != Singleton<CacheData>.Inst.SelfInfo.Icon.ToString())
                .Select(c => PathOf(c.transform)).FirstOrDefault(Shown)) != null, 60), "the avatar screen shows no other avatar");
            Input("click " + cell, "click " + _run.Game.OnMain(() => PathIn<CanvasAcademyAvatar>("btn_Confirm")));
            Assert.True(_run.Game.WaitFor(() => Singleton<CacheData>.Inst.SelfInfo.Icon.ToString() == cell.Split('/').Last(), 60), string.Join("\n", Answers(before, "\"m\":\"icon\"")));
            Input("click " + _run.Game.OnMain(() => PathIn<CanvasAcademyInfo>("btn_CloseView")));
            Assert.True(_run.Game.WaitFor(JobTests.HomeShown, 60), "the card stayed open");

            // The settings' switch turns the card private; the server keeps it and the next visit reads it back; it is turned public again.
            var waiting = typeof(AcademyShowRecordSwitchActor).GetField("_isWaiting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            foreach (bool toPublic in new[] { false, true })
            {
                int visit = _run.ServerLog.Length;
                Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting));
                // The switch takes touches once the server's setting has come back.
                Assert.True(_run.Game.WaitFor(() => Shown(Switch + "_btnClick") && Answers(visit, "\"s\":\"AcademySetting\"").Length > 0
                    && !(bool)waiting.GetValue(Object.FindObjectOfType<AcademyShowRecordSwitchActor>()), 60), Dump(Switch.TrimEnd('/')));
                Assert.Contains($"\"IsPublic\":{(!toPublic).ToString().ToLower()}", Answers(before, "\"s\":\"AcademySetting\"").Last());
                Input("click " + Switch + "_btnClick");
                Assert.True(_run.Game.WaitFor(() => Shown(Switch + (toPublic ? "_goOn" : "_goOff")), 60), string.Join("\n", Answers(before, "visibility")));
                Input("click LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/btn_CloseView");
                Assert.True(_run.Game.WaitFor(JobTests.HomeShown, 60), "the settings stayed open");
            }
        }

        [Fact]
        public void Announcements_list_the_servers_announcement()
        {
            const string Board = "LobbyMGR/actorScript/RightLayer/Cav_Announcement(Clone)/";
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Announcement));
            // The server's one announcement (data/server/Announcements.json), titled "Welcome" in every language.
            Assert.True(_run.Game.WaitFor(() => Object.FindObjectsOfType<AnnouncementItem>()
                .Any(a => a.gameObject.activeInHierarchy && JobTests.Node(a, "_txtTitle").text == "Welcome"), 60), Dump(Board));
            Input("click " + Board + "BackgroundCloseFullScreenScaler/btn_BackgroundClose");
            Assert.True(_run.Game.WaitFor(() => !Shown(Board + "BackgroundCloseFullScreenScaler/btn_BackgroundClose") && JobTests.HomeShown(), 60), Dump(Board));
        }

        [Fact]
        public void Newbie_missions_claim_the_reached_login_reward()
        {
            const string Tiro = "LobbyMGR/actorScript/OtherLayer/Cav_TiroFrame(Clone)/";
            long gold = long.Parse(_run.Game.OnMain(JobTests.Gold));
            int before = _run.ServerLog.Length;
            Input("click " + Home + "btn_Tiro");
            // Day 1's login mission (100 gold) is reached at the first login; its claim goes through the claim-all button.
            Assert.True(_run.Game.WaitFor(() => Shown(Tiro + "btn_ClaimAll"), 60), Dump(Tiro));
            Input("click " + Tiro + "btn_ClaimAll");
            Assert.True(_run.Game.WaitFor(() => JobTests.Gold() == (gold + 100).ToString(), 60), string.Join("\n", Answers(before, "newbie")));
            Assert.Matches("\"e\":0.*\"Awards\":\\[\\{\"PrizeType\":\"GoldCoin\"", Answer(before, "\"m\":\"newbieRewardget\""));
            // The prize popup, if one shows, is closed; the claim-all button then gives way.
            const string Prize = "BaseMGR/Layer/Cav_GetItem(Clone)/BackgroundCloseFullScreenScaler/btn_BackgroundClose";
            Assert.True(_run.Game.WaitFor(() =>
            {
                if (Shown(Prize)) ConsoleInput.Click(ConsoleInput.Find(Prize));
                return !Shown(Prize) && !Shown(Tiro + "btn_ClaimAll");
            }, 60), Dump(Tiro));
            Input("click " + Tiro + "btn_CloseView");
            Assert.True(_run.Game.WaitFor(() => !Shown(Tiro + "btn_CloseView") && JobTests.HomeShown(), 60), Dump(Tiro));
        }

        [Fact]
        public void Language_change_returns_to_the_title_in_the_new_language_and_logs_in_again()
        {
            int before = _run.ServerLog.Length;
            var locale = _run.Game.OnMain(() => LocalizationSettings.SelectedLocale);
            Input("click " + JobTests.RightMenu(_run.Game, RightListName.Setting),
                "click LobbyMGR/actorScript/RightLayer/Cav_Setting(Clone)/_languageSwitchActor/_btnClick");
            Assert.True(_run.Game.WaitFor(() => Shown(Language + "_content"), 60), Dump(Language));
            // The item that is not the language in use (items are languages 0 and 2).
            int other = _run.Game.OnMain(() => LocalizationSettings.AvailableLocales.Locales.IndexOf(LocalizationSettings.SelectedLocale) == 0 ? 1 : 0);
            Input($"click {Language}_content/_prefab(Clone)[{other}]/_btnClick", "click " + Language + "btn_ChangeLanguage");
            Assert.True(_run.Game.WaitFor(JobTests.LoginScreenShown, 60), "the title screen did not come");
            Assert.NotEqual(locale, _run.Game.OnMain(() => LocalizationSettings.SelectedLocale));

            Input("click CanvasTouchToStart/btn_TouchToStart");
            Assert.True(_run.Game.WaitFor(() => JobTests.InLobby() && JobTests.HomeShown(), 60), "the quick login after the language change did not reach the lobby home");
            Assert.True(_run.ServerLogged(l => l.Contains("/api/quickly/login"), before), "the server's answer was not logged");
        }
    }
}
