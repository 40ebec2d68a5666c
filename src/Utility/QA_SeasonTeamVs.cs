/*
 * Builds a development panel at runtime that drives a fake backend for the team-versus season
 * event and shows its state. Initialize clones a button template, or draws plain buttons when
 * there is none, and lays out a status text and a two-column grid of action buttons, then hides
 * the panel. ShowCanvas enables TeamVsFakeServer, injects the demo season table if it is not
 * already injected, queries the current event and redraws the status. Each action resolves the
 * event ID again, calls one fake-server operation and then rebuilds the status text from Peek.
 * Opening the real event page hides the host's QA menu, and the page's close callback shows the
 * menu and this panel again.
 */
using System.Collections.Generic;
using QUAMEDOR;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    // 主題季「紅白對抗」整活動 DEV 測試頁（fake 後端驅動）。
    // 流程照真實時序：先按「分隊」挑隊 → 再「切換 1-10 通關」模擬過主線第 10 關 → 「模擬 勝/敗」。
    // 「接力＋紅白」一鍵演「紅白打出通關 + 挑戰接力結算」。
    public class QA_SeasonTeamVs : MonoBehaviour
    {
        /// <summary>
        /// Host callbacks: actionClose runs after Back hides this panel, and actionHideQA and
        /// actionShowQA are invoked around opening the real event page.
        /// </summary>
        public System.Action actionClose;
        public System.Action actionHideQA;
        public System.Action actionShowQA;

        CanvasGroup _canvasGroup;
        /// <summary>
        /// May be null; CreateButton then draws a plain dark button, and ResolveFont falls back to
        /// the built-in font.
        /// </summary>
        GameObject _template;
        Font _font;
        /// <summary>
        /// Stays null until Build runs, and Refresh returns early on null, so a refresh before
        /// Initialize does nothing.
        /// </summary>
        Text _status;
        /// <summary>
        /// Guards Initialize, so a second call neither builds a second set of nodes nor replaces
        /// the template.
        /// </summary>
        bool _built;

        /// <summary>
        /// The font is resolved before Build because NewText reads _font, and the panel is hidden
        /// last so it starts inactive and invisible.
        /// </summary>
        public void Initialize(GameObject buttonTemplate)
        {
            if (_built) { return; }
            _built = true;
            _template = buttonTemplate;
            _font = ResolveFont(buttonTemplate);
            _canvasGroup = EnsureCanvasGroup();
            Build();
            HideCanvas();
        }

        public void ShowCanvas()
        {
            // The fake backend is enabled on every show, before the query below.
            TeamVsFakeServer.Enabled = true;
            if (!QA_ThemeSeasonDemoTable.IsInjected)
            {
                // Injection uses the demo table's own Day and happens only while IsInjected is
                // false.
                QA_ThemeSeasonDemoTable.Inject(QA_ThemeSeasonDemoTable.Day, false);
            }
            TeamVsFakeServer.Query(EventID);
            gameObject.SetActive(true);
            SetVisible(true);
            Refresh();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            SetVisible(false);
        }

        /// <summary>
        /// Resolved again on every read, so each button acts on whatever event the fake server
        /// resolves at that moment.
        /// </summary>
        int EventID => TeamVsFakeServer.ResolveEventID();

        void Simulate(bool win)
        {
            // The battle result is shown as a tip before the status line is redrawn.
            ShowTip(TeamVsFakeServer.SimulateBattle(EventID, win));
            Refresh();
        }

        // 一鍵聯演：先以勝場處理紅白對抗結算，再以第一角色模擬一場接力結算。
        void SimulateWithRelay()
        {
            // The result is always a win. It is serialized to a JObject and handed to the
            // settlement handler in the same form that handler takes a response.
            TeamVsResult result = TeamVsFakeServer.SimulateBattle(EventID, true);

            TableSeasonactivityTeamvssettlementComment handler = new TableSeasonactivityTeamvssettlementComment();
            handler.Process(JObject.FromObject(result));

            // Called after the handler has processed the result.
            SeasonSettlementBuffer.OnResultShown();

            // 第一角色的團隊演算：個人通關、人數 1
            int charID = FirstCharacterID();
            // An ID of 0 means no character was found, and the relay step is skipped.
            if (charID > 0)
            {
                // The relay battle uses a team of one: only the first character's ID, with -1 as
                // the last argument. Its result goes straight to RelaySettlementBuffer.
                RelaySettlementBuffer.OnSettlement(RelayFakeServer.SimulateBattle(
                    RelayFakeServer.ResolveEventID(), new int[] { charID }, -1));
            }

            Refresh();
        }

        // 取第一個角色（聯演需挑戰角色）
        static int FirstCharacterID()
        {
            var characters = Singleton<CharacterTable>.Inst.GetAllCharacters();
            foreach (var character in characters)
            {
                // Returns on the first element, so the order of GetAllCharacters decides which
                // character is used. An empty collection falls through to 0.
                return character.CHARACTERS_ID;
            }
            return 0;
        }

        static void ShowTip(TeamVsResult result)
        {
            // The tip appears only when BuildTip reports that it produced a title and lines.
            if (TeamVsText.BuildTip(result, out string title, out List<string> lines))
            {
                CanvasRelayResultTip.TryShowLines(title, lines);
            }
        }

        void OpenPage()
        {
            actionHideQA?.Invoke();
            // When the page closes, the callback restores the host's QA menu and reruns
            // ShowCanvas, which queries again and refreshes the status.
            CanvasSeasonTeamVs.Open(EventID, () =>
            {
                actionShowQA?.Invoke();
                ShowCanvas();
            });
        }

        /// <summary>
        /// Every grid action passes the current EventID and then refreshes. An action that ignores
        /// the ID still goes through here so the status is redrawn.
        /// </summary>
        void Run(System.Action<int> action)
        {
            action(EventID);
            Refresh();
        }

        void OnClickBack()
        {
            HideCanvas();
            actionClose?.Invoke();
        }

        void Refresh()
        {
            if (_status == null)
            {
                return;
            }

            // CurrentWeek may be null, and weekLine then shows a placeholder instead of the week's
            // figures.
            TeamVsInfo info = TeamVsFakeServer.Peek(EventID);
            TeamVsWeek week = info.CurrentWeek;
            bool tableEvent = TeamVsDefine.FindCurrentEvent() != null;

            // Red comes from AverageOf, while White divides the raw WhiteAverage by 100. For
            // example, a WhiteAverage of 1234 prints as 12.34.
            string weekLine = week == null
                ? "（無）"
                : $"第 {week.Week} 週 紅 {week.AverageOf(TeamVsTeam.Red):0.00}（{week.RedPlayers} 人）／白 {week.WhiteAverage / 100f:0.00}（{week.WhitePlayers} 人）{(week.Finished ? " 已結算" : string.Empty)}";

            // The text has four lines plus an optional failure-mode suffix. The event label shows
            // whether TeamVsDefine.FindCurrentEvent found an event.
            _status.text =
                $"主題季-紅白對抗（DEV 假後端）｜活動 {EventID}{(tableEvent ? "（表）" : "（假）")}｜DayID {info.DayID}\n" +
                $"隊伍 {(info.IsJoined ? TeamVsText.TeamName(info.MyTeam) : "未分隊")}｜主線 1-10 {(info.TeamEligible ? "已通關" : "未通關")}｜積分 {info.Score}｜今日 {info.TodayGames}/{info.TodayLimit}{(info.BoughtExtraToday ? "（已加場）" : string.Empty)}\n" +
                $"{weekLine}\n" +
                $"季末 {(info.SeasonFinished ? info.SeasonWinner : "未結算")}" +
                (TeamVsFakeServer.FailQuery ? "｜查詢回錯：開" : string.Empty);
        }

        void Build()
        {
            // 1) 底板：遮擋下方主線 UI，防止點穿
            GameObject background = NewUINode("Background", transform);
            StretchFull(background.transform as RectTransform);
            background.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);

            // 2) 狀態
            _status = NewText("txt_Status", transform, 30, new Vector2(0f, 620f), new Vector2(1000f, 400f));

            // 3) 按鈕群
            GameObject grid = NewGrid("Actions", transform, new Vector2(0f, -160f), new Vector2(440f, 110f), new Vector2(30f, 24f), 2, 13);
            // NewGrid was sized for 2 columns and 13 buttons, which gives 7 rows, 2*440+30=910
            // wide and 7*110+6*24=914 tall. The count passed there must match the buttons created
            // here for the rect to fit them.
            CreateButton(grid.transform, "開活動頁", () => OpenPage());
            CreateButton(grid.transform, "模擬 勝", () => Simulate(true));
            CreateButton(grid.transform, "模擬 敗", () => Simulate(false));
            CreateButton(grid.transform, "接力＋紅白", () => SimulateWithRelay());
            CreateButton(grid.transform, "分隊", () => Run(TeamVsFakeServer.Join));
            CreateButton(grid.transform, "切換 1-10 通關", () => Run(TeamVsFakeServer.ToggleEligible));
            // The lambda discards any return value, so BuyExtra fits Action<int>.
            CreateButton(grid.transform, "買加場券", () => Run(id => TeamVsFakeServer.BuyExtra(id)));
            CreateButton(grid.transform, "下一天", () => Run(TeamVsFakeServer.NextDay));
            CreateButton(grid.transform, "結算本週", () => Run(TeamVsFakeServer.FinishWeek));
            CreateButton(grid.transform, "季末", () => Run(TeamVsFakeServer.FinishSeason));
            CreateButton(grid.transform, "重設", () => Run(TeamVsFakeServer.Reset));
            // The ID is ignored. The flag is flipped and shown by the refresh that follows.
            CreateButton(grid.transform, "切換 查詢回錯", () => Run(_ => TeamVsFakeServer.FailQuery = !TeamVsFakeServer.FailQuery));
            CreateButton(grid.transform, "返回", () => OnClickBack());
        }

        /// <summary>
        /// A cloned template loses its Button component, so clicks reach the action only through
        /// ClickEvent.
        /// </summary>
        GameObject CreateButton(Transform parent, string label, System.Action onClick)
        {
            GameObject node;
            if (_template != null)
            {
                node = Instantiate(_template, parent);
                Button oldButton = node.GetComponent<Button>();
                if (oldButton != null)
                {
                    Destroy(oldButton);
                }
            }
            else
            {
                node = NewUINode("Button", parent);
                node.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);
                // The fallback label uses font size 36 and fills the whole button.
                StretchFull(NewText("Text", node.transform, 36, Vector2.zero, Vector2.zero).rectTransform);
            }
            node.name = "Button_" + label;
            node.SetActive(true);

            // Searches inactive children too, and only the first Text found receives the label.
            Text text = node.GetComponentInChildren<Text>(true);
            if (text != null)
            {
                text.text = label;
            }

            ClickEvent clickEvent = node.GetComponent<ClickEvent>();
            if (clickEvent == null)
            {
                clickEvent = node.AddComponent<ClickEvent>();
            }
            // Assigning OnClickCall replaces any handler copied from the template.
            clickEvent.OnClickCall = () => onClick?.Invoke();
            return node;
        }

        /// <summary>
        /// Sizes the rect from the column count and item count, so the GridLayoutGroup cells fit
        /// exactly. Rows are rounded up: 13 items in 2 columns give 7 rows.
        /// </summary>
        GameObject NewGrid(string nodeName, Transform parent, Vector2 position, Vector2 cell, Vector2 gap, int columns, int count)
        {
            GameObject node = NewUINode(nodeName, parent);
            RectTransform rect = node.transform as RectTransform;
            rect.anchoredPosition = position;
            int rows = Mathf.CeilToInt(count / (float)columns);
            rect.sizeDelta = new Vector2(columns * cell.x + (columns - 1) * gap.x, rows * cell.y + (rows - 1) * gap.y);

            GridLayoutGroup grid = node.AddComponent<GridLayoutGroup>();
            grid.cellSize = cell;
            grid.spacing = gap;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.childAlignment = TextAnchor.MiddleCenter;
            return node;
        }

        Text NewText(string nodeName, Transform parent, int size, Vector2 position, Vector2 box)
        {
            GameObject node = NewUINode(nodeName, parent);
            RectTransform rect = node.transform as RectTransform;
            rect.anchoredPosition = position;
            rect.sizeDelta = box;
            Text text = node.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            // Text does not catch raycasts, so it never blocks clicks meant for the nodes around
            // it.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Uses the font of the template's first Text, including inactive ones, and otherwise
        /// Unity's built-in LegacyRuntime.ttf.
        /// </summary>
        static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                Text sample = template.GetComponentInChildren<Text>(true);
                if (sample != null && sample.font != null)
                {
                    return sample.font;
                }
            }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        static GameObject NewUINode(string nodeName, Transform parent)
        {
            GameObject node = new GameObject(nodeName, typeof(RectTransform));
            // With false, the node keeps its local position, rotation and scale under the new
            // parent instead of preserving world values.
            node.transform.SetParent(parent, false);
            return node;
        }

        /// <summary>
        /// Anchors the rect to all four edges with zero offsets so it fills its parent. Null is
        /// tolerated because callers pass "as RectTransform" casts.
        /// </summary>
        static void StretchFull(RectTransform rect)
        {
            if (rect == null)
            {
                return;
            }
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Alpha, raycast blocking and interactability switch together, so a hidden panel neither
        /// shows nor takes input. The group is created again if it was lost.
        /// </summary>
        void SetVisible(bool visible)
        {
            if (_canvasGroup == null)
            {
                _canvasGroup = EnsureCanvasGroup();
            }
            if (_canvasGroup == null)
            {
                return;
            }
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        /// <summary>
        /// Reuses an existing CanvasGroup and adds one only when none is present.
        /// </summary>
        CanvasGroup EnsureCanvasGroup()
        {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            return canvasGroup;
        }
    }
}
