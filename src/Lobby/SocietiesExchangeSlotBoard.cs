/*
 * Shows a modal with up to five exchange slot cells and a list of the player's own orders, and
 * passes taps on to the create, cancel and go-to-upgrade callbacks. Bind runs first: it finds
 * every node by name, stores the callbacks and hides the modal. Open stores a snapshot, fills
 * cells and rows, shows the modal, pushes its close hint and rebuilds layout. Refresh and
 * RefreshCountdown reuse the pooled row objects. A cancel tap opens an in-prefab confirm modal, or
 * else the shared message box, before the cancel callback gets the order ID. Two plain data
 * classes for an offer snapshot sit at the end.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility;
using UI = UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 社團交換掛單槽列表。
    ///
    /// 「我的掛單」上方 5 格槽：有掛單=技能箱、可新增=➕、上鎖=🔒。
    /// 右側「我的掛單」列依掛單數動態生成。
    /// Bind 一次 → Open 推 SlotBoardSnapshot → Close 收起。
    /// 取消掛單按鈕每列 prefab 就有，確認後返還。
    /// </summary>
    public class SocietiesExchangeSlotBoard
    {
        // ───────────────────────────────────── Prefab 節點名

        private const string NodeModal = "SlotBoardModal";
        /// <summary>
        /// Find matches these names exactly against every descendant, inactive ones included, and
        /// the first match in hierarchy order wins. A renamed or duplicated node gives null or the
        /// wrong object and raises no error.
        /// </summary>
        private const string NodeMask = "img_SlotBoardMask";
        private const string NodeGrid = "SlotBoardGrid";
        private const string NodeTitle = "txt_SlotBoardTitle";
        private const string NodeCount = "txt_SlotBoardCount";
        private const string NodeMax = "txt_SlotBoardMax";
        private const string NodeRowCount = "txt_SlotBoardRowCount";
        private const string NodeBack = "btn_SlotBoardBack";
        private const string NodeCloseHint = "txt_SlotBoardCloseHint";
        private const string NodeBackText = "txt_SlotBoardBack";
        private const string NodeHint = "txt_SlotBoardHint";
        private const string NodeLabel = "txt_SlotBoardLabel";
        private const string NodeRowTitle = "txt_SlotBoardRowTitle";
        private const string NodeRowRoot = "SlotBoardRowRoot";
        private const string NodeRowTemplate = "SlotBoardRowTemplate";
        private const string NodeRowNo = "txt_SlotRowNo";
        private const string NodeRowTime = "txt_SlotRowTime";

        /// <summary>
        /// The row template has SlotRowSkill_0 for the wanted skill plus boxes 1 to 4 for offers,
        /// so ApplyRows loops j from 0 to this value inclusive, which is five boxes.
        /// </summary>
        private const int RowOfferSlots = 4;             // template 預留的候選箱數

        private const string NodeRowCancel = "btn_SlotRowCancel";
        private const string NodeRowCancelLabel = "txt_SlotRowCancel";
        // 倒數文字緊貼「掛單 01」：執行期依文字實寬貼身定位。
        private const float RowTimeGap = 16f;
        /// <summary>
        /// The countdown is never placed left of this x, even when the order label is short.
        /// </summary>
        private const float RowTimeMinX = 149f;

        /// <summary>
        /// Sizes every per-cell array; snapshot cells past this count trigger a warning and are not
        /// shown.
        /// </summary>
        public const int CellCount = 5;                  // 槽位上限（prefab 5 格）
        /// <summary>
        /// ScrollToRow sets this alpha through a CanvasGroup on non-matching rows; ApplyRows sets
        /// every shown row back to 1 on each apply.
        /// </summary>
        private const float DisabledAlpha = 0.55f;       // 其他列退後

        /// <summary>
        /// Rich text: the first line is the empty-list title at size 36, the second is the hint;
        /// EmptyHintHeight is the fixed height of the centred hint rect.
        /// </summary>
        private const string EmptyHintFormat = "<size=36>{0}</size>\n{1}";
        private const float EmptyHintHeight = 120f;
        private const string LocAskOfficerUpgrade = "31800";

        private static readonly Color CellLabelNormal = new Color32(53, 53, 53, 255);
        private static readonly Color CellLabelLocked = new Color32(103, 123, 133, 255);

        /// <summary>
        /// Parallel arrays indexed by cell number and filled in Bind from nodes suffixed _0 to _4.
        /// Any entry may be null when its node is missing, so every use checks for null.
        /// </summary>
        private readonly GameObject[] _cells = new GameObject[CellCount];
        private readonly UI.Image[] _cellBg = new UI.Image[CellCount];
        private readonly UI.Image[] _cellBox = new UI.Image[CellCount];
        private readonly UI.Image[] _cellIcon = new UI.Image[CellCount];
        private readonly UI.Text[] _cellCount = new UI.Text[CellCount];
        private readonly GameObject[] _cellAdd = new GameObject[CellCount];
        private readonly GameObject[] _cellLock = new GameObject[CellCount];
        private readonly UI.Text[] _cellMain = new UI.Text[CellCount];
        /// <summary>
        /// Each Apply increments this. ApplySkillIcon captures the current value, and its load
        /// callback drops the sprite if the value has moved on. Example: a load started when it was
        /// 3 returns after a Refresh raised it to 4, so it is ignored.
        /// </summary>
        private int _iconReqId;                          // 圖示非同步載入防錯綁（重新套用後舊回呼作廢）

        /// <summary>
        /// Pool of cloned rows: this class only adds to it, and rows past the snapshot's count are
        /// deactivated rather than destroyed.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();

        private GameObject _modal;
        private SocietiesExchangeSkin _skin;
        private UI.Text _title;
        private UI.Text _count;
        private UI.Text _max;
        private UI.Text _rowCount;
        private RectTransform _rowRoot;
        private GameObject _rowTemplate;

        /// <summary>
        /// The last snapshot applied; click handlers read cells and rows from it, so they act on
        /// what is on screen.
        /// </summary>
        private SocietiesSlotBoardSnapshot _snapshot;

        private Action _onCreate;
        private Action<long> _onCancel;
        /// <summary>
        /// Returns whether the upgrade flow was entered; a true result closes the board in
        /// OnClickCell.
        /// </summary>
        private Func<bool> _onGotoUpgrade;

        public bool IsOpen => _modal != null && _modal.activeSelf;

        // ───────────────────────────── 取消掛單二次確認（社團自有 UI，不碰 shared UIPackage）

        private const string NodeCancelModal = "ExCancelModal";

        private GameObject _cancelModal;
        private UI.Text _cancelDetail;
        private UI.Text _closeHint;             // 「點擊空白處關閉」文字（SlotBoardModal 上的 txt_SlotBoardCloseHint）
        private UI.Text _cancelTitle;
        private UI.Text _cancelQuestion;
        private UI.Text _cancelKeep;
        private UI.Text _cancelConfirm;
        private UI.Text _cancelCloseHint;
        /// <summary>
        /// Zero means no order is pending; CloseCancel resets it, so OnClickCancelConfirm must read
        /// it before closing.
        /// </summary>
        private long _cancelOrderID;             // CancelModal 暫存的待取消單號

        public bool IsCancelOpen => _cancelModal != null && _cancelModal.activeSelf;

        // ───────────────────────────────────────── 生命週期

        public void Bind(Transform root, SocietiesExchangeSkin skin, Action onCreate, Action<long> onCancel, Func<bool> onGotoUpgrade)
        {
            // Callbacks are stored before the modal lookup, so they are kept even if the modal is
            // missing.
            _skin = skin;
            _onCreate = onCreate;
            _onCancel = onCancel;
            _onGotoUpgrade = onGotoUpgrade;

            _modal = Find(root, NodeModal);
            // With no modal the remaining fields stay null, and Open returns at once.
            if (_modal == null) return;

            Transform m = _modal.transform;
            _title = Text(m, NodeTitle);
            _count = Text(m, NodeCount);
            _max = Text(m, NodeMax);
            _rowCount = Text(m, NodeRowCount);
            _rowTemplate = Find(m, NodeRowTemplate);
            GameObject rowRoot = Find(m, NodeRowRoot);
            _rowRoot = rowRoot != null ? rowRoot.GetComponent<RectTransform>() : null;

            GameObject grid = Find(m, NodeGrid);
            for (int i = 0; i < CellCount; i++)
            {
                // The loop variable is copied so each click lambda captures its own cell index,
                // not the last value of i.
                int index = i;
                // Cells are searched under the grid when it exists, else under the whole modal;
                // the other per-cell parts are searched across the whole modal by their suffixed
                // names.
                _cells[i] = Find(grid != null ? grid.transform : m, string.Format("SlotBoardCell_{0}", i));
                _cellBg[i] = _cells[i] != null ? _cells[i].GetComponent<UI.Image>() : null;
                _cellBox[i] = Image(m, string.Format("img_SlotCellBox_{0}", i));
                _cellIcon[i] = Image(m, string.Format("img_SlotCellIcon_{0}", i));
                _cellCount[i] = Text(m, string.Format("txt_SlotCellCount_{0}", i));
                _cellAdd[i] = Find(m, string.Format("img_SlotCellAdd_{0}", i));
                _cellLock[i] = Find(m, string.Format("img_SlotCellLock_{0}", i));
                _cellMain[i] = Text(m, string.Format("txt_SlotCellMain_{0}", i));
                BindClick(_cells[i], () => OnClickCell(index));
            }

            // Tapping the mask or the back button both run Close, which also shuts the cancel
            // modal.
            BindClick(Find(m, NodeMask), Close);
            BindClick(Find(m, NodeBack), Close);
            // The cancel modal lives inside the main modal's subtree, so it is bound from m and
            // hides along with it.
            BindCancelModal(m);
            _closeHint = Text(m, NodeCloseHint);

            // The template is hidden so it never shows as a row; clones copy its inactive state,
            // and ApplyRows activates the ones in use.
            if (_rowTemplate != null) _rowTemplate.SetActive(false);
            _modal.SetActive(false);
        }

        public void Open(SocietiesSlotBoardSnapshot snapshot)
        {
            if (_modal == null || snapshot == null) return;

            // Content is filled while the modal is still inactive; RebuildLayout needs
            // activeInHierarchy, so it has to follow SetActive(true).
            _snapshot = snapshot;
            ApplyStaticTexts();
            Apply();
            _modal.SetActive(true);
            // Close pops this same Text, so each Open is expected to be paired with a Close.
            SocietiesCloseHintStack.Push(_closeHint);
            RebuildLayout();
        }

        public void Refresh(SocietiesSlotBoardSnapshot snapshot)
        {
            // Does nothing while closed, and does not reapply the localized static texts, which
            // Open handles.
            if (!IsOpen || snapshot == null) return;

            _snapshot = snapshot;
            Apply();
            RebuildLayout();
        }

        /// <summary>每秒刷新列上的倒數文字（取較短路徑，不 rebuild 列）。</summary>
        public void RefreshCountdown(SocietiesSlotBoardSnapshot snapshot)
        {
            if (!IsOpen || snapshot == null) return;

            // Snapshot rows are matched to pooled rows by index, so the snapshot must list orders
            // in the same order as the last Apply. The label is not repositioned here, unlike in
            // ApplyRows.
            for (int i = 0; i < _rows.Count && i < snapshot.Rows.Count; i++)
            {
                SetText(Text(_rows[i].transform, NodeRowTime), snapshot.Rows[i].Countdown);
            }
        }

        public void Close()
        {
            // The cancel modal is shut first so its close hint is popped before the main one.
            CloseCancel();
            if (_modal != null) _modal.SetActive(false);
            SocietiesCloseHintStack.Pop(_closeHint);
        }

        public void CloseCancel()
        {
            if (_cancelModal != null) _cancelModal.SetActive(false);
            SocietiesCloseHintStack.Pop(_cancelCloseHint);
            // Clearing the ID means a later confirm tap with no pending order sends nothing.
            _cancelOrderID = 0L;
        }

        // ───────────────────────────────────────────────────── 套用

        /// <summary>文案可本地化 → 跟著當前語系帶入。</summary>
        private void ApplyStaticTexts()
        {
            // Runs only from Open, so a language change shows up the next time the board opens.
            SetText(_closeHint, TxtCloseHint);
            SetText(_cancelTitle, TxtCancelTitle);
            SetText(_cancelQuestion, TxtCancelQuestion);
            SetText(_cancelKeep, TxtCancelKeep);
            SetText(_cancelConfirm, TxtCancelConfirm);
            SetText(_cancelCloseHint, TxtCloseHint);   // 與主 modal 共用「點擊空白處關閉」字樣
        }

        private void Apply()
        {
            _iconReqId++;   // 先讓上一輪圖示載入回呼作廢，再對當前節點套用
            ApplyCells();
            ApplyRows();

            SetText(_title, TxtTitle);
            Transform m = _modal.transform;
            SetText(Text(m, NodeBackText), TxtBack);
            // The empty hint shows exactly when the snapshot has no rows.
            ApplyEmptyHint(Find(m, NodeHint), _snapshot.Rows.Count == 0);
            SetText(Text(m, NodeLabel), TxtSlotLabel);
            SetText(Text(m, NodeRowTitle), TxtRowTitle);
            // Example: Used 2 and SlotMax 5 show "2" and "/ 5" in separate labels.
            SetText(_count, _snapshot.Used.ToString());
            SetText(_max, string.Format("/ {0}", _snapshot.SlotMax));
            SetText(_rowCount, string.Format(TxtRowCount, _snapshot.Rows.Count));
        }

        private void ApplyCells()
        {
            List<SocietiesSlotCell> cells = _snapshot.Cells;
            if (cells.Count > CellCount)
            {
                // 公式可能推出比 prefab 更多的格數；截斷會讓滿等玩家看不到新格 → 開發期喊出來
                Debug.LogWarning("[SocietiesSlotBoard] 需要 " + cells.Count + " 格但 prefab 只有 " + CellCount
                                 + " 格，多的格子不會顯示 —— EXCHANGE_SLOT_COST 加過段就要補 prefab 節點。");
            }
            for (int i = 0; i < CellCount; i++)
            {
                // Cells past the snapshot's count are hidden; with 3 cells, indices 3 and 4 are
                // deactivated.
                bool exists = i < cells.Count;
                if (_cells[i] != null) _cells[i].SetActive(exists);
                if (!exists) continue;

                SocietiesSlotCell cell = cells[i];
                // A Pending cell is neither filled, locked nor empty here, so it shows the empty
                // background with no add, lock or box graphic.
                bool filled = cell.State == SocietiesSlotCellState.Filled;
                bool locked = cell.State == SocietiesSlotCellState.Locked;

                if (_cellBg[i] != null && _skin != null) _cellBg[i].sprite = filled ? _skin.SlotFilled : _skin.SlotEmpty;
                if (_cellAdd[i] != null) _cellAdd[i].SetActive(cell.State == SocietiesSlotCellState.Empty);
                if (_cellLock[i] != null) _cellLock[i].SetActive(locked);
                if (_cellBox[i] != null)
                {
                    _cellBox[i].gameObject.SetActive(filled);
                    if (filled && _skin != null) _cellBox[i].sprite = _skin.SkillBox(cell.Rarity);
                }
                // Passing 0 makes ApplySkillIcon disable the icon for non-filled cells.
                ApplySkillIcon(_cellIcon[i], filled ? cell.SkillID : 0);
                SetText(_cellCount[i], filled ? PiecesLabel(cell.Rarity) : string.Empty);
                SetText(_cellMain[i], cell.Main);
                if (_cellMain[i] != null) _cellMain[i].color = locked ? CellLabelLocked : CellLabelNormal;
            }
        }

        // ───────────────────────────────────────────────── 掛單列表

        /// <summary>空包提示置中到列表區正中間：以列表區（RowRoot 的父節點）為準。</summary>
        private void ApplyEmptyHint(GameObject hint, bool empty)
        {
            if (hint == null) return;

            // 只在旗標真的切換時碰 SetActive
            if (hint.activeSelf != empty) hint.SetActive(empty);
            if (!empty) return;

            RectTransform rect = hint.transform as RectTransform;
            if (rect != null && _rowRoot != null)
            {
                RectTransform listArea = _rowRoot.parent as RectTransform;
                if (listArea != null)
                {
                    // Finds the vertical centre of the list area from its anchoredPosition and
                    // pivot. Example: anchored y -100, height 400, pivot y 1 gives -100 - 400 ×
                    // 0.5 = -300. This matches only if the hint and the list area share the same
                    // parent and anchor setup.
                    float maskCenterY = listArea.anchoredPosition.y - listArea.rect.height * (listArea.pivot.y - 0.5f);
                    rect.anchoredPosition = new Vector2(listArea.anchoredPosition.x, maskCenterY);
                    // The hint takes the list area's full width at a fixed height.
                    rect.sizeDelta = new Vector2(listArea.rect.width, EmptyHintHeight);
                }
            }

            SetText(hint.GetComponent<UI.Text>(), string.Format(EmptyHintFormat, TxtRowEmpty, TxtRowEmptyHint));
        }

        private static string PiecesLabel(SocietiesSkillRarity rarity)
        {
            // Example: if PiecesPerTrade returns 3 for the rarity, the label reads "x3".
            return string.Format("x{0}", SocietiesExchangeDefine.PiecesPerTrade(rarity));
        }

        private void ApplyRows()
        {
            // Rows need both the template and the root; without either, the list stays as it is.
            if (_rowTemplate == null || _rowRoot == null) return;

            List<SocietiesSlotRow> rows = _snapshot.Rows;
            // The root is hidden when there are no rows, leaving the empty hint in its place.
            _rowRoot.gameObject.SetActive(rows.Count > 0);

            // The pool grows to the snapshot's row count; clone names carry their pool index, e.g.
            // SlotBoardRowTemplate_0.
            while (_rows.Count < rows.Count)
            {
                GameObject clone = UnityEngine.Object.Instantiate(_rowTemplate, _rowRoot);
                clone.name = string.Format("{0}_{1}", NodeRowTemplate, _rows.Count);
                _rows.Add(clone);
            }

            // Walks the whole pool so rows left over from a longer earlier snapshot get
            // deactivated.
            for (int i = 0; i < _rows.Count; i++)
            {
                GameObject item = _rows[i];
                bool exists = i < rows.Count;
                item.SetActive(exists);
                if (!exists) continue;

                SocietiesSlotRow row = rows[i];

                CanvasGroup group = Ensure<CanvasGroup>(item);
                // Clears any dimming left by ScrollToRow.
                group.alpha = 1f;

                SetText(Text(item.transform, NodeRowCancelLabel), TxtRowCancel);
                // Row numbers are 1-based and zero-padded: i = 0 gives "01", so the fallback reads
                // 掛單 01.
                SetText(Text(item.transform, NodeRowNo), string.Format(TxtRowNo, (i + 1).ToString("00")));
                SetText(Text(item.transform, NodeRowTime), row.Countdown);
                // Must run after the number text is set, because the position comes from that
                // text's preferredWidth.
                PlaceRowTime(item.transform);
                if (row.OfferSkillIDs.Count > RowOfferSlots)
                {
                    // prefab 只有 4 個候選箱 → 多的對手技能沒格子可顯示
                    Debug.LogWarning("[SocietiesSlotBoard] 掛單 " + row.OrderID + " 有 "
                                     + row.OfferSkillIDs.Count + " 個候選，prefab 只有 " + RowOfferSlots
                                     + " 格，多的不會顯示 —— EXCHANGE_OPTIONS 調大就要補節點。");
                }
                // Example: with two offers, boxes 0 (wanted), 1 and 2 are shown; boxes 3 and 4 get
                // ID 0 and are hidden.
                for (int j = 0; j <= RowOfferSlots; j++)
                {
                    long skillID = j == 0 ? row.WantSkillID
                        : (j - 1 < row.OfferSkillIDs.Count ? row.OfferSkillIDs[j - 1] : 0L);

                    UI.Image box = Image(item.transform, string.Format("SlotRowSkill_{0}", j));
                    if (box == null) continue;

                    box.gameObject.SetActive(skillID > 0);
                    if (skillID <= 0) continue;

                    // Every box in a row uses the row's rarity sprite and piece count.
                    if (_skin != null) box.sprite = _skin.SkillBox(row.Rarity);

                    UI.Image icon = Image(item.transform, string.Format("img_SlotRowSkillIcon_{0}", j));
                    ApplySkillIcon(icon, skillID);
                    // 技能箱可點 → 顯示技能詳情
                    long infoSkillID = skillID;
                    if (icon != null) SocietiesAwardInfo.BindItemInfo(icon.gameObject, () => SocietiesAwardInfo.ShowSkillInfo(infoSkillID));
                    SetText(Text(item.transform, string.Format("txt_SlotRowSkillCount_{0}", j)), PiecesLabel(row.Rarity));
                }

                // Copied into locals so the lambda keeps this row's order and rarity; BindClick
                // assigns rather than adds, so reapplying does not stack handlers.
                long orderID = row.OrderID;
                SocietiesSkillRarity rarity = row.Rarity;
                BindClick(Find(item.transform, NodeRowCancel), () => OnClickCancel(orderID, rarity));
            }
        }

        private void RebuildLayout()
        {
            // Layout rebuild is skipped while hidden; Open calls it again after showing the modal.
            if (_modal == null || !_modal.activeInHierarchy || _rowRoot == null) return;

            UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_rowRoot);
            // The parent is rebuilt after the row root so it picks up the root's new size.
            if (_rowRoot.parent is RectTransform parentRect) UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
        }

        // ─────────────────────────────────────────────────── 點擊

        private void OnClickCell(int index)
        {
            // Guards taps on cells that the current snapshot does not define.
            if (_snapshot == null || index >= _snapshot.Cells.Count) return;

            SocietiesSlotCell cell = _snapshot.Cells[index];
            switch (cell.State)
            {
                case SocietiesSlotCellState.Empty:
                    // The board closes before the create callback runs, so the creation flow
                    // starts with it hidden.
                    Close();
                    _onCreate?.Invoke();
                    break;

                case SocietiesSlotCellState.Filled:
                    ScrollToRow(cell.OrderID);
                    break;

                case SocietiesSlotCellState.Pending:
                    TipEvent.Trigger(TipEventType.Fade, TxtSlotPending);
                    break;

                case SocietiesSlotCellState.Locked:
                    // 資格與資金總是先提示
                    string blocked = LockedCellTip(cell);
                    // The upgrade callback runs on every locked tap, even when a blocker tip was
                    // found.
                    bool gotoUpgrade = _onGotoUpgrade != null && _onGotoUpgrade();
                    string tip = blocked;
                    // Cases: a blocker tip is shown; with no blocker and no upgrade flow, the
                    // ask-officer tip is shown; with no blocker and an upgrade flow entered,
                    // nothing is shown and the board closes.
                    if (tip == null && !gotoUpgrade) tip = TxtAskOfficerUpgrade;   // 可前往升級就不再追加提示
                    if (tip != null) TipEvent.Trigger(TipEventType.Fade, tip);
                    if (!gotoUpgrade) break;

                    Close();
                    break;
            }
        }

        private static string LockedCellTip(SocietiesSlotCell cell)
        {
            SocietiesMyInfo info = SocietiesCache.MyInfo;
            // Missing player info or a NeedClubLevel of 0 or below also returns the level tip.
            if (info == null || cell.NeedClubLevel <= 0 || info.Level < cell.NeedClubLevel) return TxtClubLevelNotEnough;

            Utility.ClubSettingTable table = Utility.Singleton.Singleton<Utility.ClubSettingTable>.Inst;
            // Funds are checked only below the max slot level, against the cost of the next step.
            // Example: level 2, max 4, and funds below GetExchangeSlotUpCost(2) return the fund
            // tip.
            int slotLevel = (int)info.ExchangeSlotLevel;
            if (table != null && slotLevel < table.ExchangeSlotMaxLevel && info.ClubFund < table.GetExchangeSlotUpCost(slotLevel))
                return TxtFundLack;

            // Null means nothing blocks, and OnClickCell then decides between the upgrade flow and
            // the officer tip.
            return null;
        }

        /// <summary>點已掛單格：對應列保持亮度，其他列退後。</summary>
        private void ScrollToRow(long orderID)
        {
            if (_snapshot == null) return;

            // Works only through alpha: the matching row stays at 1 and the others drop to
            // DisabledAlpha, pairing snapshot rows and pooled rows by index.
            for (int i = 0; i < _snapshot.Rows.Count && i < _rows.Count; i++)
            {
                bool match = _snapshot.Rows[i].OrderID == orderID;
                Ensure<CanvasGroup>(_rows[i]).alpha = match ? 1f : DisabledAlpha;
            }
        }

        private void OnClickCancel(long orderID, SocietiesSkillRarity rarity)
        {
            // 沒有二次確認 modal → 改走共用 messageBox 確認
            if (_cancelModal == null) { ConfirmCancel(orderID, _onCancel); return; }

            // Stores the order for the confirm button; the detail shows the badge count that
            // BadgePerTrade gives for this rarity.
            _cancelOrderID = orderID;
            SetText(_cancelDetail, string.Format(TxtCancelDetail, SocietiesExchangeDefine.BadgePerTrade(rarity)));
            _cancelModal.SetActive(true);
            SocietiesCloseHintStack.Push(_cancelCloseHint);
        }

        private void BindCancelModal(Transform m)   // modal 掛在 _modal 子樹內
        {
            _cancelModal = Find(m, NodeCancelModal);
            if (_cancelModal == null) return;

            Transform c = _cancelModal.transform;
            _cancelDetail = Text(c, "txt_ExCancelDetail");
            _cancelTitle = Text(c, "txt_ExCancelTitle");
            _cancelQuestion = Text(c, "txt_ExCancelQuestion");
            _cancelKeep = Text(c, "txt_ExCancelKeep");
            _cancelConfirm = Text(c, "txt_ExCancelConfirm");
            _cancelCloseHint = Text(c, "txt_ExCancelCloseHint");

            // Tapping the mask or the keep button closes without cancelling.
            BindClick(Find(c, "img_ExCancelMask"), CloseCancel);
            BindClick(Find(c, "btn_ExCancelKeep"), CloseCancel);
            BindClick(Find(c, "btn_ExCancelConfirm"), OnClickCancelConfirm);
            _cancelModal.SetActive(false);
        }

        private void OnClickCancelConfirm()
        {
            // Read before CloseCancel zeroes the field.
            long orderID = _cancelOrderID;
            CloseCancel();
            // Only a positive ID is passed on.
            if (orderID > 0) _onCancel?.Invoke(orderID);
        }

        /// <summary>取消掛單走 shared 既有 messageBox；沒有 messageBox 服務時直接確認。</summary>
        public static void ConfirmCancel(long orderID, Action<long> onConfirm)
        {
            // When no CanvasMessageBox service is registered, the order is passed on without a
            // prompt.
            CanvasMessageBox box = Utility.Singleton.MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            if (box == null) { onConfirm?.Invoke(orderID); return; }
            // Forget runs the dialog fire-and-forget; onConfirm runs later, and only if the user
            // confirms.
            ConfirmCancelAsync(box, orderID, onConfirm).Forget();
        }

        /// <summary>
        /// Properties are read on every access, so each use takes the current language; the
        /// fallback covers an empty lookup.
        /// </summary>
        private static string TxtTitle => Localized("31235", "交換列表");
        private static string TxtCloseHint => Localized("825", "點擊空白處關閉");
        private static string TxtBack => Localized("31243", "返回");
        private static string TxtSlotLabel => Localized("31245", "掛單槽");
        private static string TxtRowTitle => Localized("31246", "我的掛單");
        private static string TxtRowEmpty => Localized("31960", "目前沒有我的掛單");
        private static string TxtRowEmptyHint => Localized("31961", "點擊上方空格即可發起交換");
        private static string TxtRowCancel => Localized("31779", "取消掛單");
        private static string TxtRowNo => Localized("31780", "掛單 {0}");
        private static string TxtRowCount => Localized("31781", "{0} 筆");
        private static string TxtClubLevelNotEnough => Localized("705", "社團等級不足");
        private static string TxtFundLack => Localized("31424", "社團經費不足");
        private static string TxtAskOfficerUpgrade => Localized(LocAskOfficerUpgrade, "僅社長與副社長可以擴充掛單槽");
        private static string TxtConfirmCancel => Localized("693", "確定要取消這筆交換嗎？");
        private static string TxtCancelTitle => Localized("31779", "取消掛單");
        private static string TxtCancelQuestion => Localized("31782", "確定取消這筆交換？");
        private static string TxtCancelDetail => Localized("31783", "所有已保留的技能碎片與 {0} 張交換證將全數返還。");
        private static string TxtCancelKeep => Localized("31784", "保留掛單");
        private static string TxtCancelConfirm => Localized("31785", "確認取消");
        private static string TxtSlotPending => Localized("771", "處理中...");

        private static async UniTaskVoid ConfirmCancelAsync(CanvasMessageBox box, long orderID, Action<long> onConfirm)
        {
            // The title is empty, the message is the confirm question, and the two button labels
            // are cancel and confirm.
            MessageBox.BoxResult result = await box.ShowSubmitWindowResult(string.Empty, TxtConfirmCancel,
                Localized("14", "取消"), Localized("71", "確定"), true, false, false, false, "", false, false);
            // Any result other than Confirm does nothing.
            if (result != MessageBox.BoxResult.Confirm) return;

            onConfirm?.Invoke(orderID);
        }

        private static string Localized(string id, string fallback)
        {
            string text = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(id);
            // A null or empty lookup returns the fallback text.
            return string.IsNullOrEmpty(text) ? fallback : text;
        }

        // ───────────────────────────────────────────────── 工具

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;

            // Includes root itself and inactive children; each call walks the full subtree, and
            // ApplyRows makes many calls per row.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name) return all[i].gameObject;
            }
            return null;
        }

        private void ApplySkillIcon(UI.Image target, long skillID)
        {
            if (target == null) return;

            // IDs of 0 or below, and skills with no target ID, just hide the image.
            if (skillID <= 0) { target.enabled = false; return; }

            string targetID = SocietiesExchangeDefine.SkillTargetID(skillID);
            if (string.IsNullOrEmpty(targetID)) { target.enabled = false; return; }

            // The old sprite is cleared before the async load so a stale icon is not shown
            // meanwhile.
            target.sprite = null;
            target.enabled = true;
            int reqId = _iconReqId;
            Utility.Singleton.Singleton<ResourceService>.Inst.GetSkillIconByType("SkillCurrency", targetID, sprite =>
            {
                // The Unity null check also covers an image destroyed before the load returned.
                if (target == null || reqId != _iconReqId) return;
                target.sprite = sprite;
                // The image stays enabled only if a sprite actually loaded.
                target.enabled = sprite != null;
            });
        }

        private static UI.Image Image(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<UI.Image>() : null;
        }

        private static void PlaceRowTime(Transform row)
        {
            UI.Text no = Text(row, NodeRowNo);
            UI.Text time = Text(row, NodeRowTime);
            if (no == null || time == null) return;

            RectTransform rect = time.rectTransform;
            // Example: label at x 40 with preferred width 80 gives 40 + 80 + 16 = 136, raised to
            // 149; a 120-wide label gives 176.
            float x = no.rectTransform.anchoredPosition.x + no.preferredWidth + RowTimeGap;
            rect.anchoredPosition = new Vector2(Mathf.Max(RowTimeMinX, x), rect.anchoredPosition.y);
        }

        private static UI.Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<UI.Text>() : null;
        }

        private static void SetText(UI.Text target, string value)
        {
            // Null values become empty text rather than keeping the old text.
            if (target != null) target.text = value ?? string.Empty;
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null) return;
            // Assigning OnClickCall replaces any earlier handler on the same object.
            Ensure<Utility.UI.ClickEventWithSound>(go).OnClickCall = call;
        }

        private static T Ensure<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            // Adds the component when missing, so callers get a non-null result.
            return component != null ? component : go.AddComponent<T>();
        }
    }

    /// <summary>
    /// Plain field container with no behaviour in this file; the string fields start empty, not
    /// null.
    /// </summary>
    public class SocietiesTakeOffer
    {
        public long SkillID;
        public int Pieces;
        public long Owned;
        public bool Selectable;
        public bool Picked;
        public string BlockedText = string.Empty;   // 不可選時的局部說明
        public string Name = string.Empty;
    }

    /// <summary>
    /// Plain field container; Offers is readonly, so the list reference is fixed and callers fill
    /// its contents.
    /// </summary>
    public class SocietiesTakeSnapshot
    {
        public long OrderID;
        public SocietiesSkillRarity Rarity;
        public long GiveSkillID;
        public int GivePieces;
        public long GiveOwned;
        public string OwnerNick = string.Empty;
        public string OwnerAvatar = string.Empty;
        public string GiveName = string.Empty;       // 要交出的技能（資訊區文案）
        public readonly List<SocietiesTakeOffer> Offers = new List<SocietiesTakeOffer>();
    }
}
