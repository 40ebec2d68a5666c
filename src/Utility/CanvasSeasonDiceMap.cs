/*
 * Runs the dice-board event page. Open picks an event ID. InitializeUI builds a fixed board frame
 * once, and each Render fills the page content from the DiceMapCache entry for EventId. Showing
 * the page subscribes to the cache and asks DiceMapNet for fresh data; cache changes call Reload,
 * and a roll reply starts a coroutine that animates each roll step by step, then snaps the token
 * to the reply's final position and reloads. The flags _rolling, _animating and _skip are shared
 * by the button handlers, Render and the coroutines. While _animating is set, Render leaves the
 * token, highlight and buttons to the animation. The daily pack purchase goes through a confirm
 * box and then queries the server again, and in FakeServer mode extra developer buttons drive the
 * simulated server.
 */
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

/*
 * 骰子棋活動頁
 *
 * 地圖格位、獎勵與時間都來自資料表與伺服器。
 * Open() 自己查目前有效的 DICE_MAP 活動。
 */
namespace Utility
{
    public class CanvasSeasonDiceMap : ThemeSeasonPageBase
    {
        // ---------------------------------------------------------------- 開啟

        /// <summary>開 DiceMap；找目前有效的 DICE_MAP 檔期，FakeServer 模式下用測試檔期。</summary>
        public static void Open(System.Action onClose = null)
        {
            // The current DICE_MAP event wins when one exists. With no event and FakeServer off,
            // the ID becomes 0 and the page is not opened.
            SeasonEventClass active = DiceMapDefine.FindCurrentEvent();
            int eventID = active != null ? active.EVENT_ID : (DiceMapFakeServer.Enabled ? 990003 : 0);
            if (eventID <= 0)
            {
                Debug.LogWarning("[DiceMap] 當季沒有 DICE_MAP 活動，不開頁");
                // The close callback still runs when the page refuses to open, so a caller waiting
                // on onClose is not left hanging.
                onClose?.Invoke();
                return;
            }
            Open(eventID, onClose);
        }

        public static void Open(int eventID, System.Action onClose = null)
        {
            // The event's story plays first when PlayStoryIfFirst decides it should; the page
            // opens from the continuation with the same eventID and onClose. The story key is null
            // when the table has no row for this ID.
            ThemeSeasonPlatform.PlayStoryIfFirst(
                Utility.Singleton.Singleton<SeasonEventTable>.Inst.FindByID(eventID)?.STORY_KEY,
                () => ThemeSeasonPageBase.OpenPage<CanvasSeasonDiceMap>(ADDRESS, eventID, onClose)
            );
        }

        // ---------------------------------------------------------------- 版面

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Both templates must be found before BuildBoard: NewLabel copies its font from
            // _headerTemplate, and NewButton clones _buttonTemplate.
            _headerTemplate = Select("item_Header");
            _buttonTemplate = Select("item_Mission").transform.Find("btn_Claim").gameObject;
            _content        = Select("Content").GetComponent<RectTransform>();

            BuildBoard();
        }

        protected override void OnPageShow()
        {
            base.OnPageShow();
            // Any roll request still pending from an earlier showing is forgotten, so the roll
            // guard in TryRoll starts fresh.
            _rolling = false;
            // SubscribeCache ignores repeated calls with the same value, so showing the page again
            // does not attach the handlers twice.
            SubscribeCache(true);
            DiceMapNet.Query(EventId);
        }

        // 跨日後今日骰子重灌，頁面當下不會自己補。
        protected override void OnDayChanged()
        {
            base.OnDayChanged();
            DiceMapNet.Query(EventId);
        }

        protected override void OnHide()
        {
            base.OnHide();
            // A coroutine stopped here never reaches FinishAnimation, so StopAnimation also clears
            // _animating and _skip; otherwise the next Render would leave the buttons untouched.
            StopAnimation();
        }

        protected override void OnDestroy()
        {
            // The handlers are detached only on destroy, not on hide; while the page is hidden,
            // OnCacheChanged and OnRolled return early because IsShow is false.
            SubscribeCache(false);
            base.OnDestroy();
        }

        protected override void Render()
        {
            SeasonEventClass row = Utility.Singleton.Singleton<SeasonEventTable>.Inst.FindByID(EventId);
            string title = row != null ? ThemeSeasonEvents.EventName(row) : string.Empty;
            // Falls back to the generic title when the event row is missing or its name is empty.
            SetHeader(string.IsNullOrEmpty(title) ? DiceMapText.Title : title, DiceMapText.Banner, string.Empty);

            DiceMapInfo info = Utility.Singleton.Singleton<DiceMapCache>.Inst.Get(EventId);
            // With no cache entry yet, or an entry without cells, the board is hidden and only a
            // loading line plus the rules are shown; this also keeps EnsureCells from ever seeing
            // zero cells.
            if (info == null || info.Cells.Count == 0)
            {
                _board.SetActive(false);
                AddHeader(DiceMapText.Loading);
                AddParagraph(DiceMapText.Rule, RULE_FONT_SIZE);
                return;
            }

            bool open = IsEventOpen(row);
            // A closed event shows 0 dice, so the count text, the reason line and the button
            // states all agree with the closed state.
            int dice = open ? info.DiceCount : 0;

            AddHeader(DiceMapText.Status(info.Laps, info.TodayBattleDice));
            _board.SetActive(true);
            // The board is moved to the end of the content's children right after the status
            // header is added, so it comes after what is already there and before the pack, lap
            // bar and missions added next.
            _board.transform.SetAsLastSibling();
            RenderBoard(info, open, dice);
            RenderPack(info, open);
            RenderLaps(info);
            AddParagraph(DiceMapText.Rule, RULE_FONT_SIZE);
        }

        /// <summary>DEV 面板：FakeServer 才顯示。</summary>
        protected override void AddDevButtons(System.Action<string, System.Action> add)
        {
            if (!DiceMapFakeServer.Enabled)
                return;

            add("DEV 打一場", () =>
            {
                if (!DiceMapFakeServer.SimulateBattle(EventId))
                    ShowToast($"今日骰子已滿 {5}／{5}");
            });
            add("DEV 骰子 +10", () => DiceMapFakeServer.GiveDice(EventId, 10));
            // The label shows the point that is currently forced, or the random label when it is
            // 0.
            add("DEV 下次點數 " + (DiceMapFakeServer.NextPoint > 0 ? DiceMapFakeServer.NextPoint.ToString() : "隨機"),
                () =>
                {
                    // Cycles the forced point through 0..6, where 0 means random; for example 6
                    // becomes (6+1)%7 = 0. Reload rebuilds the page so the button label shows the
                    // new value.
                    DiceMapFakeServer.NextPoint = (DiceMapFakeServer.NextPoint + 1) % 7;
                    Reload();
                });
            add("DEV 環島 +1 天", () => DiceMapFakeServer.NextDay(EventId));
            add("DEV 已結束：" + (DiceMapFakeServer.ForceEnded ? "是" : "否"),
                () =>
                {
                    DiceMapFakeServer.ForceEnded = !DiceMapFakeServer.ForceEnded;
                    // Toggling the forced end re-queries, so the cache update reloads the page
                    // with the new open state.
                    DiceMapFakeServer.Query(EventId);
                });
            add("DEV 環島重設", () => DiceMapFakeServer.Reset(EventId));
        }

        // ---------------------------------------------------------------- 地圖

        /// <summary>骰子只在活動開啟時才可用；FakeServer 可強制結束。</summary>
        private bool IsEventOpen(SeasonEventClass row)
        {
            if (DiceMapFakeServer.Enabled && DiceMapFakeServer.ForceEnded)
                return false;
            // A missing event row counts as open. Otherwise the row decides, using the current
            // season time in milliseconds.
            return row == null || row.IsOpen(SeasonTime.NowMs());
        }

        private void RenderBoard(DiceMapInfo info, bool open, int dice)
        {
            // Must run before anything that uses cell positions, because PlaceToken reads
            // _cellPositions, which EnsureCells fills.
            EnsureCells(info);
            _txtHave.text = DiceMapText.Have(dice);

            // 為什麼按不了，兩種不同原因要講得不一樣。
            _txtWhy.text = !open ? DiceMapText.Ended
                         : dice <= 0 ? DiceMapText.NoDice
                         : string.Empty;

            // 動畫進行中只刷骰子數與提示；token、光圈、按鈕由動畫自己管，這裡回寫等於搶位置。
            if (_animating)
                return;

            // Outside an animation, the last effect text is cleared, the token is reset to the
            // cached position at normal scale and rotation, and any highlight is removed.
            _txtEffect.text = string.Empty;
            PlaceToken(info.Position);
            SetHighlight(-1);

            bool canRoll = open && dice > 0;
            SetButton(_btnRoll, DiceMapText.Roll, canRoll, ButtonColor);
            // Roll-all needs at least two dice, matching the check in TryRoll; with exactly one
            // die only the single roll button is active.
            SetButton(_btnRollAll, DiceMapText.RollAll, canRoll && dice > 1, ButtonAllColor);
        }

        private void RenderPack(DiceMapInfo info, bool open)
        {
            // Nothing is offered while the event is closed or once today's pack has been bought.
            if (!open || info.PackBoughtToday)
                return;

            if (DiceMapFakeServer.Enabled)
            {
                // In FakeServer mode the price is fixed at 50, and the buy delegate calls back
                // immediately with the simulated purchase result.
                AddEntry(DiceMapText.Pack(50), string.Empty, false,
                         () => OnPackClick(50,
                                           callback => callback?.Invoke(DiceMapFakeServer.BuyPack(EventId))));
                return;
            }

            StoreClass pack = DiceMapShop.FindPack();
            // With no pack row in the store data, the entry is left out.
            if (pack == null)
                return;

            AddEntry(DiceMapText.Pack(pack.ITEM_PRICE), string.Empty, false,
                     () => OnPackClick(pack.ITEM_PRICE, callback => DiceMapShop.Buy(pack, callback)));
        }

        private void RenderLaps(DiceMapInfo info)
        {
            // 只取環島圈數任務。
            List<SeasonMissionClass> missions = Utility.Singleton.Singleton<SeasonMissionTable>.Inst.GetByEvent(EventId).FindAll(
                mission => mission.CONDITION == "環島圈數"
            );
            // An event without lap missions gets no progress bar and no mission rows.
            if (missions.Count == 0)
                return;

            // 進度分母取下一個沒達成的里程碑；全達成 = 滿。
            int next = 0;
            // Finds the smallest milestone still above the current laps. Example: milestones 1, 3
            // and 5 with 3 laps give next = 5, so the bar fills 3/5 = 0.6. With 5 or more laps no
            // milestone qualifies, next stays 0 and the bar is full.
            foreach (SeasonMissionClass mission in missions)
            {
                if (mission.ACHIEVED_QUANTITY <= info.Laps)
                    continue;
                if (next == 0 || mission.ACHIEVED_QUANTITY < next)
                    next = mission.ACHIEVED_QUANTITY;
            }

            List<string> marks = new List<string>();
            // The marks list every milestone in table order, reached or not, joined with the
            // full-width space.
            foreach (SeasonMissionClass mission in missions)
                marks.Add(mission.ACHIEVED_QUANTITY.ToString());

            AddBar(DiceMapText.Laps(info.Laps), next > 0 ? (float)info.Laps / next : 1f, string.Join(TEXT_GAP, marks));

            foreach (SeasonMissionClass mission in missions)
                AddMission(mission);
        }

        // ---------------------------------------------------------------- 地圖節點

        /// <summary>
        /// 版面：底板、中間放骰子、提示與按鈕，格子成環在周圍。
        /// 格子要等資料到了才由 EnsureCells 建立。
        /// </summary>
        private void BuildBoard()
        {
            // The frame is sized for a 9-column by 8-row grid: (1000 - 20) / 9 is about 108.9 per
            // cell, giving a height of about 891. EnsureCells later fits the real ring into this
            // fixed height.
            float cell = (BOARD_WIDTH - BOARD_PADDING * 2f) / 9f;
            float height = cell * 8f + BOARD_PADDING * 2f;

            _board = new GameObject(NODE_BOARD, typeof(RectTransform));
            _board.transform.SetParent(_content, false);
            // A fully transparent Image; the board node needs no visible fill of its own.
            _board.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // The LayoutElement reserves the board's height in the content layout, so the scroll
            // list leaves space for it.
            LayoutElement slot = _board.AddComponent<LayoutElement>();
            slot.preferredHeight = height;
            slot.minHeight = height;

            _grid = NewNode("Grid", _board.transform);
            Place(_grid, Vector2.zero, new Vector2(BOARD_WIDTH, height));
            Image gridImage = _grid.gameObject.AddComponent<Image>();
            gridImage.color = BoardColor;
            gridImage.raycastTarget = false;

            RectTransform center = NewNode("img_Center", _grid);
            // The center panel's size is fixed from the 9-column cell size, 12 units smaller than
            // 7 by 6 cells; it does not follow the ring size chosen later.
            Place(center, Vector2.zero, new Vector2(cell * 7f - 12f, cell * 6f - 12f));
            Image centerImage = center.gameObject.AddComponent<Image>();
            centerImage.color = CenterColor;
            centerImage.raycastTarget = false;

            RectTransform dice = NewNode("img_Dice", center);
            Place(dice, new Vector2(0f, 190f), new Vector2(DICE_SIZE, DICE_SIZE));
            Image diceImage = dice.gameObject.AddComponent<Image>();
            diceImage.color = DiceColor;
            diceImage.raycastTarget = false;
            _txtDice = NewLabel("txt_Dice", dice, DICE_FONT_SIZE, TextAnchor.MiddleCenter,
                                Vector2.zero, new Vector2(DICE_SIZE, DICE_SIZE));
            _txtDice.color = DiceTextColor;
            // A question mark is shown until a roll sets a point.
            _txtDice.text = "?";

            _txtEffect = NewLabel("txt_Effect", center, 40, TextAnchor.MiddleCenter, new Vector2(0f, 55f), new Vector2(740f, 90f));
            _txtEffect.color = EffectColor;
            _txtHave = NewLabel("txt_Have", center, 38, TextAnchor.MiddleCenter, new Vector2(0f, -35f), new Vector2(740f, 60f));

            // Both buttons are clones of the mission claim button; their labels and colors are set
            // later by SetButton.
            _btnRoll = NewButton("btn_Roll", center, new Vector2(-170f, -135f), () => OnRollClick());
            _btnRollAll = NewButton("btn_RollAll", center, new Vector2(170f, -135f), () => OnRollAllClick());
            _txtWhy = NewLabel("txt_Why", center, 26, TextAnchor.MiddleCenter, new Vector2(0f, -240f), new Vector2(740f, 90f));

            // Cells get their own parent so EnsureCells can destroy and rebuild them without
            // touching the token or the center panel.
            _cellRoot = NewNode("Cells", _grid);
            Place(_cellRoot, Vector2.zero, new Vector2(BOARD_WIDTH, height));
            _token = NewNode("img_Token", _grid);
            Place(_token, Vector2.zero, new Vector2(TOKEN_SIZE, TOKEN_SIZE));
            Image tokenImage = _token.gameObject.AddComponent<Image>();
            tokenImage.color = TokenColor;
            tokenImage.raycastTarget = false;

            // The board stays hidden until Render has cell data.
            _board.SetActive(false);
        }

        /// <summary>格位內容變了才重建，同一組格子的重繪不動物件；token 永遠留在最上層。</summary>
        private void EnsureCells(DiceMapInfo info)
        {
            string signature = CellSignature(info.Cells);
            // _cellSignature starts as null, so the first call always builds. Later calls rebuild
            // only when some cell's number, type, parameter or icon changes.
            if (signature == _cellSignature)
                return;

            _cellSignature = signature;
            // Children are destroyed from the last index down. The lists below are cleared because
            // they are indexed by cell number and must match the new cells.
            for (int i = _cellRoot.childCount - 1; i >= 0; i--)
                Destroy(_cellRoot.GetChild(i).gameObject);

            _cellImages.Clear();
            _cellColors.Clear();
            _cellPositions.Clear();
            // The old highlighted index points at a destroyed image, so it is dropped rather than
            // restored.
            _highlightCell = -1;

            int count = info.Cells.Count;
            int columns, rows;
            RingSize(count, out columns, out rows);

            float cell = (BOARD_WIDTH - BOARD_PADDING * 2f) / columns;
            float rowHeight = cell;
            float available = _grid.sizeDelta.y - BOARD_PADDING * 2f;
            // Rows that would overflow the fixed frame height are squeezed. Example: 20 cells give
            // 6 by 6, cell = 980 / 6 ≈ 163.3, and 6 rows need 980 but only about 871 is available,
            // so each row is about 145.2 high. Columns keep their full width.
            if (rowHeight * rows > available)
                rowHeight = available / rows;
            for (int i = 0; i < count; i++)
            {
                int column, row;
                RingCell(i, columns, rows, out column, out row);
                // Centers the ring on the grid: x runs left to right from -columns*cell/2, and y
                // runs from the top, since row 0 is the top row.
                Vector2 position = new Vector2((column + 0.5f) * cell - columns * cell / 2f,
                                               rows * rowHeight / 2f - (row + 0.5f) * rowHeight);
                _cellPositions.Add(position);

                DiceMapCell data = info.Cells[i];
                RectTransform node = NewNode("img_Cell" + i, _cellRoot);
                Place(node, position, new Vector2(cell - CELL_GAP, rowHeight - CELL_GAP));

                Image image = node.gameObject.AddComponent<Image>();
                Color color = CellColor(data);
                image.color = color;
                image.raycastTarget = false;
                _cellImages.Add(image);
                _cellColors.Add(color);

                Text label = NewLabel("txt_Cell", node, CELL_FONT_SIZE, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(cell - CELL_GAP, rowHeight - CELL_GAP));
                label.color = CellTextColor;
                // The label text is built from the cell data and the total cell count.
                label.text = DiceMapText.CellLabel(data, info.Cells.Count);
            }

            // Keeps the token drawn above the cell root after a rebuild.
            _token.SetAsLastSibling();
        }

        /// <summary>含圖示：圖示換了要重畫，不含的話舊圖示會黏著。</summary>
        private static string CellSignature(List<DiceMapCell> cells)
        {
            List<string> parts = new List<string>(cells.Count);
            foreach (DiceMapCell cell in cells)
                parts.Add($"{cell.CELL_NO}:{cell.CELL_TYPE}:{cell.CELL_PARAM}:{cell.CELL_ICON}");
            return string.Join("|", parts);
        }

        /// <summary>
        /// 依格數算環的欄、列數：周長 2×(欄+列)−4 要容得下全部格子，欄+列至少 4。
        /// </summary>
        private static void RingSize(int count, out int columns, out int rows)
        {
            // half is columns plus rows, at least 4. Example: 20 cells give ceil(24 / 2) = 12, so
            // columns 6 and rows 6, a perimeter of 2*12 - 4 = 20. Ten cells give half 7, columns 4
            // and rows 3, a perimeter of 10. When count + 4 is odd, the perimeter is one more than
            // the count.
            int half = Mathf.Max(4, Mathf.CeilToInt((count + 4) / 2f));
            // Columns take the larger half when half is odd, so the ring is never taller than it
            // is wide.
            columns = (half + 1) / 2;
            rows = half - columns;
        }

        /// <summary>格 0 在左上角起算，順時鐘：頂排往右→右排往下→底排往左→左排往上。</summary>
        private static void RingCell(int index, int columns, int rows, out int column, out int row)
        {
            // These are the last indices of each run. Example with 4 columns and 3 rows: indices 0
            // to 2 walk the top row; 3 to 5 walk down the right column, starting at the top-right
            // corner; 6 to 8 walk the bottom row leftwards; 9 climbs the left column to row 1.
            int bottom = columns - 1;
            int left = bottom + (rows - 1);
            int top = left + (columns - 1);

            // The strict less-than puts the top-right corner in the right-column branch, so each
            // corner is assigned exactly once.
            if (index < bottom)
            {
                column = index;
                row = 0;
            }
            else if (index <= left)
            {
                column = columns - 1;
                row = index - bottom;
            }
            else if (index <= top)
            {
                column = columns - 1 - (index - left);
                row = rows - 1;
            }
            else
            {
                column = 0;
                row = rows - 1 - (index - top);
            }
        }

        /// <summary>顏色依格位類型。</summary>
        private static Color CellColor(DiceMapCell cell)
        {
            switch (cell.Type)
            {
                case DiceMapCellType.Start: return new Color32(255, 255, 255, 255);
                case DiceMapCellType.Coin: return new Color32(246, 231, 193, 255);
                case DiceMapCellType.Chest: return new Color32(255, 200, 87, 255);
                case DiceMapCellType.Forward: return new Color32(158, 230, 255, 255);
                case DiceMapCellType.Reroll: return new Color32(201, 182, 255, 255);
                case DiceMapCellType.Back: return new Color32(168, 160, 150, 255);
                // Warp cells get one of two colors depending on IsWhirl; unknown types fall back
                // to light grey.
                case DiceMapCellType.Warp: return cell.IsWhirl ? new Color32(111, 140, 255, 255) : new Color32(111, 224, 200, 255);
                default: return new Color32(224, 224, 224, 255);
            }
        }

        private Vector2 CellPosition(int cell)
        {
            // Before any cells exist, the token goes to the board center. An out-of-range index is
            // clamped to the first or last cell instead of throwing.
            if (_cellPositions.Count == 0)
                return Vector2.zero;
            return _cellPositions[Mathf.Clamp(cell, 0, _cellPositions.Count - 1)];
        }

        private void PlaceToken(int cell)
        {
            _token.anchoredPosition = CellPosition(cell);
            // Undoes any mirroring, shrinking or rotation left by MoveTo or WarpTo.
            _token.localScale = Vector3.one;
            _token.localEulerAngles = Vector3.zero;
        }

        /// <summary>標出目前所在格，前一格還原原色；-1 表示不標。</summary>
        private void SetHighlight(int cell)
        {
            // The previous cell gets back the color stored when it was built, because _cellImages
            // and _cellColors share indices.
            if (_highlightCell >= 0 && _highlightCell < _cellImages.Count)
                _cellImages[_highlightCell].color = _cellColors[_highlightCell];

            _highlightCell = cell;
            if (cell >= 0 && cell < _cellImages.Count)
                _cellImages[cell].color = HighlightColor;
        }

        private void SetButton(GameObject button, string label, bool enabled, Color color)
        {
            ThemeMiniGameDefine.SetButtonLabel(button, label);
            // The button stays clickable in the gray state; the click handlers and TryRoll do
            // their own checks.
            button.GetComponent<Image>().color = enabled ? color : ButtonGrayColor;

            // The label is searched among inactive children too, so it is recolored even if
            // hidden.
            Text text = button.GetComponentInChildren<Text>(true);
            if (text != null)
                text.color = enabled ? Color.white : ButtonGrayTextColor;
        }

        // ---------------------------------------------------------------- 擲骰

        private void OnRollClick()
        {
            // A single roll is ignored during an animation; only roll-all doubles as the skip
            // button.
            if (_animating)
                return;
            TryRoll(false);
        }

        /// <summary>平常是全部擲出，動畫播到一半再按就跳過。</summary>
        private void OnRollAllClick()
        {
            if (_animating)
            {
                // Sets the flag that every animation loop checks; PlayRolls then stops and
                // FinishAnimation writes the final board.
                _skip = true;
                return;
            }
            TryRoll(true);
        }

        private void TryRoll(bool all)
        {
            DiceMapInfo info = Utility.Singleton.Singleton<DiceMapCache>.Inst.Get(EventId);
            if (info == null)
                return;

            // The open state is checked again at click time because the page may have been
            // rendered before the event ended.
            if (!IsEventOpen(Utility.Singleton.Singleton<SeasonEventTable>.Inst.FindByID(EventId)))
            {
                ShowToast(DiceMapText.Ended);
                return;
            }
            if (info.DiceCount <= 0)
            {
                ShowToast(DiceMapText.NoDice);
                return;
            }
            // Roll-all with a single die does nothing and shows no toast.
            if (all && info.DiceCount <= 1)
                return;

            // Blocks a second request while one is pending, but only for 15 seconds; if no reply
            // arrives in that time, the player can send a new request.
            if (_rolling && Time.realtimeSinceStartup - _rollAt <= ROLL_TIMEOUT_SEC)
                return;
            _rolling = true;
            _rollAt = Time.realtimeSinceStartup;
            // The mode is remembered for OnRolled, because the reply is matched only by event ID.
            _rollAll = all;
            DiceMapNet.Roll(EventId, all);
        }

        private void OnRolled(DiceMapRollReply reply)
        {
            // this == null catches a destroyed page under Unity's object comparison. Replies for
            // another event or for a hidden page are dropped, and _rolling then stays set until
            // OnPageShow or the timeout.
            if (this == null || !IsShow || reply.EventID != EventId)
                return;

            _rolling = false;
            if (!reply.Ok)
            {
                ShowToast(DiceMapText.RollFailed);
                // On failure the page reloads from the cache so buttons and counts match the
                // stored state again.
                Reload();
                return;
            }
            if (reply.Rolls.Count == 0)
            {
                // 沒有要演的路徑，直接套結果。
                Reload();
                return;
            }

            // An animation already running is stopped before the new one starts, so two coroutines
            // never move the token at once.
            StopAnimation();
            _animation = StartCoroutine(PlayRolls(reply, _rollAll));
        }

        private IEnumerator PlayRolls(DiceMapRollReply reply, bool fast)
        {
            _animating = true;
            _skip = false;

            List<DiceMapRoll> rolls = reply.Rolls;
            DiceMapInfo info = reply.Info;

            SetButton(_btnRoll, DiceMapText.Roll, false, ButtonColor);
            // During playback, roll-all becomes the skip button; its handler sets _skip instead of
            // rolling.
            SetButton(_btnRollAll, DiceMapText.Skip, true, ButtonAllColor);

            // 全部擲出時骰子太多就不逐顆播，直接套結果。
            if (!fast || rolls.Count * 0.3f <= 5f)
            {
                foreach (DiceMapRoll roll in rolls)
                {
                    yield return PlayRoll(info, roll, fast);
                    // 跳過只縮短播放，最終盤面一律照回應寫。
                    if (_skip)
                        break;
                }
            }

            // Reached after playback, after a skip, or when playback was not attempted at all.
            FinishAnimation(reply, fast);
        }

        /// <summary>播一顆骰子：擲骰面 → 逐格位移 → 效果文字。</summary>
        private IEnumerator PlayRoll(DiceMapInfo info, DiceMapRoll roll, bool fast)
        {
            // Each roll starts from its own From cell, so any drift from the previous roll is
            // corrected.
            PlaceToken(roll.From);

            // 擲骰面：轉出 1～6 才停點數。
            if (!fast)
            {
                _txtEffect.text = string.Empty;
                // Shows a random face every 0.06 seconds for about 0.6 seconds, roughly ten faces,
                // and stops early on skip.
                for (float spin = 0f; spin < 0.6f && !_skip; spin += DICE_FACE_INTERVAL)
                {
                    _txtDice.text = Random.Range(1, 7).ToString();
                    yield return new WaitForSecondsRealtime(DICE_FACE_INTERVAL);
                }
            }
            _txtDice.text = roll.Point.ToString();

            // 逐格移動，每步標出目前所在格。
            float stepTime = fast ? 0.3f / Mathf.Max(1, roll.Steps.Count) : 0.22f;
            bool lapShown = false;

            foreach (DiceMapStep step in roll.Steps)
            {
                if (_skip)
                    yield break;

                // 這一步由某格觸發時，先圈出那格並顯示效果。
                if (!fast && step.TriggerCell >= 0)
                    yield return ShowEffect(info.CellAt(step.TriggerCell), step.TriggerCell);

                Vector2 from = _token.anchoredPosition;
                Vector2 to = CellPosition(step.Cell);
                switch (step.MoveType)
                {
                    case DiceMapMove.Back:
                        yield return MoveTo(from, to, stepTime, -1f);
                        break;
                    case DiceMapMove.Warp:
                        // A warp never runs shorter than 0.15 seconds, even when the fast step
                        // time is smaller.
                        yield return WarpTo(from, to, fast ? Mathf.Max(stepTime, 0.15f) : 0.9f);
                        break;
                    default:
                        yield return MoveTo(from, to, stepTime, 1f);
                        break;
                }
                // The cell reached is highlighted after each step, and the earlier highlight is
                // restored.
                SetHighlight(step.Cell);

                // 往前走回起點時提示環島完成。
                if (!fast && step.MoveType == DiceMapMove.Forward && step.Cell == 0)
                {
                    _txtEffect.text = DiceMapText.LapDone;
                    lapShown = true;
                }
            }

            // Clears the mirroring left by a backward step.
            _token.localScale = Vector3.one;

            if (fast)
                yield break;

            // 停下後的效果：Extra 時顯示落點格的效果，否則顯示這顆骰子的獎勵。
            string effect = roll.Extra ? DiceMapText.Effect(info.CellAt(roll.Cell)) : RewardLine(roll.Rewards);
            if (!string.IsNullOrEmpty(effect))
            {
                _txtEffect.text = effect;
                yield return new WaitForSecondsRealtime(0.55f);
            }
            else if (lapShown && roll.Cell == 0)
            {
                // 只有環島提示時也停一下，讓玩家看得到。
                yield return new WaitForSecondsRealtime(0.55f);
            }
        }

        private IEnumerator ShowEffect(DiceMapCell cell, int cellNo)
        {
            SetHighlight(cellNo);
            _txtEffect.text = DiceMapText.Effect(cell);
            yield return new WaitForSecondsRealtime(0.55f);
        }

        /// <summary>
        /// 往前／往後走一步；往後時臉朝左，走的時候小跳一下。
        /// </summary>
        private IEnumerator MoveTo(Vector2 from, Vector2 to, float duration, float facing)
        {
            // A facing of -1 mirrors the token horizontally for backward steps.
            _token.localScale = new Vector3(facing, 1f, 1f);
            float time = 0f;
            while (time < duration && !_skip)
            {
                // Unscaled time keeps the movement at real speed even if the game time scale
                // changes, matching the realtime waits used elsewhere.
                time += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(time / duration);
                // Adds a hop that peaks halfway, at 64 * 0.3 = 19.2 units above the straight line.
                _token.anchoredPosition = Vector2.Lerp(from, to, t)
                    + Vector2.up * (Mathf.Sin(t * Mathf.PI) * TOKEN_SIZE * 0.3f);
                yield return null;
            }
            // Snaps to the target whether the loop ended by time or by skip.
            _token.anchoredPosition = to;
        }

        /// <summary>
        /// 傳送：先縮小、邊轉兩圈邊以弧線飛到目的地，再放大回原尺寸。
        /// </summary>
        private IEnumerator WarpTo(Vector2 from, Vector2 to, float duration)
        {
            float time = 0f;
            while (time < duration && !_skip)
            {
                time += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(time / duration);

                // The scale goes from 1 to 0.4 in the first 30% of the time, stays at 0.4, then
                // returns to 1 in the last 25%.
                float scale = t < 0.3f
                    ? Mathf.Lerp(1f, 0.4f, t / 0.3f)
                    : t > 0.75f
                        ? Mathf.Lerp(0.4f, 1f, (t - 0.75f) / 0.25f)
                        : 0.4f;
                // The token only travels between 30% and 75% of the time, on an arc up to 160
                // units high, so it moves while small.
                float along = Mathf.Clamp01((t - 0.3f) / 0.45f);

                _token.anchoredPosition = Vector2.Lerp(from, to, along)
                    + Vector2.up * (Mathf.Sin(along * Mathf.PI) * WARP_ARC_HEIGHT);
                _token.localScale = new Vector3(scale, scale, 1f);
                // The rotation grows with t up to 720 degrees, two full turns, over the whole
                // warp.
                _token.localEulerAngles = new Vector3(0f, 0f, -WARP_SPIN * t);
                yield return null;
            }
            // Position, scale and rotation are reset in full so a skipped warp leaves no shrunken
            // or tilted token.
            _token.anchoredPosition = to;
            _token.localScale = Vector3.one;
            _token.localEulerAngles = Vector3.zero;
        }

        /// <summary>
        /// 動畫結束：照回應寫最終盤面，顯示本次結算後重繪。
        /// </summary>
        private void FinishAnimation(DiceMapRollReply reply, bool all)
        {
            _animation = null;
            _animating = false;
            _skip = false;

            // 最終盤面一律照回應寫。
            PlaceToken(reply.Info.Position);

            // The reply has at least one roll here: OnRolled returns early on an empty list before
            // starting the coroutine.
            DiceMapRoll last = reply.Rolls[reply.Rolls.Count - 1];
            _txtDice.text = last.Point.ToString();
            // The title names the button that was used, and the body is the reward summary from
            // Summary.
            ShowHint(all ? DiceMapText.RollAll : DiceMapText.Roll, Summary(reply));

            // Reload renders from the cache; with _animating now cleared, RenderBoard updates the
            // token, highlight and buttons again.
            Reload();
        }

        private void StopAnimation()
        {
            // StopCoroutine is used only when a coroutine handle exists; the flags are cleared in
            // every case.
            if (_animation != null)
                StopCoroutine(_animation);
            _animation = null;
            _animating = false;
            _skip = false;
        }

        /// <summary>本次所有骰子的獎勵依道具歸總，最後附上環島圈數。</summary>
        private static string Summary(DiceMapRollReply reply)
        {
            List<string> lines = new List<string>();
            Dictionary<string, int> totals = new Dictionary<string, int>();
            List<string> order = new List<string>();

            // Rewards are added up per item name, keeping the order in which names first appear.
            // Example: coin 10, gem 1, coin 5 gives the lines coin 15 and gem 1, followed by the
            // lap line. Entries with no name or a quantity of 0 or less are skipped.
            foreach (DiceMapRoll roll in reply.Rolls)
                foreach (DiceMapReward reward in roll.Rewards)
                {
                    if (string.IsNullOrEmpty(reward.ItemName) || reward.Quantity <= 0)
                        continue;
                    if (!totals.ContainsKey(reward.ItemName))
                    {
                        totals[reward.ItemName] = 0;
                        order.Add(reward.ItemName);
                    }
                    totals[reward.ItemName] += reward.Quantity;
                }

            foreach (string name in order)
                lines.Add(DiceMapText.Reward(ThemeSeasonEvents.ItemDisplayName(name), totals[name]));

            lines.Add(DiceMapText.Laps(reply.Info.Laps));
            return string.Join("\n", lines);
        }

        /// <summary>一顆骰子的獎勵列成一行；沒有道具名或數量為 0 的不顯示。</summary>
        private static string RewardLine(List<DiceMapReward> rewards)
        {
            List<string> names = new List<string>();
            foreach (DiceMapReward reward in rewards)
            {
                if (!string.IsNullOrEmpty(reward.ItemName) && reward.Quantity > 0)
                    names.Add(DiceMapText.Reward(ThemeSeasonEvents.ItemDisplayName(reward.ItemName), reward.Quantity));
            }
            // Returns an empty string when nothing qualifies; PlayRoll then shows no reward text.
            return string.Join(TEXT_GAP, names);
        }

        // ---------------------------------------------------------------- 禮包

        private void OnPackClick(int price, System.Action<System.Action<bool>> buy)
        {
            // Ignores clicks while a store purchase is in progress.
            if (DiceMapShop.IsBuying)
                return;

            CanvasMessageBox box = BaseServiceLocator.Inst.GetService<CanvasMessageBox>();
            if (box == null)
                return;
            // The returned task is not awaited; the confirm flow runs on its own.
            ConfirmPackAsync(box, price, buy).Forget();
        }

        private async UniTaskVoid ConfirmPackAsync(CanvasMessageBox box, int price, System.Action<System.Action<bool>> buy)
        {
            MessageBox.BoxResult result = await box.ShowSubmitWindowResult(
                string.Empty,
                DiceMapText.PackConfirm(price),
                DiceMapText.Cancel,
                DiceMapText.Confirm);

            // The page may have been destroyed or hidden while the box was open, so both are
            // checked again before buying.
            if (result != MessageBox.BoxResult.Confirm || this == null || !IsShow)
                return;

            // The event ID is captured before buying so a callback arriving after the page has
            // switched events is ignored.
            int eventId = EventId;
            // 購買後重新查詢盤面；頁面已換檔期就不理會。
            buy(ok =>
            {
                if (this == null || !IsShow || EventId != eventId)
                    return;
                if (ok)
                    ShowToast(DiceMapText.PackDone);
                // The board is queried again even when the purchase failed, so the shown pack
                // state matches the server.
                DiceMapNet.Query(EventId);
            });
        }

        private void SubscribeCache(bool subscribe)
        {
            // The flag makes repeated calls harmless and keeps handlers from being added twice or
            // removed when not attached.
            if (subscribe == _subscribedCache)
                return;
            _subscribedCache = subscribe;

            if (subscribe)
            {
                Utility.Singleton.Singleton<DiceMapCache>.Inst.OnChanged += OnCacheChanged;
                Utility.Singleton.Singleton<DiceMapCache>.Inst.OnRolled += OnRolled;
            }
            else
            {
                Utility.Singleton.Singleton<DiceMapCache>.Inst.OnChanged -= OnCacheChanged;
                Utility.Singleton.Singleton<DiceMapCache>.Inst.OnRolled -= OnRolled;
            }
        }

        private void OnCacheChanged(DiceMapInfo info)
        {
            // Reload runs only for the event on screen, and only while the page exists and is
            // shown.
            if (this == null || !IsShow || info.EventID != EventId)
                return;
            Reload();
        }

        // ---------------------------------------------------------------- 節點工具

        private static RectTransform NewNode(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays is false so the node keeps local values under the UI parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            // Center anchors and pivot make the position an offset from the parent's center, as
            // all the layout math here assumes.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>字型沿用標題範本，自動縮字到框內。</summary>
        private Text NewLabel(string name, Transform parent, int size, TextAnchor anchor, Vector2 position, Vector2 box)
        {
            RectTransform rect = NewNode(name, parent);
            Place(rect, position, box);
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = _headerTemplate.GetComponent<Text>().font;
            text.fontSize = size;
            text.alignment = anchor;
            text.color = Color.white;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            // Best-fit can shrink the text to half its size but not below 10; for example, a size
            // of 22 allows 11 to 22.
            text.resizeTextMinSize = Mathf.Max(10, size / 2);
            text.resizeTextMaxSize = size;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// 複製任務的領取按鈕當範本，改掛自己的點擊事件。
        /// </summary>
        private GameObject NewButton(string name, Transform parent, Vector2 position, System.Action onClick)
        {
            GameObject button = Instantiate(_buttonTemplate, parent);
            button.name = name;
            // The clone is activated in case the template object is inactive.
            button.SetActive(true);

            Place((RectTransform)button.transform, position, new Vector2(BUTTON_WIDTH, BUTTON_HEIGHT));

            // Replaces the template's click handler with this page's action.
            button.GetComponent<Utility.UI.ClickEvent>().OnClickCall = () => { onClick?.Invoke(); };

            return button;
        }

        // ---------------------------------------------------------------- 欄位

        public const string ADDRESS = "Cav_SeasonDiceMap.prefab";
        private const string NODE_BOARD = "item_DiceBoard";
        /// <summary>
        /// U+3000, the full-width space, used to separate rewards and milestone marks.
        /// </summary>
        private const string TEXT_GAP = "\u3000";
        private const int RULE_FONT_SIZE = 30;
        private const float BOARD_WIDTH = 1000f;
        private const float BOARD_PADDING = 10f;
        private const float CELL_GAP = 6f;
        private const int CELL_FONT_SIZE = 22;
        private const float TOKEN_SIZE = 64f;
        private const float DICE_SIZE = 170f;
        private const int DICE_FONT_SIZE = 110;
        private const float BUTTON_WIDTH = 300f;
        private const float BUTTON_HEIGHT = 100f;
        private const float WARP_ARC_HEIGHT = 160f;
        private const float WARP_SPIN = 720f;
        /// <summary>
        /// Time between random dice faces during the spin.
        /// </summary>
        private const float DICE_FACE_INTERVAL = 0.06f;
        /// <summary>
        /// Seconds after which an unanswered roll request no longer blocks a new one.
        /// </summary>
        private const float ROLL_TIMEOUT_SEC = 15f;

        private GameObject _headerTemplate;
        private GameObject _buttonTemplate;
        private RectTransform _content;
        private GameObject _board;
        private RectTransform _grid;
        private RectTransform _cellRoot;
        private RectTransform _token;
        private Text _txtDice;
        private Text _txtEffect;
        private Text _txtHave;
        private Text _txtWhy;
        private GameObject _btnRoll;
        private GameObject _btnRollAll;
        /// <summary>
        /// The joined cell description from the last build; EnsureCells rebuilds only when it
        /// differs.
        /// </summary>
        private string _cellSignature;
        private bool _subscribedCache;
        /// <summary>
        /// Set when a roll request is sent and cleared by OnRolled or OnPageShow; _rollAt holds the
        /// realtime it was sent.
        /// </summary>
        private bool _rolling;
        private bool _rollAll;
        private float _rollAt;
        /// <summary>
        /// True while PlayRolls runs; RenderBoard and the roll handlers read it.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Set by roll-all during playback; every animation loop checks it to end early.
        /// </summary>
        private bool _skip;
        private Coroutine _animation;

        /// <summary>
        /// These three lists are indexed by cell number and are rebuilt together by EnsureCells;
        /// _cellColors holds each cell's base color for SetHighlight.
        /// </summary>
        private readonly List<Image> _cellImages = new List<Image>();
        private readonly List<Color> _cellColors = new List<Color>();
        private readonly List<Vector2> _cellPositions = new List<Vector2>();

        /// <summary>
        /// -1 means no cell is highlighted.
        /// </summary>
        private int _highlightCell = -1;

        private static readonly Color BoardColor = new Color32(29, 78, 107, 255);
        private static readonly Color CenterColor = new Color32(42, 109, 134, 255);
        private static readonly Color DiceColor = Color.white;
        private static readonly Color DiceTextColor = new Color32(31, 38, 61, 255);
        private static readonly Color TokenColor = new Color32(255, 122, 46, 255);
        private static readonly Color HighlightColor = new Color32(255, 243, 154, 255);
        private static readonly Color EffectColor = new Color32(255, 212, 31, 255);
        private static readonly Color CellTextColor = new Color32(31, 38, 61, 255);
        private static readonly Color ButtonColor = new Color32(217, 138, 28, 255);
        private static readonly Color ButtonAllColor = new Color32(47, 158, 143, 255);
        private static readonly Color ButtonGrayColor = new Color32(90, 95, 112, 255);
        private static readonly Color ButtonGrayTextColor = new Color32(160, 164, 176, 255);
    }
}
