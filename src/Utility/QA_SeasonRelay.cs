/*
 * Builds a development panel from plain Unity UI nodes that drives RelayFakeServer for the
 * character-relay season event. Initialize builds it once and hides it. ShowCanvas enables the
 * fake server, injects a demo season entry if needed, and refreshes the text. Simulated battles
 * pick characters by walking a cursor over a list of character IDs, which is filled from
 * CharacterTable on first use. Each result is logged, shown as a toast and followed by Refresh.
 * Other buttons advance the day, grant batons or reset progress through RelayFakeServer.
 * ResetProgress also rewinds the character cursor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 主題季・角色接力 — QA 假後端測試面板（編輯器/開發用）
    /// 不接後端：自己假裝一份後端回應，走跟真後端同一條收尾路徑（見 RelayFakeServer）。
    /// </summary>
    public class QA_SeasonRelay : MonoBehaviour
    {
        /// <summary>
        /// Batons granted per press; the button label is built from this same constant.
        /// </summary>
        private const int GiveBatonCount = 4;

        public Action actionClose;
        public Action actionHideQA;
        public Action actionShowQA;

        private CanvasGroup _canvasGroup;
        private GameObject  _template;
        private Font        _font;
        private Text        _status;
        /// <summary>
        /// The cursor keeps growing and is reduced modulo the list size in NextCharacter. Only
        /// ResetProgress sets it back to 0.
        /// </summary>
        private int         _nextCharacter;
        private bool        _built;
        /// <summary>
        /// Filled lazily on the first NextCharacter call and kept for the lifetime of the panel.
        /// </summary>
        private readonly List<int> _characterIDs = new List<int>();

        public void Initialize(GameObject buttonTemplate)
        {
            if (_built) return;
            _built = true;

            _template    = buttonTemplate;
            _font        = ResolveFont(buttonTemplate);
            _canvasGroup = EnsureCanvasGroup();
            Build();
            HideCanvas();
        }

        public void ShowCanvas()
        {
            RelayFakeServer.Enabled = true;
            // 活動表裡沒有現行季時，自己補一筆 demo 活動；已是 demo 注入就不重蓋。
            if (!QA_ThemeSeasonDemoTable.IsInjected)
                QA_ThemeSeasonDemoTable.Inject(QA_ThemeSeasonDemoTable.Day, false);
            gameObject.SetActive(true);
            SetVisible(true);
            Refresh();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            SetVisible(false);
        }

        // =====================================================================================
        // 動作（全部走 RelayFakeServer）
        // =====================================================================================

        private int EventID => CanvasSeasonRelay.ResolveEventID();

        /// <summary>
        /// 假裝打一場：從角色表裡輪著選 count 位角色。
        /// includeRanToday＝帶上今天已出賽的第一位。
        /// notPlayedFrom＝傳給假後端的未出賽位置（-1 表示不指定）。
        /// </summary>
        private void Simulate(int count, bool includeRanToday, int notPlayedFrom = -1)
        {
            var picked = new List<int>();
            var cache  = Singleton.Singleton<RelayCache>.Inst.Get(EventID);
            // With includeRanToday, the first character already recorded for today leads the pick,
            // but only if the cache holds at least one.
            if (includeRanToday && cache.TodayCharacterIDs.Count > 0) picked.Add(cache.TodayCharacterIDs[0]);
            while (picked.Count < count)
            {
                var id = NextCharacter();
                // A zero from an empty character table stops the loop, so picked may be shorter
                // than count.
                if (id <= 0) break;
                // An ID already picked is skipped, but the cursor has still advanced past it.
                if (!picked.Contains(id)) picked.Add(id);
            }

            // notPlayedFrom is passed through unchanged; the default -1 leaves it unspecified.
            var result = RelayFakeServer.SimulateBattle(EventID, picked, notPlayedFrom);
            var sb = new StringBuilder($"[Relay][DEV] 第 {RelayFakeServer.Day} 天 模擬 {count} 位：");
            foreach (var character in result.Characters)
                sb.Append($" {RelayCharacter.Name(character.CharacterID)}({character.CharacterID})={character.BatonState}");
            sb.Append($" → 累積 {result.TotalBatons} 今日 {result.TodayBatons}");
            Debug.Log(sb.ToString());
            // 出賽結果 toast
            CanvasRelayResultTip.TryShow(result);
            Refresh();
        }

        /// <summary>角色表裡輪著拿角色 ID。</summary>
        private int NextCharacter()
        {
            // Filled only on first use. A table that is empty then will be read again on the next
            // call.
            if (_characterIDs.Count == 0)
            {
                foreach (var character in Singleton.Singleton<CharacterTable>.Inst.GetAllCharacters())
                    _characterIDs.Add(character.CHARACTERS_ID);
            }
            // Zero signals that there are no characters; Simulate treats any id <= 0 as a stop.
            if (_characterIDs.Count == 0) return 0;

            // For example, with 3 IDs and a cursor of 4, this returns index 1 and the cursor
            // becomes 5.
            var id = _characterIDs[_nextCharacter % _characterIDs.Count];
            _nextCharacter++;
            return id;
        }

        /// <summary>開活動頁。關掉活動頁時回來打開本面板。</summary>
        private void OpenPage()
        {
            actionHideQA?.Invoke();
            // Only a close callback is passed here; the callback re-shows the panel through
            // actionShowQA and ShowCanvas.
            CanvasSeasonRelay.Open(() =>
            {
                actionShowQA?.Invoke();
                ShowCanvas();
            });
        }

        private void NextDay()
        {
            RelayFakeServer.NextDay(EventID);
            Refresh();
        }

        private void GiveBatons()
        {
            RelayFakeServer.GiveBatons(EventID, GiveBatonCount);
            Refresh();
        }

        private void ResetProgress()
        {
            RelayFakeServer.Reset(EventID);
            // Rewinding the cursor makes the next simulation start again from the first character
            // in the list.
            _nextCharacter = 0;
            Refresh();
        }

        private void OnClickBack()
        {
            HideCanvas();
            actionClose?.Invoke();
        }

        private void Refresh()
        {
            // Returns early until Build has created the status text.
            if (_status == null) return;
            // The status is read from the RelayCache entry for the current event, the same source
            // Simulate uses.
            var cache = Singleton.Singleton<RelayCache>.Inst.Get(EventID);
            var names = new List<string>();
            foreach (var id in cache.TodayCharacterIDs) names.Add(RelayCharacter.Name(id));
            // True when the event table holds a current relay season.
            var real  = RelayDefine.FindCurrentEvent() != null;  // 有活動表這一季 → 假 ID 就沒作用了
            // The "/4" in the today line is a fixed figure printed as shown.
            _status.text =
                $"主題季-角色接力（DEV 假後端）｜活動 {EventID}{(real ? "（表）" : "（假）")}｜第 {RelayFakeServer.Day} 天\n" +
                $"累積 {cache.TotalBatons} 棒＝{cache.Laps} 圈＋{cache.LapProgress}｜今日 {cache.TodayBatons}/{4}\n" +
                $"今日角色：{(names.Count > 0 ? string.Join("、", names) : "（無）")}\n" +
                $"段獎在活動頁領（共用任務列）";
        }

        // =====================================================================================
        // 介面（純 Unity 元件 — QA 面板不需要漂亮介面）
        // =====================================================================================

        private void Build()
        {
            // 背景
            var background = NewUINode("Background", transform);
            StretchFull(background.transform as RectTransform);
            // A black, 80% opaque backdrop stretched over the whole panel.
            background.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);

            // 狀態文字
            _status = NewText("txt_Status", transform, 34, new Vector2(0f, 620f), new Vector2(1000f, 400f));

            // 按鈕（網格）
            var grid = NewGrid("Actions", transform, new Vector2(0f, -120f), new Vector2(440f, 120f), new Vector2(30f, 30f), 2, 10);
            CreateButton(grid.transform, "開活動頁", OpenPage);
            // The four simulate buttons differ only in the count, includeRanToday and
            // notPlayedFrom values they pass.
            CreateButton(grid.transform, "模擬 1v1", () => Simulate(count: 1, includeRanToday: false));
            CreateButton(grid.transform, "模擬 3v3", () => Simulate(count: 3, includeRanToday: false));
            CreateButton(grid.transform, "3v3 含已報到", () => Simulate(count: 3, includeRanToday: true));
            // Passes notPlayedFrom 2 to the fake server with three characters.
            CreateButton(grid.transform, "3v3 2-0", () => Simulate(count: 3, includeRanToday: false, notPlayedFrom: 2));
            CreateButton(grid.transform, "下一天", NextDay);
            CreateButton(grid.transform, $"+{GiveBatonCount} 棒", GiveBatons);
            CreateButton(grid.transform, "重設", ResetProgress);
            CreateButton(grid.transform, "返回", OnClickBack);
        }

        /// <summary>照範本複製一顆真按鈕：拿掉 Button 元件，點擊事件走 ClickEvent。</summary>
        private GameObject CreateButton(Transform parent, string label, Action onClick)
        {
            GameObject obj;
            // The copied template has its Button removed, so clicks reach only the ClickEvent
            // added below.
            if (_template != null)
            {
                obj = Instantiate(_template, parent);
                var button = obj.GetComponent<Button>();
                if (button != null) Destroy(button);
            }
            else
            {
                obj = NewUINode("Button", parent);
                obj.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);
                // A zero-size box is used because StretchFull then makes the text fill the whole
                // button.
                var buttonText = NewText("Text", obj.transform, 36, Vector2.zero, Vector2.zero);
                StretchFull(buttonText.rectTransform);
            }
            obj.name = "Button_" + label;
            // Activated explicitly in case the template itself was inactive.
            obj.SetActive(true);

            var text = obj.GetComponentInChildren<Text>(true);
            if (text != null) text.text = label;

            // An existing ClickEvent on the template copy is reused rather than adding a second
            // one.
            var clickEvent = obj.GetComponent<Utility.UI.ClickEvent>();
            if (clickEvent == null) clickEvent = obj.AddComponent<Utility.UI.ClickEvent>();
            clickEvent.OnClickCall = () => onClick?.Invoke();
            return obj;
        }

        // =====================================================================================
        // 工具
        // =====================================================================================

        private GameObject NewGrid(string nodeName, Transform parent, Vector2 position, Vector2 cell, Vector2 gap, int columns, int count)
        {
            var grid     = NewUINode(nodeName, parent);
            var gridRect = grid.transform as RectTransform;
            gridRect.anchoredPosition = position;
            // Rows are rounded up. For example, count 10 with 2 columns gives 5 rows, so the size
            // is 2*440 + 30 = 910 wide and 5*120 + 4*30 = 720 tall.
            var rows = Mathf.CeilToInt(count / (float)columns);
            gridRect.sizeDelta = new Vector2(columns * cell.x + (columns - 1) * gap.x, rows * cell.y + (rows - 1) * gap.y);

            var layout                  = grid.AddComponent<GridLayoutGroup>();
            layout.cellSize             = cell;
            layout.spacing              = gap;
            layout.constraint           = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount      = columns;
            layout.childAlignment       = TextAnchor.MiddleCenter;
            return grid;
        }

        private Text NewText(string nodeName, Transform parent, int size, Vector2 position, Vector2 box)
        {
            var obj  = NewUINode(nodeName, parent);
            var rect = obj.transform as RectTransform;
            rect.anchoredPosition = position;
            rect.sizeDelta = box;
            var text = obj.AddComponent<Text>();
            text.font      = _font;
            text.fontSize  = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color     = Color.white;
            // Text never catches pointer events, so clicks pass through to the buttons.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Unlike a plain lookup, this falls back to Unity's built-in LegacyRuntime.ttf when there
        /// is no template, no Text or no font, so created texts always get a font.
        /// </summary>
        private static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                var text = template.GetComponentInChildren<Text>(true);
                if (text != null && text.font != null) return text.font;
            }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private static GameObject NewUINode(string nodeName, Transform parent)
        {
            var obj = new GameObject(nodeName, typeof(RectTransform));
            // With worldPositionStays false, the new node keeps its local layout under the parent.
            obj.transform.SetParent(parent, false);
            return obj;
        }

        private static void StretchFull(RectTransform rect)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot     = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void SetVisible(bool visible)
        {
            // Re-fetched in case HideCanvas is called before Initialize has stored the group.
            if (_canvasGroup == null) _canvasGroup = EnsureCanvasGroup();
            if (_canvasGroup == null) return;
            _canvasGroup.alpha          = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable   = visible;
        }

        private CanvasGroup EnsureCanvasGroup()
        {
            // An existing CanvasGroup is reused; one is added only when missing.
            var group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            return group;
        }
    }
}
