/*
 * Builds a development panel from plain Unity UI nodes that drives DiceMapFakeServer for the
 * dice-map season event, with no real backend involved. Initialize builds the panel once and
 * leaves it hidden. ShowCanvas turns the fake server on, injects a demo season entry if none has
 * been injected yet, and refreshes the status text. Each button handler resolves the current event
 * ID when it is clicked, calls into DiceMapFakeServer, and then calls Refresh so the text matches
 * the fake server's new state. The battle button also pushes a built DiceMapResult through the
 * settlement comment handler and SeasonSettlementBuffer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 主題季・骰子環島 — QA 假後端測試面板（編輯器/開發用）
    /// 不接後端：自己假裝一份後端回應，走跟真後端同一條收尾路徑（見 DiceMapFakeServer）。
    /// </summary>
    public class QA_SeasonDiceMap : MonoBehaviour
    {
        /// <summary>
        /// Dice granted per press of the give-dice button; the button label is built from this same
        /// constant, so the text and the amount always agree.
        /// </summary>
        private const int GIVE_DICE_COUNT = 10;

        /// <summary>
        /// Invoked by OnClickBack after the panel has hidden itself.
        /// </summary>
        public Action actionClose;
        /// <summary>
        /// Invoked just before the event page opens. actionShowQA is invoked from the page's close
        /// callback.
        /// </summary>
        public Action actionHideQA;
        public Action actionShowQA;

        private CanvasGroup _canvasGroup;
        private GameObject  _template;
        private Font        _font;
        private Text        _status;
        private Text        _nextPointText;
        private Text        _endedText;
        /// <summary>
        /// Set on the first Initialize call, so later calls return at once instead of building a
        /// second set of nodes under the same transform.
        /// </summary>
        private bool        _built;

        public void Initialize(GameObject buttonTemplate)
        {
            if (_built) return;
            _built = true;

            _template    = buttonTemplate;
            // The font must be resolved before Build, because NewText assigns _font to every Text
            // it creates. A null template leaves the font null here.
            _font        = ResolveFont(buttonTemplate);
            // The CanvasGroup exists before HideCanvas runs, so SetVisible can zero it straight
            // away.
            _canvasGroup = EnsureCanvasGroup();
            Build();
            HideCanvas();
        }

        public void ShowCanvas()
        {
            // The fake server is switched on every time the panel is shown. Nothing in this class
            // switches it off again.
            DiceMapFakeServer.Enabled = true;
            // 活動表裡沒有現行季時，自己補一筆 demo 活動；已是 demo 注入就不重蓋。
            if (!QA_ThemeSeasonDemoTable.IsInjected)
                QA_ThemeSeasonDemoTable.Inject(QA_ThemeSeasonDemoTable.Day, false);
            // The object is activated before SetVisible and Refresh, so the panel is live when its
            // text is rewritten.
            gameObject.SetActive(true);
            SetVisible(true);
            Refresh();
        }

        public void HideCanvas()
        {
            // Hiding both deactivates the object and zeroes the CanvasGroup's alpha, raycast
            // blocking and interactability.
            gameObject.SetActive(false);
            SetVisible(false);
        }

        // =====================================================================================
        // 動作（全部走 DiceMapFakeServer；收尾走 SeasonSettlementBuffer — 跟真後端同款）
        // =====================================================================================

        private int EventID => DiceMapFakeServer.ResolveEventID();

        /// <summary>假裝打一場：骰子 +1（沒到當天上限時）。</summary>
        private void SimulateBattle()
        {
            // The ID is read once and reused for the battle, the peek and the result, instead of
            // re-resolving it through the property three times.
            var id        = EventID;
            var gotDice   = DiceMapFakeServer.SimulateBattle(id);
            // Peek runs after SimulateBattle, so info already holds the post-battle dice and today
            // counts.
            var info      = DiceMapFakeServer.Peek(id);
            // 有拿到骰子或今天已到上限才送出結算明細。
            if (gotDice || info.IsTodayFull)
            {
                // Added is 1 when a die was gained and 0 when the day was already full. For
                // example, gotDice true with TodayBattleDice 3 gives Added 1, TodayCount 3, Reason
                // Battle. TodayLimit is the fixed 5 that Refresh also prints.
                var result = new DiceMapResult
                {
                    EventID=id, Added=gotDice?1:0, TodayCount=info.TodayBattleDice,
                    TodayLimit=5, After=info.DiceCount,
                    Reason=DiceMapDefine.SettleReasonString(gotDice ? DiceMapSettleReason.Battle : DiceMapSettleReason.TodayFull),
                };
                // The result is serialized to a JObject and processed like an incoming response,
                // then OnResultShown is called right after it.
                new QUAMEDOR.TableSeasonactivityDicemapsettlementComment().Process(Newtonsoft.Json.Linq.JObject.FromObject(result));
                SeasonSettlementBuffer.OnResultShown();
            }
            // Refresh runs whether or not a result was sent.
            Refresh();
        }

        /// <summary>下次擲骰數字 0~6 輪著來（0 = 隨機）。</summary>
        private void CycleNextPoint()
        {
            // Cycles 0 through 6. For example, 6 becomes (6 + 1) % 7 = 0, which Refresh labels as
            // random.
            DiceMapFakeServer.NextPoint = (DiceMapFakeServer.NextPoint + 1) % 7;
            Refresh();
        }

        /// <summary>切換「這個分身已結束」。</summary>
        private void ToggleEnded()
        {
            // After the flag flips, Query runs for the current event before Refresh reads the
            // state.
            DiceMapFakeServer.ForceEnded = !DiceMapFakeServer.ForceEnded;
            DiceMapFakeServer.Query(EventID);
            Refresh();
        }

        /// <summary>開活動頁。關掉活動頁時回來打開本面板（同 Relay QA）。</summary>
        private void OpenPage()
        {
            // The panel hides itself first. The close callback re-invokes actionShowQA and
            // ShowCanvas, which re-enables the fake server and refreshes the text.
            actionHideQA?.Invoke();
            CanvasSeasonDiceMap.Open(EventID, () =>
            {
                actionShowQA?.Invoke();
                ShowCanvas();
            });
        }

        /// <summary>對目前活動執行動作後刷新面板。</summary>
        private void Run(Action<int> action)
        {
            // The ID is resolved at click time, so the lambdas created once in Build never hold an
            // ID captured at build time.
            action(EventID);
            Refresh();
        }

        private void OnClickBack()
        {
            // The panel is hidden before actionClose runs.
            HideCanvas();
            actionClose?.Invoke();
        }

        private void Refresh()
        {
            // Returns early until Build has created the status text.
            if (_status == null) return;
            var id   = EventID;
            var info = DiceMapFakeServer.Peek(id);
            var real = DiceMapDefine.FindCurrentEvent() != null;  // 有活動表這一季 → 假 ID 就沒作用了
            // The "/5" in the today line is the same fixed limit used in SimulateBattle's
            // TodayLimit.
            _status.text =
                $"主題季-骰子環島（DEV 假後端）｜活動 {id}{(real ? "（表）" : "（假）")}\n" +
                $"位置 {info.Position}｜圈數 {info.Laps}｜持有骰子 {info.DiceCount}\n" +
                $"今日戰鬥 {info.TodayBattleDice}／{5}｜加骰包 {(info.PackBoughtToday ? "今天已買" : "可買")}\n" +
                $"已結束 {(DiceMapFakeServer.ForceEnded ? "是" : "否")}";
            // These label references can be null when the template carries no Text.
            if (_nextPointText != null)
                _nextPointText.text = "下次點數 " + (DiceMapFakeServer.NextPoint > 0 ? DiceMapFakeServer.NextPoint.ToString() : "隨機");
            if (_endedText != null)
                _endedText.text = "已結束：" + (DiceMapFakeServer.ForceEnded ? "是" : "否");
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
            _status = NewText("txt_Status", transform, 30, new Vector2(0f, 620f), new Vector2(1000f, 400f));

            // 按鈕（網格）
            var grid = NewGrid("Actions", transform, new Vector2(0f, -160f), new Vector2(440f, 110f), new Vector2(30f, 24f), 2, 8);
            // There are eight buttons, which matches the count of 8 passed to NewGrid: 2 columns
            // by 4 rows.
            CreateButton(grid.transform, "開活動頁", OpenPage);
            CreateButton(grid.transform, "打一場", SimulateBattle);
            CreateButton(grid.transform, $"骰子 +{GIVE_DICE_COUNT}", () => Run(id => DiceMapFakeServer.GiveDice(id, GIVE_DICE_COUNT)));
            // The child Text is kept so that Refresh can overwrite this label with the current
            // value.
            _nextPointText = CreateButton(grid.transform, "下次點數", CycleNextPoint).GetComponentInChildren<Text>(true);
            CreateButton(grid.transform, $"環島 +1 天", () => Run(DiceMapFakeServer.NextDay));
            // As with the next-point button, the label Text is kept so Refresh can show the
            // current ended state.
            _endedText = CreateButton(grid.transform, "已結束", ToggleEnded).GetComponentInChildren<Text>(true);
            CreateButton(grid.transform, "重設", () => Run(DiceMapFakeServer.Reset));
            CreateButton(grid.transform, "返回", OnClickBack);
        }

        /// <summary>照範本複製一顆真按鈕：拿掉 Button 元件，點擊事件走 ClickEvent。</summary>
        private GameObject CreateButton(Transform parent, string label, Action onClick)
        {
            GameObject obj;
            if (_template != null)
            {
                // The copied template has its Button removed, so clicks reach only the ClickEvent
                // added below.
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
            // Wrapped so that a null onClick is a no-op.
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
            // Rows are rounded up. For example, count 8 with 2 columns gives 4 rows, so the size
            // is 2*440 + 1*30 = 910 wide and 4*110 + 3*24 = 512 tall.
            var rows = Mathf.CeilToInt(count / (float)columns);
            gridRect.sizeDelta = new Vector2(columns * cell.x + (columns - 1) * gap.x, rows * cell.y + (rows - 1) * gap.y);

            var layout                  = grid.AddComponent<GridLayoutGroup>();
            layout.cellSize             = cell;
            layout.spacing              = gap;
            // Fixed column count, so children wrap into new rows after every columns cells.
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

        private static Font ResolveFont(GameObject template)
        {
            // With no template or no Text, the result is null and NewText assigns a null font.
            if (template == null) return null;
            var text = template.GetComponentInChildren<Text>(true);
            return text != null ? text.font : null;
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
            var group = GetComponent<CanvasGroup>();
            if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            return group;
        }
    }
}
