/*
 * Builds a scrollable list of main-story chapters grouped by semester, and reacts to taps on
 * chapters, semester headers and chapter outline icons. At data init the chapter table is read
 * once into StoryChapterInfo records. On each show, and on NextChapter or UpdateRed while visible,
 * LoadChapterData refreshes lock, done, current, new and red-dot state on those same records.
 * BuildSemesters then regroups them with counts and lock hints, and RefreshList hands the groups
 * to StorySemesterListView. At most one semester is expanded, tracked by _openSemesterId, and
 * BuildChapterKicker is shared with the chapter info view.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Lobby;
namespace Utility
{
    /// <summary>
    /// 主線章節列表畫面：左上標題「主線」、依學期分組的可捲動章節清單（學期可展開/收合、未解鎖顯示鎖字提示），
    /// 點章直接瀏覽（ManualBrowseChapter），點章節小圖標開啟章節資訊畫面。
    /// </summary>
    public class CanvasMainStoryChapter : BaseUIController, IEventListener<MainStoryEvent>, IEventListener<LobbyEvent>
    {
        // 章節 Loop ScrollRect 節點名（由 RootTransformCache 查找）
        private const string NODE_LOOP_SCROLL = "LoopVerticalScroll";

        // 學期未解鎖鎖字提示（loc key）。{0} 填上一學期的數字
        private const string LOC_KEY_SEMESTER_LOCK_HINT = "8387";
        // 主線時間軸固定顯示的學期數
        private const int SEMESTER_DISPLAY_COUNT = 6;

        // 章節提示：學期名與章節名之間的分隔字
        private const string KICKER_SEPARATOR = " ／ ";

        /// <summary>
        /// Optional background button; a click runs OnClose, which hides the list and hands the
        /// lobby target back to the map.
        /// </summary>
        [SerializeField] private Button _btnBlockbg;

        /// <summary>
        /// Built once by InitializeDefaultChapterData and updated in place by LoadChapterData.
        /// Semester groups hold references to these same objects, so per-chapter flags set here are
        /// what BuildSemesters counts.
        /// </summary>
        private readonly List<StoryChapterInfo> _chapterDataList = new List<StoryChapterInfo>();
        /// <summary>
        /// Rebuilt from scratch by every BuildSemesters call and sorted by SemesterId, so its order
        /// is the display order.
        /// </summary>
        private readonly List<StorySemesterInfo> _semesters = new List<StorySemesterInfo>();
        private StorySemesterListView _listView;   // Loop 數據清單 View
        /// <summary>
        /// Nothing resets this on hide, so reopening the list keeps the last expanded semester.
        /// LoadChapterData only picks a default while it is 0.
        /// </summary>
        private int _openSemesterId;               // 目前展開的學期 Id（0=全收合）
        private Text txt_storyTitle;

        // "主線" 標題字型微調：非 CJK 改字號並下移；原值記初值。
        private const int  STORY_TITLE_FONT_SIZE_EN     = 72;
        private const float STORY_TITLE_OFFSET_Y_EN      = -7f;
        /// <summary>
        /// Baseline captured in InitializeUI. ApplyStoryTitleLocale always derives from it, so
        /// repeated shows never stack the downward offset.
        /// </summary>
        private int    _storyTitleFontSize;
        private Vector2 _storyTitlePos;

        /// <summary>
        /// NextChapter and UpdateRed reload only while visible; a hidden list is reloaded anyway
        /// when a GoTo event shows it. CloseMainStoryChapter hides and restores the map target
        /// regardless of visibility.
        /// </summary>
        public void OnEventTrigger(MainStoryEvent events)
        {
            switch (events.Type)
            {
                case MainStoryEventType.NextChapter:
                    if (!IsShow) return;
                    LoadChapterData();
                    break;
                case MainStoryEventType.CloseMainStoryChapter:
                    HideCanvas();
                    BackToMapTarget();
                    break;
                case MainStoryEventType.UpdateRed:
                    if (IsShow)
                        LoadChapterData();
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    // The title text and locale sizing are set before the canvas shows, and data
                    // is loaded before scrolling so the list has content to scroll. Any other GoTo
                    // target hides this canvas.
                    if (events.LobbyTarget == LobbyTarget.MainStoryChapter)
                    {
                        txt_storyTitle.text = LocalizationMGR.Inst.GetLocalizedString("8224");
                        ApplyStoryTitleLocale();
                        ShowCanvas();
                        LoadChapterData();
                        if (_listView != null)
                            _listView.ScrollToTop();

                        ClientSend.Inst.ChapterMainList(new List<string>(), "Cache");
                        CacheData.Inst.SetNowPosition(NowPosition.MainStoryChapter);
                    }
                    else
                    {
                        HideCanvas();
                    }
                    break;
                case LobbyEventType.CloseAll:
                    HideCanvas();
                    break;
            }
        }

        /// <summary>
        /// Both nodes are found by name under RootTransformCache. If the list component is missing,
        /// _listView stays null and every later use skips the list.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // 標題字型的初值（還原用）
            txt_storyTitle = Utilities.Select(RootTransformCache, transform, "txt_storyTitle").GetComponent<Text>();
            _storyTitleFontSize = txt_storyTitle.fontSize;
            _storyTitlePos      = txt_storyTitle.rectTransform.anchoredPosition;

            // 章節清單（Loop 數據清單 View）子物件須命名為 "LoopVerticalScroll"
            GameObject goLoop = Utilities.Select(RootTransformCache, transform, NODE_LOOP_SCROLL);
            _listView = goLoop.GetComponent<StorySemesterListView>();
            if (_listView != null)
            {
                _listView.Initialize();
                _listView.RegisterEvent(OnChapterClick, OnSemesterToggle, OnOutline);
            }
        }

        /// <summary>非 CJK 語系：字號 72 且下移 7（以初值為基準）；CJK 還原初值。需每次顯示時再套。</summary>
        private void ApplyStoryTitleLocale()
        {
            // Example: non-CJK with a baseline position of (0, 40) gives size 72 at (0, 33);
            // switching back to CJK restores the baseline size and (0, 40). The best-fit maximum
            // is set too, so best-fit cannot exceed the chosen size.
            bool en = !LocalizationMGR.IsCjkLocale;
            txt_storyTitle.fontSize = en ? STORY_TITLE_FONT_SIZE_EN : _storyTitleFontSize;
            txt_storyTitle.resizeTextMaxSize = en ? STORY_TITLE_FONT_SIZE_EN : _storyTitleFontSize;
            txt_storyTitle.rectTransform.anchoredPosition = en ? _storyTitlePos + new Vector2(0f, STORY_TITLE_OFFSET_Y_EN) : _storyTitlePos;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            if (_btnBlockbg != null) _btnBlockbg.onClick.AddListener(OnClose);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<MainStoryEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<MainStoryEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // 確保首次啟動時載入正確存檔
            MainStorySaveData.Inst.Initialize();

            // 預載預設章節
            InitializeDefaultChapterData();

            // The canvas starts hidden; it is only shown through a GoTo event.
            HideCanvas();
        }

        private void OnClose()
        {
            HideCanvas();
            BackToMapTarget();
        }

        /// <summary>
        /// 關畫面 → 回主線地圖：目標仍是此列表（NowLobbyTarget==MainStoryChapter）時，
        /// 改為 MainStory 並設定目前位置；否則保留原狀。
        /// </summary>
        private static void BackToMapTarget()
        {
            // Switches the target only if it still points at this list. A target already changed
            // by another screen is left untouched, and so is the position.
            if (CacheData.Inst.NowLobbyTarget != LobbyTarget.MainStoryChapter) return;
            CacheData.Inst.NowLobbyTarget = LobbyTarget.MainStory;
            CacheData.Inst.SetNowPosition(NowPosition.MainStory);
        }

        #region [時間軸互動]

        private void OnSemesterToggle(StorySemesterInfo semester)
        {
            if (semester == null) return;
            // Locked or coming-soon semesters only show their prepared hint and never change which
            // semester is open.
            if (!semester.IsUnlocked || semester.IsComingSoon)
            {
                TipEvent.Trigger(TipEventType.Fade, semester.LockHint);
                return;
            }

            // Tapping the open semester collapses everything (id 0); tapping another opens it and
            // closes the previous one. Example: open 2, tap 2 → 0; open 2, tap 3 → 3.
            _openSemesterId = (_openSemesterId == semester.SemesterId) ? 0 : semester.SemesterId;
            RefreshList(true);
        }

        private void OnChapterClick(StoryChapterInfo data, Transform trans)
        {
            if (data == null) return;

            // Order of checks: NotOpen gets the generic tip first. Otherwise, if a score is
            // required and the player is below it, the score hint is shown; any other case gets a
            // tip built from the reason. Example: RequiredScore 300 with player score 250 shows
            // the score hint; with 400 it falls to BuildLockTip.
            if (!data.IsUnlocked)
            {
                // 章節未開放：直接顯示未開放提示
                if (data.LockReason == MainChapterLockReason.NotOpen)
                {
                    TipEvent.Trigger(TipEventType.Fade, MainChapterUnlock.BuildNotOpenTip());
                    return;
                }

                // 分數不足時顯示所需分數，否則顯示鎖定原因
                string msg = (data.RequiredScore > 0 && MainChapterUnlock.GetPlayerScore() < data.RequiredScore)
                    ? MainChapterUnlock.BuildScoreHint(data.RequiredScore)
                    : MainChapterUnlock.BuildLockTip(data.LockReason, data.RequiredScore);
                TipEvent.Trigger(TipEventType.Fade, msg);
                return;
            }

            // 點章節→瀏覽該章
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            // A waiting indicator starts before ManualBrowseChapter is raised with only the
            // chapter id filled in; the other arguments are zero or null.
            MainStoryEvent.Trigger(
                MainStoryEventType.ManualBrowseChapter,
                0, null, data.ChapterId, null, null, 0);
        }

        /// <summary>
        /// 章節時間軸上的小圖標：彈出章節資訊畫面（標題、章節描述與通關獎勵）。
        /// </summary>
        private void OnOutline(StoryChapterInfo data)
        {
            if (data == null) return;

            // A chapter id that is not in the table does nothing, with no tip.
            ChapterMainsClass ChapterData = ChapterMainsTable.Inst.FindDataByKey(data.ChapterId);
            if (ChapterData == null) return;

            // Update must be raised before Show, so the info view has its chapter key, texts and
            // rewards in place when ShowCanvas refreshes its claim button.
            MainStoryEvent.Trigger(
                MainStoryEventType.UpdateMainStoryFirst,
                0, null, "", ChapterData, null, 0);
            MainStoryEvent.Trigger(
                MainStoryEventType.ShowMainStoryFirst,
                0, null, "", null, null, 0);
        }

        #endregion

        #region [資料載入]

        private void InitializeDefaultChapterData()
        {
            // Cleared first so a repeated call, such as the lazy retry in LoadChapterData, does
            // not duplicate chapters.
            _chapterDataList.Clear();

            var chapterMains = ChapterMainsTable.Inst.GetAllChapterMains();
            foreach (ChapterMainsClass chapter in chapterMains)
            {
                // Only rows whose TYPE equals CHAPTER_TYPE_MAIN are kept. Table order is
                // preserved, and it decides each semester's chapter order, including which chapter
                // counts as a semester's first in BuildSemesters.
                if (chapter.TYPE != CHAPTER_TYPE_MAIN) continue;

                int monsterId = FindLastMonsterSceneMonster(chapter.CHAPTER_MAIN_KEY);
                // SkinId stays 0 when no monster scene was found or the monster row is missing.
                int skinId = 0;
                if (monsterId > 0)
                {
                    var monsterData = MonsterTable.Inst.FindDataByID(monsterId);
                    if (monsterData != null) skinId = monsterData.SKIN_ID;
                }

                _chapterDataList.Add(new StoryChapterInfo
                {
                    ChapterId          = chapter.CHAPTER_MAIN_KEY,
                    ChapterName        = chapter.NAME,
                    ChapterDescription = chapter.CONTENT,
                    ChapterImagePath   = chapter.CHAPTER_IMAGE,
                    SceneMonster       = monsterId,
                    SkinId             = skinId,
                    SemesterId         = ParseSemesterId(chapter.CHAPTER_MAIN_KEY),
                    // 已完成判定見 LoadChapterData
                });
            }
        }

        /// <summary>
        /// 由章節最後一個場景往前找，回傳第一個標示有怪物資訊之場景的怪物 Id；找不到回傳 0。
        /// </summary>
        private int FindLastMonsterSceneMonster(string chapterId)
        {
            // Scenes are scanned from last to first, and each scene's SceneID strings from first
            // to last. Non-numeric ids and ids with no scene row are skipped. Example: scenes [A,
            // B, C] where only A and B are flagged returns B's SCENE_MONSTER. A chapter with no
            // flagged scene returns 0.
            var scenes = ChapterMainsTable.Inst.FindAllScenesByKey(chapterId);

            for (int i = scenes.Count - 1; i >= 0; i--)
            {
                var scene = scenes[i];
                if (scene.SceneID == null) continue;

                foreach (string tmp in scene.SceneID)
                {
                    if (!int.TryParse(tmp, out int sceneId)) continue;
                    var sceneData = SceneTable.Inst.FindDataByID(sceneId);
                    if (sceneData == null) continue;

                    if (sceneData.MONSTER_INFORMATION == "是")
                        return sceneData.SCENE_MONSTER;
                }
            }

            return 0;
        }

        private void LoadChapterData()
        {
            // Rebuilds lazily when the list is empty, so a table that had no main chapters at init
            // is read again here.
            if (_chapterDataList.Count == 0)
                InitializeDefaultChapterData();

            bool foundCurrent = false;
            for (int i = 0; i < _chapterDataList.Count; i++)
            {
                StoryChapterInfo chapter = _chapterDataList[i];

                // 標記新章節：從 MainStorySaveData 讀取
                chapter.IsNew = MainStorySaveData.Inst.IsFirstEnter(chapter.ChapterId);

                // 解鎖/鎖字條件由 MainChapterUnlock 判定，並回傳所需分數
                int reqScore;
                chapter.LockReason = MainChapterUnlock.Evaluate(chapter.ChapterId, out reqScore);
                chapter.RequiredScore = reqScore;   // 鎖字用
                // A chapter counts as unlocked only when Evaluate reports no lock reason; the
                // required score is kept for the lock tips.
                chapter.IsUnlocked = chapter.LockReason == MainChapterLockReason.None;

                // 已完成依已解鎖且已通關判定；第一個已解鎖且未完成者為目前章節
                chapter.IsDone = chapter.IsUnlocked && MainChapterUnlock.IsChapterCleared(chapter.ChapterId);
                chapter.IsCurrent = !foundCurrent && chapter.IsUnlocked && !chapter.IsDone;
                if (chapter.IsCurrent) foundCurrent = true;

                // ScoreHint is reset on every pass. A red point shows only on unlocked chapters
                // whose id is in MainChapterRedKeys.
                chapter.ScoreHint = string.Empty;

                // 紅點邏輯，使用 CacheData.MainChapterRedKeys
                chapter.HasRedPoint = chapter.IsUnlocked && CacheData.Inst.MainChapterRedKeys.Contains(chapter.ChapterId);
            }

            // Must run after the loop above, because semester counts and unlock state are read
            // from the chapter flags just set.
            BuildSemesters();

            // 尚未展開任何學期時：展開「目前章節」所屬學期；否則展開第一個已解鎖學期
            if (_openSemesterId == 0)
            {
                // Example: current chapter in semester 2 and semester 2 unlocked → semester 2
                // opens. If every chapter is done, there is no current chapter, so the first
                // unlocked semester opens. If none is unlocked, the first semester's id is stored,
                // but RefreshList will not expand a locked semester.
                StoryChapterInfo current = FindCurrentChapter();
                _openSemesterId = current != null && IsSemesterUnlocked(current.SemesterId)
                    ? current.SemesterId
                    : FirstUnlockedSemesterId();
            }

            // No animation for data reloads; only user toggles animate.
            RefreshList(false);
        }

        /// <summary>
        /// 把章節依學期分組（依章節 KEY 的 S{n} 解析），補齊固定顯示的學期，
        /// 並計算每學期的已通關/總章數與解鎖狀態、鎖字提示。
        /// </summary>
        private void BuildSemesters()
        {
            _semesters.Clear();
            // Keyed by semester id, so each semester object is created once and chapters join it
            // in list order.
            var semMap = new Dictionary<int, StorySemesterInfo>();

            for (int i = 0; i < _chapterDataList.Count; i++)
            {
                StoryChapterInfo ch = _chapterDataList[i];
                int semId = ch.SemesterId;
                if (!semMap.TryGetValue(semId, out StorySemesterInfo sem))
                {
                    sem = new StorySemesterInfo { SemesterId = semId };
                    ApplySemesterNameTheme(sem, semId);
                    semMap[semId] = sem;
                    _semesters.Add(sem);
                }
                sem.Chapters.Add(ch);
            }

            // 沒有章節的學期也補上空學期，讓時間軸固定顯示 SEMESTER_DISPLAY_COUNT 個學期
            for (int semId = 1; semId <= SEMESTER_DISPLAY_COUNT; semId++)
            {
                // Placeholders fill ids 1 to SEMESTER_DISPLAY_COUNT that have no chapters.
                // Semesters outside that range still appear if they have chapters, such as 0 from
                // unparsable keys; after the ascending sort, 0 comes first.
                if (!semMap.ContainsKey(semId))
                {
                    var placeholder = new StorySemesterInfo { SemesterId = semId };
                    ApplySemesterNameTheme(placeholder, semId);
                    semMap[semId] = placeholder;
                    _semesters.Add(placeholder);
                }
            }

            _semesters.Sort((a, b) => a.SemesterId.CompareTo(b.SemesterId));

            for (int i = 0; i < _semesters.Count; i++)
            {
                StorySemesterInfo sem = _semesters[i];
                int cleared = 0;
                bool anyUnlocked = false;
                for (int j = 0; j < sem.Chapters.Count; j++)
                {
                    if (sem.Chapters[j].IsDone) cleared++;
                    if (sem.Chapters[j].IsUnlocked) anyUnlocked = true;
                }
                // Example: a semester of 4 chapters with 3 done gives ClearedCount 3 and
                // TotalCount 4.
                sem.ClearedCount = cleared;
                sem.TotalCount = sem.Chapters.Count;

                // 學期沒有章節或第 1 章為 NotOpen＝該學期未開 → 顯示未開放提示；
                // 否則有任一章解鎖即可進，未解鎖時依第 1 章分數不足顯示分數提示，其餘顯示學期鎖字。
                StoryChapterInfo sem1 = sem.Chapters.Count > 0 ? sem.Chapters[0] : null;
                // Placeholder semesters have no first chapter, so they always take this locked
                // branch with the not-open tip.
                if (sem1 == null || sem1.LockReason == MainChapterLockReason.NotOpen)
                {
                    sem.IsUnlocked = false;
                    sem.LockHint = MainChapterUnlock.BuildNotOpenTip();
                }
                else
                {
                    sem.IsUnlocked = anyUnlocked;
                    // Example: semester 3 with no unlocked chapter whose first chapter is
                    // ScoreNotEnough at 500 gets the score hint for 500. Otherwise it gets
                    // BuildSemesterLockHint(3), which names semester 2. The hint is computed even
                    // for unlocked semesters.
                    sem.LockHint = !anyUnlocked && sem1 != null && sem1.LockReason == MainChapterLockReason.ScoreNotEnough
                        ? MainChapterUnlock.BuildScoreHint(sem1.RequiredScore)
                        : BuildSemesterLockHint(sem.SemesterId);
                }
            }
        }

        /// <summary>依目前展開的學期更新展開狀態並刷新列表。</summary>
        private void RefreshList(bool animate)
        {
            for (int i = 0; i < _semesters.Count; i++)
            {
                StorySemesterInfo sem = _semesters[i];
                // A stale open id that now points at a locked semester leaves every semester
                // collapsed.
                sem.Expanded = sem.IsUnlocked && !sem.IsComingSoon && sem.SemesterId == _openSemesterId;
            }

            if (_listView != null)
            {
                _listView.SetData(_semesters, animate);
            }
        }

        /// <summary>目前可玩章節：第一個已解鎖且未通關者（無則 null）。</summary>
        private StoryChapterInfo FindCurrentChapter()
        {
            for (int i = 0; i < _chapterDataList.Count; i++)
            {
                if (_chapterDataList[i].IsCurrent)
                    return _chapterDataList[i];
            }
            return null;
        }

        /// <summary>指定學期是否已解鎖且非即將推出。</summary>
        private bool IsSemesterUnlocked(int semesterId)
        {
            for (int i = 0; i < _semesters.Count; i++)
            {
                // An id with no matching semester returns false.
                if (_semesters[i].SemesterId == semesterId)
                    return _semesters[i].IsUnlocked && !_semesters[i].IsComingSoon;
            }
            return false;
        }

        /// <summary>第一個已解鎖的學期 Id；全部未解鎖時回傳第一個學期的 Id。</summary>
        private int FirstUnlockedSemesterId()
        {
            for (int i = 0; i < _semesters.Count; i++)
            {
                if (_semesters[i].IsUnlocked)
                    return _semesters[i].SemesterId;
            }
            // With no semesters at all this returns 0, which means no semester is open.
            return _semesters.Count > 0 ? _semesters[0].SemesterId : 0;
        }

        /// <summary>章節 KEY 中的學期編號（取 S 之後緊接的數字；不符規則回傳 0）。</summary>
        private static int ParseSemesterId(string key)
        {
            // Examples: "S12_03" → 12, "s3" → 3, "S03" → 3, "S_01" → 0, "X1" → 0. Digits are read
            // only until the first non-digit.
            if (string.IsNullOrEmpty(key) || (key[0] != 'S' && key[0] != 's')) return 0;

            int num = 0;
            bool hasDigit = false;
            for (int i = 1; i < key.Length; i++)
            {
                char c = key[i];
                if (c < '0' || c > '9') break;   // 學期數字須緊接 S
                num = num * 10 + (c - '0');
                hasDigit = true;
            }
            return hasDigit ? num : 0;
        }

        /// <summary>
        /// 章節提示文字：「學期名 ／ 章節名」。章節名只取第一行並去掉前後書名號；
        /// 章節名為空時只顯示學期名。
        /// </summary>
        internal static string BuildChapterKicker(ChapterMainsClass chapter)
        {
            if (chapter == null) return string.Empty;

            // A throwaway semester object is built only to reuse the naming rules of
            // ApplySemesterNameTheme.
            StorySemesterInfo sem = new StorySemesterInfo();
            ApplySemesterNameTheme(sem, ParseSemesterId(chapter.CHAPTER_MAIN_KEY));

            // A null localization counts as empty. Example: "<Intro>\nThe Gate" under semester
            // name "Spring" gives "Spring ／ Intro"; an empty first line gives just "Spring".
            string chName = (LocalizationMGR.Inst.GetLocalizedString(chapter.NAME) ?? string.Empty).Split('\n')[0].Trim().Trim(NameBrackets);
            return string.IsNullOrEmpty(chName) ? sem.Name : sem.Name + KICKER_SEPARATOR + chName;
        }

        /// <summary>
        /// 學期名稱與主題：來自 loc key「M_S{id}_NAME」，第一行為名稱（去前後書名號），第二行起為主題；
        /// 取不到時以「第N學期」兜底。
        /// </summary>
        private static void ApplySemesterNameTheme(StorySemesterInfo sem, int semId)
        {
            // The key is built from the id, for example semester 2 → "M_S2_NAME". An empty or null
            // result falls back to a numeral-based name with no theme.
            string localized = LocalizationMGR.Inst.GetLocalizedString("M_S" + semId + "_NAME");
            if (string.IsNullOrEmpty(localized))
            {
                sem.Name = "第" + ChineseNumeral(semId) + "學期";   // 兜底
                sem.Theme = string.Empty;
                return;
            }

            localized = localized.Replace("\\n", "\n");   // 跳脫 "\n" 轉實際換行
            // Splits at the first line break only, so the theme keeps any further breaks. Example:
            // "＜Spring＞\nTheme A\nTheme B" gives Name "Spring" and Theme "Theme A\nTheme B".
            string[] lines = localized.Split(new[] { '\n' }, 2);
            sem.Name = lines[0].Trim().Trim(NameBrackets);   // 去前後書名號
            sem.Theme = lines.Length > 1 ? lines[1] : string.Empty;
        }

        /// <summary>學期鎖定提示：{0} 為上一學期的編號（CJK 用中文數字）。</summary>
        private static string BuildSemesterLockHint(int semesterId)
        {
            // Example: semester 4 gives previous 3, formatted as "三" under CJK and "3" otherwise.
            // Semesters 1 and 0 both clamp to 1.
            int previous = semesterId - 1;
            // 第 1 學期保險夾成 1
            if (previous < 1) previous = 1;

            // CJK 走中文數字；非 CJK 直接給阿拉伯數字
            string arg = LocalizationMGR.IsCjkLocale ? ChineseNumeral(previous) : previous.ToString();
            return LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_SEMESTER_LOCK_HINT, arg);
        }

        // 名稱前後要去掉的書名號字元
        private static readonly char[] NameBrackets = new[] { '＜', '＞', '<', '>' };
        /// <summary>
        /// Indexed directly by a digit 0–9 in ChineseNumeral.
        /// </summary>
        private static readonly string[] ChineseDigits = new[] { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
        // 主線章節的 TYPE 值
        private const string CHAPTER_TYPE_MAIN = "主線";

        /// <summary>
        /// 中文數字（支援到 99）。10～99 走「二十一」「三十二」格式。
        /// </summary>
        private static string ChineseNumeral(int n)
        {
            // Traced examples: 0 or negative → "零", 7 → "七", 10 → "十", 15 → "十五", 30 → "三十", 42 →
            // "四十二".
            if (n <= 0) return "零";
            if (n < 10) return ChineseDigits[n];
            if (n == 10) return "十";
            if (n < 20) return "十" + ChineseDigits[n % 10];
            int tens = n / 10;
            int ones = n % 10;
            return ChineseDigits[tens] + "十" + (ones == 0 ? "" : ChineseDigits[ones]);
        }

        #endregion
    }
}
