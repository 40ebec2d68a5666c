/*
 * Draws the slot-expansion panel from a SocietiesUpgradeSnapshot plus the slot count, fund and
 * club level given by SetContext. Bind must run first: it finds each named node under the modal
 * and hides the chip and row templates, and until then Render returns at once. Render shows either
 * the list board or the confirm board, lays out the shared chip strip, moves both buttons and dims
 * or restores the submit button. The list board then gets one row per tier not yet unlocked; the
 * confirm board gets the from/to slot count and the fund change. Chip and row clones are pooled
 * and only grow.
 */
using System.Collections.Generic;
using System.Globalization;
using Utility;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// Slot-upgrade body. The cast is fixed in the prefab, so the code decides
    /// rows/chips, show/hide and text. The two sub-boards (step 0 = list, step 1 = confirm)
    /// share one cast and toggle as whole boards plus one button rebind.
    /// </summary>
    public class SocietiesSlotUpgradeLayout : ISocietiesUpgradeLayout
    {
        /// <summary>
        /// Formats the maximum label from the last tier value, e.g. 5 gives "/ 5".
        /// </summary>
        private const string TxtMaxFormat = "/ {0}";
        private const string TxtLevelFormat = "Lv.{0}";
        /// <summary>
        /// Passed together with LocBack to Localized as the back button's fallback text.
        /// </summary>
        private const string TxtBack = "返回";
        private const string LocBack = "211";

        /// <summary>
        /// Arrow placed between the current fund and the fund after expansion on the confirm board;
        /// its tint matches Grey.
        /// </summary>
        private const string ArrowRich = " <color=#677B85>→</color> ";
        /// <summary>
        /// Wraps a number in red rich text. It is used for a cost the fund cannot cover and for a
        /// negative fund after expansion.
        /// </summary>
        private const string OverRichFormat = "<color=#D83A3A>{0}</color>";

        // guide positions
        private const float RowPitch = 322f;
        /// <summary>
        /// Gap between chip centres; RenderChips centres the whole strip around x = 0.
        /// </summary>
        private const float ChipPitch = 174f;              // chip elements
        private const float ChipYList = 328f;              // step 0 chip
        private const float ChipYConfirm = 186f;           // step 1 chip

        // row status chip
        private const float RowChipMinWidth = 117f;    // text: preferred + 24
        /// <summary>
        /// Width cap. FitRowChip shrinks the font once the label needs more than this width minus
        /// RowChipPadding, which is 276 of text.
        /// </summary>
        private const float RowChipMaxWidth = 300f;
        private const float RowChipPadding = 24f;
        private const float RowChipRight = 406f;           // right edge kept constant
        private const int RowChipFontSize = 28;
        /// <summary>
        /// Lowest font size FitRowChip may pick, however wide the label is.
        /// </summary>
        private const int RowChipMinFontSize = 20;

        // submit disabled look
        private const float SubmitDisabledAlpha = 0.5f;

        /// <summary>
        /// Indexed by chip tier: 0 opened, 1 next to open, 2 locked. A sprite is applied only when
        /// the array holds that index.
        /// </summary>
        private readonly Sprite[] _chipSprites;
        /// <summary>
        /// Row backgrounds: index 0 for a ready row, 1 otherwise. They are used only when at least
        /// two are given.
        /// </summary>
        private readonly Sprite[] _rowSprites;

        /// <summary>
        /// Node references filled by Bind. Any of them stays null when the prefab lacks the name,
        /// and the code that uses each one checks for null first.
        /// </summary>
        private GameObject _listBoard;
        private GameObject _confirmBoard;
        private RectTransform _chipRoot;
        private GameObject _chipTemplate;
        private RectTransform _rowRoot;
        private GameObject _rowTemplate;
        private RectTransform _back;
        private RectTransform _submit;
        private Image _submitImage;
        private Text _submitText;
        private Transform _modal;

        // display-only context
        private long _openSlots;
        private long _fund;
        private int _clubLevel;

        // display text keys
        private static string TxtOpenLabel => SocietiesReviewDefine.Localized("31786", "已開放欄位");
        private static string TxtSection => SocietiesReviewDefine.Localized("31787", "掛單欄位");
        private static string TxtRowLabel => SocietiesReviewDefine.Localized("31788", "欄位");
        private static string TxtRowTitleFormat => SocietiesReviewDefine.Localized("31789", "擴充第 {0} 格");
        private static string TxtRowReady => SocietiesReviewDefine.Localized("31790", "可擴充");
        private static string TxtRowLocked => SocietiesReviewDefine.Localized("31791", "未開放");
        private static string TxtRowFundLack => SocietiesReviewDefine.Localized("31424", "社團經費不足");
        private static string TxtRowReqFormat => SocietiesReviewDefine.Localized("31792", "社團 Lv.{0}");
        private static string TxtRowCost => SocietiesReviewDefine.Localized("31793", "所需經費");
        private static string TxtNote => SocietiesReviewDefine.Localized("31794", "擴充欄位由全體社員共用");
        private static string TxtConfirmSection => SocietiesReviewDefine.Localized("31795", "確認擴充");
        private static string TxtConfirmHead => SocietiesReviewDefine.Localized("31796", "開放掛單欄位");
        private static string TxtConfirmUnit => SocietiesReviewDefine.Localized("31797", "格");
        private static string TxtConfirmCost => SocietiesReviewDefine.Localized("31798", "本次消耗經費");
        private static string TxtConfirmFund => SocietiesReviewDefine.Localized("31799", "擴充後社團經費");
        private static string TxtConfirmNote => SocietiesReviewDefine.Localized("31700", "擴充後，全體社員皆可使用。");
        /// <summary>
        /// Same key and fallback as TxtRowTitleFormat; SubmitText fills it with the open slot count
        /// plus one.
        /// </summary>
        private static string TxtSubmitFormat => SocietiesReviewDefine.Localized("31789", "擴充第 {0} 格");
        /// <summary>
        /// Same key as TxtConfirmSection, so the confirm button and the confirm heading resolve to
        /// the same text.
        /// </summary>
        private static string TxtConfirmSubmit => SocietiesReviewDefine.Localized("31795", "確認擴充");

        /// <summary>
        /// Pools of chip and row clones. They only grow; surplus entries are hidden, not destroyed.
        /// </summary>
        private readonly List<GameObject> _chips = new List<GameObject>();
        private readonly List<GameObject> _rows = new List<GameObject>();

        public SocietiesSlotUpgradeLayout(Sprite[] chipSprites, Sprite[] rowSprites)
        {
            _chipSprites = chipSprites;
            _rowSprites = rowSprites;
        }

        /// <summary>
        /// Display-only numbers. Call this before Render, because the chip counts, row states,
        /// labels and confirm fund all read them.
        /// </summary>
        public void SetContext(long openSlots, long fund, int clubLevel)
        {
            _openSlots = openSlots;
            _fund = fund;
            _clubLevel = clubLevel;
        }

        /// <summary>
        /// Looks up each node by name once, including inactive ones, and hides both templates so
        /// only clones are visible. This must run before Render, which does nothing while the modal
        /// is unset.
        /// </summary>
        public void Bind(Transform modal)
        {
            _modal = modal;
            _listBoard = Find(modal, "SlotUpListBoard");
            _confirmBoard = Find(modal, "SlotUpConfirmBoard");
            _chipRoot = Rect(modal, "SlotUpChipRoot");
            _chipTemplate = Find(modal, "SlotUpChipTemplate");
            _rowRoot = Rect(modal, "SlotUpRowRoot");
            _rowTemplate = Find(modal, "SlotUpRowTemplate");
            _back = Rect(modal, "btn_UpgradeBack");
            _submit = Rect(modal, "btn_UpgradeSubmit");
            // The submit button's own Image; ApplySubmitLook fades it.
            _submitImage = _submit != null ? _submit.GetComponent<Image>() : null;
            _submitText = Text(modal, "txt_UpgradeSubmit");
            if (_chipTemplate != null) _chipTemplate.SetActive(false);
            if (_rowTemplate != null) _rowTemplate.SetActive(false);
        }

        /// <summary>
        /// On the confirm step with no next tier, the confirm board is shown but its figures keep
        /// whatever was last written.
        /// </summary>
        public void Render(SocietiesUpgradeSnapshot snapshot, bool confirmStep)
        {
            if (_modal == null) return;
            var rows = snapshot.Rows;
            // chip count = last tier value; open = current slots
            int max = rows.Count > 0 ? rows[rows.Count - 1].Value : (int)_openSlots;
            int open = (int)_openSlots;
            // next is the row just after NextIndex. It is null when NextIndex is -1 or when
            // NextIndex + 1 is past the list; e.g. NextIndex 0 of three rows gives rows[1].
            SocietiesUpgradeRow next = snapshot.NextIndex >= 0 && snapshot.NextIndex + 1 < rows.Count
                ? rows[snapshot.NextIndex + 1] : null;

            ApplyStaticTexts();

            // two boards, only one visible at a time
            if (_listBoard != null) _listBoard.SetActive(!confirmStep);
            if (_confirmBoard != null) _confirmBoard.SetActive(confirmStep);

            // hasNext decides whether the first unopened chip gets the add look or the lock look.
            RenderChips(open, max, next != null, confirmStep);
            PlaceButtons(confirmStep);
            // Only the Ready button state gets the full look; every other state is dimmed.
            ApplySubmitLook(snapshot.Button == SocietiesUpgradeButton.Ready);

            if (!confirmStep)
            {
                RenderList(rows, open, max);
            }
            else if (next != null)
            {
                RenderConfirm(open, next);
            }
        }

        /// <summary>Static labels of both boards.</summary>
        private void ApplyStaticTexts()
        {
            SetText(_modal, "txt_SlotUpOpenLabel", TxtOpenLabel);
            SetText(_modal, "txt_SlotUpSection", TxtSection);
            SetText(_modal, "txt_SlotUpNote", TxtNote);
            SetText(_modal, "txt_SlotUpConfirmSection", TxtConfirmSection);
            SetText(_modal, "txt_SlotUpConfirmHead", TxtConfirmHead);
            SetText(_modal, "txt_SlotUpConfirmUnit", TxtConfirmUnit);
            SetText(_modal, "txt_SlotUpConfirmCostLabel", TxtConfirmCost);
            SetText(_modal, "txt_SlotUpConfirmFundLabel", TxtConfirmFund);
            SetText(_modal, "txt_SlotUpConfirmNote", TxtConfirmNote);
            SetText(_modal, "txt_UpgradeBack", SocietiesReviewDefine.Localized(LocBack, TxtBack));
        }

        /// <summary>
        /// Tells the caller this layout always runs the list board and then the confirm board.
        /// </summary>
        public bool HasConfirmStep => true;

        /// <summary>
        /// On the confirm step this always returns the confirm label. On the list step, Maxed and
        /// NotReady give null; otherwise it returns the title for the next slot, e.g. 3 open slots
        /// give slot 4.
        /// </summary>
        public string SubmitText(SocietiesUpgradeSnapshot snapshot, bool confirmStep)
        {
            if (confirmStep) return TxtConfirmSubmit;
            if (snapshot.Button == SocietiesUpgradeButton.Maxed ||
                snapshot.Button == SocietiesUpgradeButton.NotReady) return null;
            return string.Format(TxtSubmitFormat, _openSlots + 1);
        }

        // ---- step 0: list ------------------------------------------------------------

        private void RenderList(List<SocietiesUpgradeRow> rows, int open, int max)
        {
            // Open count and max are passed in from Render, so they match the chip strip.
            SetText(_modal, "txt_SlotUpOpenNow", open.ToString());
            SetText(_modal, "txt_SlotUpOpenMax", string.Format(TxtMaxFormat, max));
            SetText(_modal, "txt_SlotUpFundLabel", SocietiesReviewDefine.Localized("31307", "社團經費"));
            SetText(_modal, "txt_SlotUpLevelLabel", SocietiesReviewDefine.Localized("658", "社團等級"));
            // Invariant culture keeps comma grouping whatever the device locale, e.g. 1234567
            // prints 1,234,567.
            SetText(_modal, "txt_SlotUpFund",
                _fund.ToString("#,0", CultureInfo.InvariantCulture));
            SetText(_modal, "txt_SlotUpLevel", string.Format(TxtLevelFormat, _clubLevel));
            RenderRows(rows);
        }

        /// <summary>
        /// Lists the rows not yet unlocked, stacked down from the template by RowPitch.
        /// </summary>
        private void RenderRows(List<SocietiesUpgradeRow> rows)
        {
            // Unlocked tiers are skipped, so the list holds only tiers still to buy, in snapshot
            // order.
            if (_rowTemplate == null || _rowRoot == null) return;
            var shown = new List<SocietiesUpgradeRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].IsUnlocked) continue;
                shown.Add(rows[i]);
            }
            // Clones of the inactive template start inactive; the loop below switches on only the
            // ones it fills.
            while (_rows.Count < shown.Count)
            {
                var row = Object.Instantiate(_rowTemplate, _rowRoot);
                row.name = "SlotUpRowTemplate_" + _rows.Count;
                _rows.Add(row);
            }
            var first = (RectTransform)_rowTemplate.transform;
            for (int i = 0; i < _rows.Count; i++)
            {
                var go = _rows[i];
                bool on = i < shown.Count;
                go.SetActive(on);
                if (!on) continue;
                ((RectTransform)go.transform).anchoredPosition = first.anchoredPosition - new Vector2(0f, i * RowPitch);
                RenderRow(go.transform, shown[i]);
            }
        }

        private void RenderRow(Transform row, SocietiesUpgradeRow data)
        {
            // A row is ready only when it is the next tier (Ready or Blocked) and the club level
            // meets its need. Fund is judged separately, so a ready row can still be short of
            // money.
            bool ready = data.IsNext && _clubLevel >= data.NeedLevel;
            bool fund = _fund >= data.Cost;
            var color = ready ? ChipNoOpen : Grey;

            var bg = row.GetComponent<Image>();
            if (bg != null && _rowSprites != null && _rowSprites.Length > 1)
                bg.sprite = _rowSprites[ready ? 0 : 1];

            // Two-digit number, e.g. 5 shows "05"; values of 100 or more print all their digits.
            string no = data.Value.ToString("00");
            SetText(row, "txt_SlotUpRowLabel", TxtRowLabel);
            SetText(row, "txt_SlotUpRowNo", no);
            SetText(row, "txt_SlotUpRowTitle", string.Format(TxtRowTitleFormat, data.Value));
            // Shows the locked status when the row is not ready; otherwise shows ready or
            // fund-lack depending on the fund check.
            SetText(row, "txt_SlotUpRowChip", !ready ? TxtRowLocked : (fund ? TxtRowReady : TxtRowFundLack));
            SetColor(row, "txt_SlotUpRowChip", color);
            // Fit the status chip to its label: width = preferred + padding, label centred.
            var chip = Find(row, "img_SlotUpRowChip");
            if (chip != null)
                chip.GetComponent<Image>().color = ready ? ChipReadyBg : ChipLockedBg;
            // Fitting runs after the status text is set, because the chip width is measured from
            // that text.
            FitRowChip(chip, Text(row, "txt_SlotUpRowChip"));
            SetText(row, "txt_SlotUpRowReq", string.Format(TxtRowReqFormat, data.NeedLevel));
            SetColor(row, "txt_SlotUpRowReq", color);
            // The check and lock icons are exclusive and follow the ready flag.
            SetActive(row, "img_SlotUpRowReqCheck", ready);
            SetActive(row, "img_SlotUpRowReqLock", !ready);
            SetText(row, "txt_SlotUpRowCostLabel", TxtRowCost);
            string cost = data.Cost.ToString("#,0", CultureInfo.InvariantCulture);
            // under-funded ready row: cost in red
            SetText(row, "txt_SlotUpRowCost", ready && !fund
                ? string.Format(OverRichFormat, cost) : cost);
        }

        /// <summary>
        /// Sizes the row chip to its label (clamped to the min/max width) and keeps its right edge fixed;
        /// the font shrinks down to the minimum size when the label would not fit the max width.
        /// </summary>
        private static void FitRowChip(GameObject chip, Text label)
        {
            if (chip == null || label == null) return;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;  // measure natural width
            label.fontSize = RowChipFontSize;
            // Measured at the full size first, so a font shrunk by an earlier render starts over.
            float pref = label.preferredWidth;
            float maxText = RowChipMaxWidth - RowChipPadding;
            if (pref > maxText)
            {
                // Scales the font by the room available, e.g. a preferred width of 345 gives
                // floor(28 × 276 / 345) = 22, then the label is measured again at that size.
                label.fontSize = Mathf.Max(RowChipMinFontSize,
                    Mathf.FloorToInt(RowChipFontSize * maxText / pref));
                pref = label.preferredWidth;
            }
            // Padding is added back and the width clamped, e.g. a 150-wide label gives 174, and a
            // 60-wide label is raised to 117.
            float w = Mathf.Clamp(pref + RowChipPadding, RowChipMinWidth, RowChipMaxWidth);
            var rt = (RectTransform)chip.transform;
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
            // Sets x to 406 minus half the width, e.g. width 200 gives 306, so x + w/2 stays at
            // 406 and a wider chip grows leftward.
            rt.anchoredPosition = new Vector2(RowChipRight - w * 0.5f, rt.anchoredPosition.y);
        }

        // ---- step 1: confirm ---------------------------------------------------------

        private void RenderConfirm(int open, SocietiesUpgradeRow next)
        {
            SetText(_modal, "txt_SlotUpConfirmFrom", open.ToString());
            SetText(_modal, "txt_SlotUpConfirmTo", next.Value.ToString());
            SetText(_modal, "txt_SlotUpConfirmCost", next.Cost.ToString("#,0", CultureInfo.InvariantCulture));
            // Negative when the fund cannot cover the cost, e.g. fund 1,000 and cost 1,500 give
            // -500, which is shown in red.
            long after = _fund - next.Cost;
            string fund = after < 0
                ? string.Format(OverRichFormat, after.ToString("#,0", CultureInfo.InvariantCulture))
                : after.ToString("#,0", CultureInfo.InvariantCulture);
            // Reads as current fund, arrow, then fund after expansion.
            SetText(_modal, "txt_SlotUpConfirmFund", _fund.ToString("#,0", CultureInfo.InvariantCulture) + ArrowRich + fund);
        }

        // ---- chips (both steps share one row) ----------------------------------------

        private void RenderChips(int open, int max, bool hasNext, bool confirmStep)
        {
            if (_chipTemplate == null || _chipRoot == null) return;
            // Only the strip's y changes between steps; its x stays as set in the prefab.
            _chipRoot.anchoredPosition = new Vector2(_chipRoot.anchoredPosition.x,
                confirmStep ? ChipYConfirm : ChipYList);
            // Grows the pool up to the chip count; a smaller max on a later render only hides the
            // surplus.
            while (_chips.Count < max)
            {
                var chip = Object.Instantiate(_chipTemplate, _chipRoot);
                chip.name = "SlotUpChipTemplate_" + _chips.Count;
                _chips.Add(chip);
            }
            for (int i = 0; i < _chips.Count; i++)
            {
                var go = _chips[i];
                bool on = i < max;
                go.SetActive(on);
                if (!on) continue;
                ((RectTransform)go.transform).anchoredPosition = new Vector2((i - (max - 1) * 0.5f) * ChipPitch, 0f);
                // Example: open 3 with a next tier makes chips 1 to 3 opened, chip 4 addable and
                // chip 5 locked. Without a next tier, chip 4 is locked too.
                int tier = i < open ? 0 : (i == open && hasNext ? 1 : 2);
                var img = go.GetComponent<Image>();
                if (img != null && _chipSprites != null && _chipSprites.Length > tier) img.sprite = _chipSprites[tier];
                SetText(go.transform, "txt_SlotUpChipNo", (i + 1).ToString("00"));
                // Only opened chips use the green number colour; the rest use Dark.
                SetColor(go.transform, "txt_SlotUpChipNo", tier == 0 ? ChipNoOpen : Dark);
                SetActive(go.transform, "img_SlotUpChipCheck", tier == 0);
                SetActive(go.transform, "img_SlotUpChipAdd", tier == 1);
                SetActive(go.transform, "img_SlotUpChipLock", tier == 2);
            }
        }

        /// <summary>
        /// Button x and width change per step; their y stays as set in the prefab.
        /// </summary>
        private void PlaceButtons(bool confirmStep)
        {
            Place(_back, confirmStep ? BackConfirm : BackList);
            Place(_submit, confirmStep ? SubmitConfirm : SubmitList);
        }

        /// <summary>
        /// xw.x carries the x position and xw.y carries the width.
        /// </summary>
        private static void Place(RectTransform rt, Vector2 xw)
        {
            if (rt == null) return;
            rt.anchoredPosition = new Vector2(xw.x, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(xw.y, rt.sizeDelta.y);
        }

        /// <summary>Ready: full alpha and dark text; otherwise half alpha and gray text.</summary>
        private void ApplySubmitLook(bool ready)
        {
            if (_submitImage != null) _submitImage.color = new Color(1f, 1f, 1f, ready ? 1f : SubmitDisabledAlpha);
            if (_submitText != null) _submitText.color = ready ? SubmitTxt : SubmitDisabledTxt;
        }

        // ---- cast helpers ------------------------------------------------------------

        private static GameObject Find(Transform root, string name)
        {
            // Walks the whole subtree, inactive nodes included, on every call and returns the
            // first name match. Clones get an index suffix, so searching for a template name still
            // finds the template itself.
            if (root == null) return null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t.gameObject;
            return null;
        }

        private static RectTransform Rect(Transform root, string name)
        {
            var go = Find(root, name);
            return go != null ? go.GetComponent<RectTransform>() : null;
        }

        private static Text Text(Transform root, string name)
        {
            var go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private static void SetText(Transform root, string name, string value)
        {
            var t = Text(root, name);
            // A null value is written as an empty string.
            if (t != null) t.text = value ?? string.Empty;
        }

        private static void SetColor(Transform root, string name, Color color)
        {
            var t = Text(root, name);
            if (t != null) t.color = color;
        }

        private static void SetActive(Transform root, string name, bool on)
        {
            var go = Find(root, name);
            // Toggles only when the state differs, so an unchanged node gets no activation call.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        /// <summary>
        /// Number colour of opened chips and text colour of ready rows.
        /// </summary>
        private static readonly Color ChipNoOpen = new Color32(55, 126, 115, 255);
        private static readonly Color Dark = new Color32(53, 53, 53, 255);
        /// <summary>
        /// Same colour as the arrow in ArrowRich; used for the text of rows that are not ready.
        /// </summary>
        private static readonly Color Grey = new Color32(0x67, 0x7B, 0x85, 255);

        // row chip backgrounds: #C7E7DA / #DFE7EA
        private static readonly Color ChipReadyBg = new Color32(199, 231, 218, 255);
        private static readonly Color ChipLockedBg = new Color32(223, 231, 234, 255);
        /// <summary>
        /// Same values as Dark.
        /// </summary>
        private static readonly Color SubmitTxt = new Color32(53, 53, 53, 255);
        private static readonly Color SubmitDisabledTxt = new Color32(0x96, 0x9E, 0xA1, 255);   // #969EA1

        // button x and width per step
        private static readonly Vector2 BackList = new Vector2(-185f, 298f);
        private static readonly Vector2 SubmitList = new Vector2(161.5f, 341f);
        private static readonly Vector2 BackConfirm = new Vector2(-170f, 288f);
        private static readonly Vector2 SubmitConfirm = new Vector2(156.5f, 311f);
    }
}
