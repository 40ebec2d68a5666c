/*
 * Builds a debug uGUI screen at runtime where a tester picks one of five mini-game types and one
 * of 15 levels, launches it through ThemeMiniGameHost, and then sees a result page with stars, the
 * failure reason, raw data and demo season-coin awards. For each type and level it keeps an
 * attempt count and a best star count in PlayerPrefs, under keys made by Key. Play, OnFinish,
 * RefreshSelect and ResetRecords all read or write those keys. Initialize must run first: it
 * builds the background, select and result roots and leaves the canvas hidden, and ShowCanvas then
 * shows the select page. Before any screen is opened over this one, actionHideQA is invoked, and
 * actionShowQA is invoked on return. Other buttons change the demo season table and open the
 * season template, festival and home screens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// QA 主題季小遊戲（DEV 假框架，動態生成 uGUI）
    /// 動態生成畫面：五款小遊戲選關 → 玩 → 顯示結果（過關星數 / 沒過原因 / Raw），
    /// 可重玩、下一關，並列出五款挑戰次數與星數（存本機 PlayerPrefs）。
    /// 只走 ThemeMiniGameHost / ThemeMiniGameSession（框架 API），不接後端。
    ///
    /// 季幣演示：首通（第 1 次過關）本關 +30；第一次 ★★ 另 +20、第一次 ★★★ 再 +30，
    /// 最多 +80（重玩不重複領）。沒過關不給幣。
    /// </summary>
    public class QA_ThemeMiniGame : MonoBehaviour
    {
        /// <summary>首通固定</summary>
        private const int CoinClear = 30;
        /// <summary>第一次 ★★</summary>
        private const int CoinTwoStars = 20;
        /// <summary>第一次 ★★★（與 CoinClear 數值相同）</summary>
        private const int CoinThreeStars = 30;

        /// <summary>
        /// Invoked by OnClickBack only after this canvas has hidden itself.
        /// </summary>
        public Action actionClose;
        /// <summary>QA 主畫布被遊戲畫面蓋住時縮起來（開遊戲框架前呼叫）</summary>
        public Action actionHideQA;
        /// <summary>遊戲結果／返回後把 QA 主畫布開回來</summary>
        public Action actionShowQA;

        /// <summary>
        /// First segment of every PlayerPrefs key built by Key; changing it means records already
        /// stored under the old prefix are no longer found.
        /// </summary>
        private const string PrefsPrefix = "QA_ThemeMiniGame";

        /// <summary>五款小遊戲與顯示名稱</summary>
        private static readonly (ThemeMiniGameType Type, string Title)[] Games =
        {
            (ThemeMiniGameType.Luggage, "疊行李"),
            (ThemeMiniGameType.Ball, "投球"),
            (ThemeMiniGameType.Watermelon, "打西瓜"),
            (ThemeMiniGameType.Fireworks, "煙火"),
            (ThemeMiniGameType.PullPin, "拔插銷"),
        };

        /// <summary>
        /// Hides the screen through alpha and raycast blocking, in addition to SetActive on the
        /// GameObject.
        /// </summary>
        private CanvasGroup _canvasGroup;

        /// <summary>
        /// When null, CreateButton builds a plain Image-and-Text button instead of cloning a
        /// template.
        /// </summary>
        private GameObject _template;
        private Font _font;

        private Text _title;
        private GameObject _selectRoot;
        private GameObject _resultRoot;
        private Text _resultTitle;
        private Text _resultBody;
        private GameObject _nextButton;

        /// <summary>
        /// Currently selected game; the tab buttons change it, and Play, RefreshSelect,
        /// ResetRecords and ResolveFrameEvent read it at call time.
        /// </summary>
        private ThemeMiniGameType _type = ThemeMiniGameType.Fireworks;
        /// <summary>
        /// Level of the last finished session; the retry and next-level buttons on the result page
        /// play from it.
        /// </summary>
        private int _resultLevel;
        /// <summary>
        /// Guards Initialize so the UI tree is built at most once.
        /// </summary>
        private bool _built;

        /// <summary>
        /// Stays null until BuildSelect runs, which RefreshFrameLabels checks before touching it.
        /// </summary>
        private Text _frameLabel;
        private Text _frameEndLabel;

        /// <summary>
        /// Parallel to Games by index; RefreshSelect relies on that order.
        /// </summary>
        private readonly List<Text> _gameTabs = new List<Text>();
        /// <summary>
        /// Index is level minus one, and an entry is null when its button has no Text child.
        /// </summary>
        private readonly List<Text> _levelLabels = new List<Text>();

        /// <summary>
        /// 傳入按鈕模板（兼字型來源）；closeTemplate 目前未使用。
        /// </summary>
        public void Initialize(GameObject buttonTemplate, GameObject closeTemplate = null)
        {
            // A second call returns here, so the buttons are not built twice and a different
            // template passed later is ignored.
            if (_built) return;
            _built = true;

            _template = buttonTemplate;
            // Resolved before the Build calls because NewText assigns _font to every label it
            // creates.
            _font = ResolveFont(buttonTemplate);

            _canvasGroup = EnsureCanvasGroup();
            BuildBackground();
            BuildSelect();
            BuildResult();

            // Initialize leaves the screen hidden; the owner must call ShowCanvas to display the
            // select page.
            HideCanvas();
        }

        public void ShowCanvas()
        {
            // The object is activated before SetVisible, and ShowSelect then rebuilds the tab and
            // level labels from PlayerPrefs.
            gameObject.SetActive(true);
            SetVisible(true);
            ShowSelect();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            SetVisible(false);
        }

        /// <summary>開一關（第 attempt 次挑戰）；送出結果後換畫面、不關畫布</summary>
        private void Play(int level)
        {
            // The attempt is stored before the host opens. For example, with 2 earlier tries on
            // Fireworks level 4, attempt 3 is saved and StartId becomes DEV-Fireworks-4-3.
            var attempt = GetTries(_type, level) + 1;
            SetTries(_type, level, attempt);

            var best = GetStars(_type, level);
            // FirstClearCoin is 30 only while no stars are recorded for this level, and 0 once it
            // has been cleared.
            var session = new ThemeMiniGameSession
            {
                Type = _type,
                Level = level,
                StartId = $"DEV-{_type}-{level}-{attempt}",
                Attempt = attempt,
                BestStars = best,
                FirstClearCoin = best > 0 ? 0 : CoinClear,
            };
            // The closure holds this session, so OnFinish works with the session's own type and
            // level rather than whatever _type holds later.
            session.OnFinish = (result) => OnFinish(session, result);
            // Retry goes through Play again, so it counts another attempt and builds a fresh
            // session.
            session.OnRetry = () => Play(level);
            session.OnQuit = () =>
            {
                // On quit the host session is aborted and the select page comes back with
                // refreshed counts.
                ThemeMiniGameHost.AbortCurrent();
                actionShowQA?.Invoke();
                ShowCanvas();
            };

            actionHideQA?.Invoke();
            // 遊戲本體開不出來 → 次數退回、開回 QA
            ThemeMiniGameHost.Open(session, opened =>
            {
                // On a failed open the stored count falls back to attempt minus one, which
                // SetTries clamps at 0, and the QA screen and this canvas are shown again.
                if (opened) return;
                SetTries(_type, level, attempt - 1);
                actionShowQA?.Invoke();
                ShowCanvas();
            });
        }

        private void OnFinish(ThemeMiniGameSession session, ThemeMiniGameResult result)
        {
            // Read before SetStars so that the awards compare against the previous best. From 0 to
            // 3 stars gives 30+20+30 = 80; from 1 to 3 gives 20+30 = 50 and no first-clear line.
            var lastBest = GetStars(session.Type, session.Level);
            var coin = new List<string>();
            // Only a clear that beats the stored best grants anything or updates the record, so a
            // failed or equal run leaves the stars unchanged.
            if (result.Cleared && result.Stars > lastBest)
            {
                if (lastBest < 1) coin.Add($"首通 +{CoinClear}");
                if (lastBest < 2 && result.Stars >= 2) coin.Add($"第一次 ★★ +{CoinTwoStars}");
                if (lastBest < 3 && result.Stars >= 3) coin.Add($"第一次 ★★★ +{CoinThreeStars}");
                // Written only when higher, so the stored value is the best star count so far.
                SetStars(session.Type, session.Level, result.Stars);
            }

            Debug.Log($"[ThemeMiniGame][DEV] 結果 {session.Type} 第 {result.Level} 關 開局 {session.StartId}：" +
                      $"{(result.Cleared ? "過關" : "沒過")} 星 {result.Stars} 原因「{result.FailReason}」 " +
                      $"Raw {FormatRaw(result.Raw)}" +
                      (result.Cleared ? "（正式框架會送後端）" : "（不送）"));

            _resultLevel = session.Level;
            _resultTitle.text = result.Cleared
                ? "過關！ " + ThemeMiniGameDefine.StarText(result.Stars)
                : "沒過…";
            var body = new StringBuilder();
            body.Append($"第 {session.Attempt} 次挑戰");
            // Three body cases: the failure reason, the newly earned award lines, or, when a
            // cleared run added no award line, the previously held stars.
            if (!result.Cleared)
            {
                body.Append("\n" + result.FailReason);
            }
            else if (coin.Count > 0)
            {
                body.Append("\n季幣（演示）：" + string.Join("、", coin));
            }
            else
            {
                body.Append("\n這關已拿過 " + ThemeMiniGameDefine.StarText(lastBest) + "，重玩不重複領");
            }

            body.Append("\nRaw：" + FormatRaw(result.Raw));

            _resultBody.text = body.ToString();
            // 過關且不是最後一關才給「下一關」
            _nextButton.SetActive(result.Cleared && session.Level < 15);

            // The result page is shown over the QA screen with the select page hidden; the canvas
            // stays open until the tester picks an action.
            actionShowQA?.Invoke();
            gameObject.SetActive(true);
            SetVisible(true);
            _selectRoot.SetActive(false);
            _resultRoot.SetActive(true);
        }

        private void ShowSelect()
        {
            _resultRoot.SetActive(false);
            _selectRoot.SetActive(true);
            RefreshSelect();
        }

        /// <summary>返回按鈕：關掉本畫布並通知外部</summary>
        private void OnClickBack()
        {
            HideCanvas();
            actionClose?.Invoke();
        }

        /// <summary>結果頁「選關」：中斷目前遊戲並回選關</summary>
        private void OnClickBackToSelect()
        {
            // Ends the host's current session before the select page is shown again.
            ThemeMiniGameHost.AbortCurrent();
            ShowSelect();
        }

        private void RefreshSelect()
        {
            for (var i = 0; i < Games.Length; i++)
            {
                // The selected game's tab is wrapped in corner brackets, and the others show the
                // plain title.
                if (_gameTabs[i] != null)
                    _gameTabs[i].text = Games[i].Type == _type ? $"【{Games[i].Title}】" : Games[i].Title;
            }

            _title.text = "主題季小遊戲（DEV 假框架）｜" + Label(_type) + "｜挑戰次數與星數存本機";

            // Label text example: level 3 with 2 stored stars and 4 tries shows "3", the star text
            // and "4 次" on three lines; with 0 tries the count line is left out.
            for (var level = 1; level <= _levelLabels.Count; level++)
            {
                if (_levelLabels[level - 1] == null) continue;
                var tries = GetTries(_type, level);
                _levelLabels[level - 1].text = $"{level}\n{ThemeMiniGameDefine.StarText(GetStars(_type, level))}"
                                               + (tries > 0 ? $"\n{tries} 次" : "");
            }
            RefreshFrameLabels();
        }

        /// <summary>正式框架入口：找到本款的 MINIGAME 活動後開選關畫面，玩完回本畫布。</summary>
        private void OpenFrame()
        {
            var eventId = ResolveFrameEvent();
            // A result of 0 or less means no matching event was found; this screen stays as it is
            // and only a warning is logged.
            if (eventId <= 0)
            {
                Debug.LogWarning($"[ThemeMiniGame][DEV] 正式表裡找不到 {_type} 的 MINIGAME 活動（MINIGAME_KEY 對不上或未上表）");
                return;
            }

            HideCanvas();
            actionHideQA?.Invoke();
            // The close callback restores the QA screen and this canvas, whose ShowCanvas reopens
            // the select page.
            CanvasThemeMiniGameSelect.Open(eventId, () => { actionShowQA?.Invoke(); ShowCanvas(); });
        }

        /// <summary>
        /// 示範表可用就回示範活動 ID；否則掃正式表內 MINIGAME_KEY 對得上的活動。
        /// </summary>
        private int ResolveFrameEvent()
        {
            // The demo table takes priority whenever it can be injected; the formal tables are
            // searched only otherwise.
            if (EnsureDemo()) return QA_ThemeSeasonDemoTable.EventIdOf(_type);

            return FindEvent(row => row.TEMPLATE_TYPE == "MINIGAME"
                                    && ThemeMiniGameFrame.ResolveType(row) == _type);
        }

        /// <summary>開季活動模板頁：示範表可用用示範 ID，否則找正式表；找不到就不蓋本畫布</summary>
        private void OpenTemplate(string templateType, int demoEventId, Action<int, Action> open)
        {
            // Same rule as ResolveFrameEvent: the demo ID when the demo table is usable, otherwise
            // the last formal event whose TEMPLATE_TYPE matches.
            var eventId = EnsureDemo() ? demoEventId : FindEvent(row => row.TEMPLATE_TYPE == templateType);
            if (eventId <= 0)
            {
                Debug.LogWarning($"[ThemeSeason][DEV] 正式表裡找不到 {templateType} 活動");
                return;
            }

            OpenOverQA(onClose => open(eventId, onClose));
        }

        /// <summary>
        /// EnsureDemo's result is ignored here; the festival screen is opened with 0 in either
        /// case.
        /// </summary>
        private void OpenFestival() { EnsureDemo(); OpenOverQA(onClose => CanvasThemeFestival.Open(0, onClose)); }
        private void OpenSeasonHome() { EnsureDemo(); OpenOverQA(onClose => CanvasThemeSeasonHome.Open(onClose)); }

        /// <summary>
        /// Shared wrapper: hides this canvas and QA, opens a screen, and hands it a close callback
        /// that restores both and rereads the frame labels.
        /// </summary>
        private void OpenOverQA(Action<Action> open)
        {
            HideCanvas();
            actionHideQA?.Invoke();
            open(() => { actionShowQA?.Invoke(); ShowCanvas(); RefreshFrameLabels(); });
        }

        /// <summary>注入示範表；後端已下發內容就不碰</summary>
        private static bool EnsureDemo()
        {
            // False when the demo table cannot be injected, which makes callers fall back to the
            // formal tables.
            if (!QA_ThemeSeasonDemoTable.CanInject) return false;
            // Injects only once, using the table's current Day and Ended values; later changes go
            // through SetDemo.
            if (!QA_ThemeSeasonDemoTable.IsInjected) QA_ThemeSeasonDemoTable.Inject(QA_ThemeSeasonDemoTable.Day, QA_ThemeSeasonDemoTable.Ended);
            return true;
        }

        /// <summary>正式表最後一個 match 到的季活動 ID（沒有回 0）</summary>
        private static int FindEvent(Predicate<SeasonEventClass> match)
        {
            // 0 means no match. Each match overwrites found, so the last match across all seasons
            // in GetAll order wins.
            var found = 0;
            foreach (var season in Singleton<SeasonTable>.Inst.GetAll())
                foreach (var row in Singleton<SeasonEventTable>.Inst.FindBySeason(season.SEASON_ID))
                    if (match(row)) found = row.EVENT_ID;
            return found;
        }

        /// <summary>改示範表第幾天／活動結束</summary>
        private void SetDemo(int day, bool ended)
        {
            // A failed inject only logs a warning; the labels are refreshed in either case.
            if (!QA_ThemeSeasonDemoTable.Inject(day, ended))
                Debug.LogWarning("[ThemeMiniGame][DEV] 後端已下發正式表，不灌示範表（第幾天請用 GM 活動時鐘偏移）");
            RefreshFrameLabels();
        }

        /// <summary>示範表回 D1，並清掉五款小遊戲與季活動的本機紀錄</summary>
        private void ResetDemo()
        {
            // Resets the demo table to day 1, not ended, before any records are cleared.
            SetDemo(1, false);
            // Records are cleared only when the demo table is injected and the mini-game service
            // is the fake one; otherwise nothing is cleared.
            if (!QA_ThemeSeasonDemoTable.IsInjected
                || !(ThemeMiniGameFrame.Service is ThemeMiniGameFakeService mini))
                return;

            // Clears the fake service's records for the demo event ID of each of the five games.
            foreach (var game in Games) mini.ClearRecords(QA_ThemeSeasonDemoTable.EventIdOf(game.Type));
            if (ThemeSeasonEvents.Service is ThemeSeasonFakeService season)
                foreach (var eventId in new[] { 20990110, 20990111, 20990120, 20990121, 20990122 })
                    season.ClearRecords(eventId);
            Debug.Log("[ThemeMiniGame][DEV] 示範表回 D1、清除五款小遊戲與里程／挑戰卡／節慶本機紀錄（TIP 已看過不清）");
        }

        /// <summary>「正式框架」入口與「活動結束」切換鈕的當前狀態</summary>
        private void RefreshFrameLabels()
        {
            if (_frameLabel == null) return;

            // The entry label shows the demo day while the demo table is injectable, and otherwise
            // marks the formal table.
            var demo = QA_ThemeSeasonDemoTable.CanInject;
            _frameLabel.text = demo ? $"正式框架\n示範 D{QA_ThemeSeasonDemoTable.Day}" : "正式框架\n（正式表）";
            if (_frameEndLabel != null)
                _frameEndLabel.text = QA_ThemeSeasonDemoTable.Ended ? "活動結束：是" : "活動結束：否";
        }

        /// <summary>清除本款各關的挑戰次數與星數</summary>
        private void ResetRecords()
        {
            // Clears only the selected game, for levels 1 to 15, matching the level buttons.
            for (var level = 1; level <= 15; level++)
            {
                PlayerPrefs.DeleteKey(Key(_type, level, "tries"));
                PlayerPrefs.DeleteKey(Key(_type, level, "stars"));
            }
            PlayerPrefs.Save();
            RefreshSelect();
        }

        #region UI 構建（動態 uGUI，無關卡資料）

        /// <summary>
        /// Built first so it sits behind the later sibling roots, since uGUI draws later siblings
        /// on top; it darkens the screen at 80% opacity.
        /// </summary>
        private void BuildBackground()
        {
            var bg = NewUINode("Background", transform);
            StretchFull(bg.transform as RectTransform);
            var image = bg.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.8f);
        }

        private void BuildSelect()
        {
            _selectRoot = NewUINode("SelectRoot", transform);
            StretchFull(_selectRoot.transform as RectTransform);

            _title = NewText("txt_Title", _selectRoot.transform, 40,
                new Vector2(0f, 820f), new Vector2(1000f, 120f));

            // One row of five tabs: 5*190 + 4*10 = 990 wide and 100 tall.
            var tabPanel = NewGrid("GameTabs", _selectRoot.transform, new Vector2(0f, 640f), new Vector2(190f, 100f), new Vector2(10f, 10f),
                Games.Length, Games.Length);
            for (var i = 0; i < Games.Length; i++)
            {
                // Copied into a local so each tab's lambda selects its own game rather than the
                // loop's last value.
                var type = Games[i].Type;
                _gameTabs.Add(LabelOf(CreateButton(tabPanel.transform, Games[i].Title, () =>
                {
                    _type = type;
                    RefreshSelect();
                })));
            }

            // Five columns by three rows: 5*180 + 4*24 = 996 wide and 3*180 + 2*24 = 588 tall.
            var levelPanel = NewGrid("Levels", _selectRoot.transform, new Vector2(0f, 60f), new Vector2(180f, 180f), new Vector2(24f, 24f),
                5, 15);
            for (var level = 1; level <= 15; level++)
            {
                // Per-iteration copy so each button plays its own level.
                var current = level;
                var label = LabelOf(CreateButton(levelPanel.transform, level.ToString(), () => Play(current)));
                if (label != null) label.fontSize = 34;
                _levelLabels.Add(label);
            }

            var actionPanel = NewGrid("Actions", _selectRoot.transform, new Vector2(0f, -620f), new Vector2(300f, 110f), new Vector2(30f, 0f),
                2, 2);
            CreateButton(actionPanel.transform, "清除本款紀錄", ResetRecords);
            CreateButton(actionPanel.transform, "返回", OnClickBack);

            var framePanel = NewGrid("FrameActions", _selectRoot.transform, new Vector2(0f, -470f), new Vector2(240f, 110f), new Vector2(16f, 0f),
                4, 4);
            // The entry and Ended labels are kept so RefreshFrameLabels can rewrite their text.
            _frameLabel = LabelOf(CreateButton(framePanel.transform, "正式框架", OpenFrame));
            // Advances the demo day by one while keeping the current Ended flag.
            CreateButton(framePanel.transform, "示範 +1 天",
                () => SetDemo(QA_ThemeSeasonDemoTable.Day + 1, QA_ThemeSeasonDemoTable.Ended));
            // Flips Ended while keeping the current day.
            _frameEndLabel = LabelOf(CreateButton(framePanel.transform, "活動結束",
                () => SetDemo(QA_ThemeSeasonDemoTable.Day, !QA_ThemeSeasonDemoTable.Ended)));
            CreateButton(framePanel.transform, "示範回 D1＋清紀錄", ResetDemo);

            var templatePanel = NewGrid("TemplateActions", _selectRoot.transform, new Vector2(0f, -770f), new Vector2(240f, 110f), new Vector2(16f, 0f),
                4, 4);
            // These demo IDs are used only when the demo table is usable; otherwise OpenTemplate
            // searches the formal tables by template type.
            CreateButton(templatePanel.transform, "活動里程頁",
                () => OpenTemplate("EVENT_MILESTONE", 20990110, CanvasThemeMilestone.Open));
            CreateButton(templatePanel.transform, "挑戰卡頁",
                () => OpenTemplate("CHALLENGE_CARD", 20990111, CanvasThemeChallengeCard.Open));
            CreateButton(templatePanel.transform, "節慶入口", () => OpenFestival());
            CreateButton(templatePanel.transform, "季首頁", () => OpenSeasonHome());
        }

        private void BuildResult()
        {
            _resultRoot = NewUINode("ResultRoot", transform);
            StretchFull(_resultRoot.transform as RectTransform);

            // Centered 900x900 panel with a dark backing, holding the title, body and three action
            // buttons.
            var panel = NewUINode("img_Panel", _resultRoot.transform);
            (panel.transform as RectTransform).sizeDelta = new Vector2(900f, 900f);
            panel.AddComponent<Image>().color = new Color(0.12f, 0.14f, 0.2f, 0.95f);

            _resultTitle = NewText("txt_ResultTitle", panel.transform, 64, new Vector2(0f, 300f), new Vector2(840f, 120f));
            _resultBody = NewText("txt_ResultBody", panel.transform, 36, new Vector2(0f, 40f), new Vector2(820f, 360f));

            var actionPanel = NewGrid("Actions", panel.transform, new Vector2(0f, -320f), new Vector2(250f, 110f), new Vector2(20f, 0f), 3, 3);
            CreateButton(actionPanel.transform, "選關", OnClickBackToSelect);
            CreateButton(actionPanel.transform, "再玩一次", () => Play(_resultLevel));
            // Plays the following level; OnFinish hides this button after a failure and at level
            // 15.
            _nextButton = CreateButton(actionPanel.transform, "下一關", () => Play(_resultLevel + 1));

            // Starts hidden; OnFinish shows it and ShowSelect hides it again.
            _resultRoot.SetActive(false);
        }

        #endregion

        #region 紀錄（本機 PlayerPrefs）

        /// <summary>
        /// Falls back to the enum name for a type not listed in Games.
        /// </summary>
        private static string Label(ThemeMiniGameType type)
        {
            foreach (var game in Games)
            {
                if (game.Type == type) return game.Title;
            }
            return type.ToString();
        }

        /// <summary>
        /// Example: Ball, level 3, "tries" gives "QA_ThemeMiniGame_Ball_3_tries".
        /// </summary>
        private static string Key(ThemeMiniGameType type, int level, string field)
        {
            return $"{PrefsPrefix}_{type}_{level}_{field}";
        }

        private static int GetTries(ThemeMiniGameType type, int level)
        {
            // A level never played reads 0 tries and 0 stars, through the default passed to
            // GetInt.
            return PlayerPrefs.GetInt(Key(type, level, "tries"), 0);
        }

        private static int GetStars(ThemeMiniGameType type, int level)
        {
            return PlayerPrefs.GetInt(Key(type, level, "stars"), 0);
        }

        private static void SetTries(ThemeMiniGameType type, int level, int tries)
        {
            // Negative counts are clamped to 0, which covers the rollback after a failed open;
            // Save writes to disk immediately.
            PlayerPrefs.SetInt(Key(type, level, "tries"), Mathf.Max(0, tries));
            PlayerPrefs.Save();
        }

        private static void SetStars(ThemeMiniGameType type, int level, int stars)
        {
            PlayerPrefs.SetInt(Key(type, level, "stars"), stars);
            PlayerPrefs.Save();
        }

        private static string FormatRaw(Dictionary<string, string> raw)
        {
            var parts = new List<string>();
            foreach (var pair in raw)
            {
                parts.Add(pair.Key + "=" + pair.Value);
            }
            // Pairs are joined in the dictionary's enumeration order; an empty dictionary shows
            // "（無）".
            return parts.Count > 0 ? string.Join(", ", parts) : "（無）";
        }

        #endregion

        #region 按鈕／版面

        /// <summary>有模板就複製（拿掉原 Button，改由 ClickEvent 處理點擊），沒模板就手刻一顆按鈕</summary>
        private GameObject CreateButton(Transform parent, string label, Action onClick)
        {
            GameObject btn;
            if (_template != null)
            {
                // The clone keeps the template's look, but its Button is destroyed so clicks go
                // only through ClickEvent; Destroy takes effect at the end of the frame.
                btn = Instantiate(_template, parent);
                var uiButton = btn.GetComponent<Button>();
                if (uiButton != null) Destroy(uiButton);
            }
            else
            {
                btn = NewUINode("Button", parent);
                btn.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);
                // Created with zero size and then stretched to fill the button.
                var text = NewText("Text", btn.transform, 36, Vector2.zero, Vector2.zero);
                StretchFull(text.rectTransform);
            }

            btn.name = "Button_" + label;
            // Activated because the template may be inactive, and a clone copies that state.
            btn.SetActive(true);

            // Searches inactive children as well, so a label hidden in the template is still found
            // and set.
            var lab = btn.GetComponentInChildren<Text>(true);
            if (lab != null) lab.text = label;

            // Reuses a ClickEvent already on the template and replaces its OnClickCall with this
            // button's handler.
            var click = btn.GetComponent<ClickEvent>();
            if (click == null) click = btn.AddComponent<ClickEvent>();
            click.OnClickCall = () => onClick?.Invoke();
            return btn;
        }

        private static Text LabelOf(GameObject button)
        {
            return button != null ? button.GetComponentInChildren<Text>(true) : null;
        }

        /// <summary>按鈕格：固定 columns 欄、置中排列，依 count 算出整體大小</summary>
        private GameObject NewGrid(string nodeName, Transform parent, Vector2 position, Vector2 cell, Vector2 gap, int columns, int count)
        {
            var node = NewUINode(nodeName, parent);
            var rect = node.transform as RectTransform;
            rect.anchoredPosition = position;

            // Rows are the ceiling of count over columns, e.g. 15 over 5 gives 3. The size covers
            // the cells plus the gaps between them only.
            var rows = Mathf.CeilToInt((float)count / columns);
            rect.sizeDelta = new Vector2(columns * cell.x + (columns - 1) * gap.x,
                rows * cell.y + (rows - 1) * gap.y);

            var layout = node.AddComponent<GridLayoutGroup>();
            layout.cellSize = cell;
            layout.spacing = gap;
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = columns;
            layout.childAlignment = TextAnchor.MiddleCenter;
            return node;
        }

        /// <summary>輔助 Text（無底圖）：置中，當按鈕的標籤與結果頁的標題／內文</summary>
        private Text NewText(string nodeName, Transform parent, int size, Vector2 position, Vector2 box)
        {
            var node = NewUINode(nodeName, parent);
            var rect = node.transform as RectTransform;
            rect.anchoredPosition = position;
            rect.sizeDelta = box;
            var label = node.AddComponent<Text>();
            label.font = _font;
            label.fontSize = size;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            // Off so labels do not take the clicks meant for their buttons.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>跟著遊戲用的字型；按鈕模板沒字型時退內建字型</summary>
        private static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                var shared = template.GetComponentInChildren<Text>(true);
                if (shared != null && shared.font != null) return shared.font;
            }
            // Used when there is no template or its Text has no font.
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>建一個帶 RectTransform 的子節點</summary>
        private static GameObject NewUINode(string nodeName, Transform parent)
        {
            var node = new GameObject(nodeName, typeof(RectTransform));
            // worldPositionStays false keeps the new node's local values, so anchoredPosition and
            // sizeDelta set later are relative to the parent.
            node.transform.SetParent(parent, false);
            return node;
        }

        private static void StretchFull(RectTransform rect)
        {
            // Anchors the rect to the parent's corners with zero offsets, so it fills the parent
            // exactly.
            if (rect == null) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void SetVisible(bool visible)
        {
            // 查不到 CanvasGroup 時當場補掛
            if (_canvasGroup == null) _canvasGroup = EnsureCanvasGroup();
            if (_canvasGroup == null) return;
            // Alpha, raycast blocking and interactivity change together, so a hidden screen
            // neither shows nor takes input.
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        private CanvasGroup EnsureCanvasGroup()
        {
            // Reuses an existing CanvasGroup and adds one only when none is present.
            var group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            return group;
        }

        #endregion
    }
}
