/*
 * Shows a modal list of plan activation records. Bind finds the modal's nodes once and hides the
 * row template. Open resets the static texts, shows the modal, pushes its tap-to-close text onto
 * SocietiesCloseHintStack and asks SocietiesRefresh for data; the later SetData call filters the
 * records and lays out one row per entry. Rows and their SocietiesAwardRow helpers are pooled in
 * two parallel lists that are only ever added to, so a shorter list just hides the surplus. Close
 * hides the modal, pops the hint and clears every award row, and all node lookups are by name and
 * tolerate missing nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;

namespace Lobby
{
    // Plan activation record list. Each row uses a SocietiesAwardRow (icon frame + face).
    public class SocietiesPlanRecordWindow
    {
        private const string NodeModal = "PlanRecordModal";
        private const string NodeMask = "img_RecordMask";
        private const string NodeTitle = "txt_RecordTitle";
        private const string NodeHint = "txt_RecordHint";
        private const string NodeEmpty = "RecordEmpty";
        private const string NodeEmptyText = "txt_RecordEmpty";
        private const string NodeEmptySub = "txt_RecordEmptySub";
        private const string NodeNote = "txt_RecordNote";
        private const string NodeTapClose = "txt_RecordTapClose";
        private const string NodeRowRoot = "RecordRowRoot";
        private const string NodeRowTemplate = "RecordRowTemplate";
        private const string NodeRowTitle = "txt_RecordRowTitle";
        private const string NodeRowDesc = "txt_RecordRowDesc";
        private const string NodeRowWeek = "txt_RecordRowWeek";
        private const string NodeRowItem = "txt_RecordRowItem";
        private const string NodeRowAmount = "txt_RecordRowAmount";
        private const string NodeRowTime = "txt_RecordRowTime";
        private const string NodeClose = "btn_RecordClose";
        private const float RowGap = 16f;
        private const float ContentPadding = 30f;

        private GameObject _modal;
        private Text _title;
        private Text _hint;
        private GameObject _empty;
        private RectTransform _rowRoot;
        /// <summary>
        /// _rows and _rowAwards grow together in BuildRows, so index i in one always pairs with
        /// index i in the other.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        private readonly List<SocietiesAwardRow> _rowAwards = new List<SocietiesAwardRow>();
        private GameObject _rowTemplate;
        private SpriteAtlas _frameAtlas;
        private Sprite[] _rarityFrames;

        /// <summary>
        /// False before Bind or when the modal node was not found; SetData uses this to drop data
        /// that arrives while the window is closed.
        /// </summary>
        public bool IsOpen { get { return _modal != null && _modal.activeSelf; } }

        /// <summary>
        /// Must run before Open. If the modal node is missing, Bind stops here and every later call
        /// does nothing because _modal stays null. Both the close button and the mask are wired to
        /// Close.
        /// </summary>
        public void Bind(Transform root, SpriteAtlas frameAtlas, Sprite[] rarityFrames = null)
        {
            _frameAtlas = frameAtlas;
            _rarityFrames = rarityFrames;
            _modal = Find(root, NodeModal);
            if (_modal == null) return;
            Transform host = _modal.transform;
            _title = Text(host, NodeTitle);
            _hint = Text(host, NodeHint);
            _empty = Find(host, NodeEmpty);
            _rowTemplate = Find(host, NodeRowTemplate);
            GameObject rowRoot = Find(host, NodeRowRoot);
            _rowRoot = rowRoot != null ? rowRoot.GetComponent<RectTransform>() : null;
            BindClick(Find(host, NodeClose), Close);
            BindClick(Find(host, NodeMask), Close);
            // Template is always hidden, cloned per row.
            if (_rowTemplate != null) _rowTemplate.SetActive(false);
            // Starts hidden; Open is the only place in this class that shows it.
            _modal.SetActive(false);
        }

        public void Open()
        {
            if (_modal == null) return;
            // Texts are re-applied on every Open, and the note and empty sub-line are always
            // hidden.
            SetText(_title, TxtTitle);
            SetText(_hint, string.Format(TxtHintFormat, 4));
            Transform host = _modal.transform;
            SetActive(Find(host, NodeNote), false);
            SetText(Text(host, NodeTapClose), TxtTapClose);
            SetText(Text(host, NodeEmptyText), TxtEmpty);
            SetActive(Find(host, NodeEmptySub), false);
            // The empty state and rows from the previous open are hidden until SetData decides
            // what to show, so old rows are not visible while the refresh is pending.
            SetActive(_empty, false);
            HideRows();
            _modal.SetActive(true);
            // Register the "click blank to close" cue in the screen-level stack.
            SocietiesCloseHintStack.Push(Text(host, NodeTapClose));
            // The request goes out after the modal is active, because SetData ignores data while
            // IsOpen is false.
            SocietiesRefresh.PlanRecord();
        }

        public void Close()
        {
            if (_modal != null) _modal.SetActive(false);
            // Remove the close-cue entry even when the window is closed externally.
            if (_modal != null) SocietiesCloseHintStack.Pop(Text(_modal.transform, NodeTapClose));
            // Award faces are cleared on close while the row objects stay pooled for the next
            // open.
            for (int i = 0; i < _rowAwards.Count; i++) _rowAwards[i].Clear();
        }

        // Only activated entries are real records; entries without a level or prize are dropped.
        private static List<SocietiesPlanRecord> ActivatedOnly(List<SocietiesPlanRecord> records)
        {
            List<SocietiesPlanRecord> rows = new List<SocietiesPlanRecord>();
            // A null list yields an empty list, which SetData turns into the empty state.
            if (records == null) return rows;
            for (int i = 0; i < records.Count; i++)
            {
                SocietiesPlanRecord row = records[i];
                // Null rows and rows with a zero or negative PlanLevel or PlanPrizeID are skipped;
                // the order of the rest is kept.
                if (row != null && row.PlanLevel > 0L && row.PlanPrizeID > 0L) rows.Add(row);
            }
            return rows;
        }

        public void SetData(SocietiesPlanRecordInfo info)
        {
            if (!IsOpen || info == null) return;
            List<SocietiesPlanRecord> records = ActivatedOnly(info.Records);
            // The empty node follows the filtered count, so a reply whose records all fail the
            // filter still shows the empty state.
            SetActive(_empty, records.Count == 0);
            // lastWeek is the first raw record, taken before filtering. Only the row holding that
            // same object gets the last-week prefix, so if that record was filtered out, no row
            // gets it.
            SocietiesPlanRecord lastWeek = info.Records != null && info.Records.Count > 0 ? info.Records[0] : null;
            BuildRows(records, lastWeek);
        }

        // Clone the disabled template per row; each row holds a SocietiesAwardRow.
        private void BuildRows(List<SocietiesPlanRecord> data, SocietiesPlanRecord lastWeek)
        {
            // Without a template or row root nothing is laid out, though the empty state set by
            // SetData still applies.
            if (_rowTemplate == null || _rowRoot == null) return;
            // Build rows up to data count; hide the surplus ones left from a longer list.
            while (_rows.Count < data.Count)
            {
                GameObject row = UnityEngine.Object.Instantiate(_rowTemplate, _rowRoot);
                // Clones are named RecordRowTemplate_0, _1 and so on. Lookups inside a row search
                // only that clone, so the clones sharing child names does not matter.
                row.name = string.Format("{0}_{1}", NodeRowTemplate, _rows.Count);
                _rows.Add(row);
                SocietiesAwardRow award = new SocietiesAwardRow();
                // Each award helper is set up once at creation with the atlas and rarity frames
                // passed to Bind.
                award.Bind(row.transform, _frameAtlas);
                award.SetRarityFrames(_rarityFrames);
                award.UseHexShardIcon();
                _rowAwards.Add(award);
            }
            // Stack the rows manually with the gap.
            float rowHeight = ((RectTransform)_rowTemplate.transform).sizeDelta.y;
            for (int i = 0; i < _rows.Count; i++)
            {
                GameObject row = _rows[i];
                bool visible = i < data.Count;
                row.SetActive(visible);
                if (!visible) continue;
                ((RectTransform)row.transform).anchoredPosition =
                    new Vector2(0f, -ContentPadding - i * (rowHeight + RowGap));
                SocietiesPlanRecord entry = data[i];
                Transform paint = row.transform;
                SetText(Text(paint, NodeRowWeek), WeekLabel(entry.PlanActivateTime, ReferenceEquals(entry, lastWeek)));
                SetText(Text(paint, NodeRowTitle), RowTitle(entry));
                // The award face shows the prize; the desc line keeps only its prefix then.
                List<SocietiesAwardInfo> awards = SocietiesPlanDefine.AwardsOf(entry.PlanPrizeID);
                // Show reports whether an award face is displayed. The code then reads awards[0],
                // so it relies on Show returning true only for a non-empty list.
                bool hasAward = _rowAwards[i].Show(awards);
                Text rowDesc = Text(paint, NodeRowDesc);
                if (rowDesc != null)
                    Utility.LegacyTextSingleLine.Set(rowDesc, RowDesc(entry, hasAward), RowDescMinFontSize);
                SocietiesAwardInfo first = hasAward ? awards[0] : null;
                SetText(Text(paint, NodeRowItem), first != null
                    ? SocietiesAwardInfo.ItemName(first.PrizeType, first.TargetID) : string.Empty);
                SetText(Text(paint, NodeRowAmount), first != null
                    ? string.Format(AmountFormat, first.Amount.ToString("N0", CultureInfo.InvariantCulture)) : string.Empty);
                string activateTime = SocietiesTimeText.ToDateTimeText(entry.PlanActivateTime);
                // An empty time text leaves the row's time line blank instead of showing the bare
                // format.
                SetText(Text(paint, NodeRowTime), string.IsNullOrEmpty(activateTime)
                    ? string.Empty : string.Format(TxtTimeFormat, activateTime));
            }
            // Grow the content to fit the rows.
            int visibleCount = data.Count;
            float contentHeight = visibleCount > 0
                ? visibleCount * rowHeight + (visibleCount - 1) * RowGap + ContentPadding * 2f : 0f;
            _rowRoot.sizeDelta = new Vector2(_rowRoot.sizeDelta.x, contentHeight);
            // The content's vertical offset is reset to 0 on each build.
            _rowRoot.anchoredPosition = new Vector2(_rowRoot.anchoredPosition.x, 0f);
        }

        private void HideRows()
        {
            // Only deactivates the rows; award faces are left as they are until Close clears them.
            for (int i = 0; i < _rows.Count; i++) _rows[i].SetActive(false);
        }

        // Monday-start week containing the activation time.
        private static string WeekLabel(long activateMs, bool isLastWeek)
        {
            // A zero or negative time yields an empty label.
            if (activateMs <= 0L) return string.Empty;
            // The millisecond timestamp is converted to device local time before the date is
            // taken, so week boundaries follow the local calendar.
            System.DateTimeOffset time = System.DateTimeOffset.FromUnixTimeMilliseconds(activateMs).ToLocalTime();
            System.DateTime day = time.Date;
            int offset = ((int)day.DayOfWeek + 6) % 7; // Monday=0 ... Sunday=6
            // Example: a Wednesday gives offset (3 + 6) % 7 = 2, so start is the Monday two days
            // earlier and the range ends six days after start, on Sunday.
            System.DateTime start = day.AddDays(-offset);
            // The M/d pattern is formatted with the current culture; the last-week prefix, when
            // used, is joined with one space.
            string range = string.Format("{0:M/d}～{1:M/d}", start, start.AddDays(6));
            return isLastWeek ? TxtLastWeek + " " + range : range;
        }

        // Black title: activator + plan name.
        private static string RowTitle(SocietiesPlanRecord row)
        {
            string plan = SocietiesPlanDefine.DisplayName(row.PlanLevel);
            // Without an activator name the title falls back to the plan name alone.
            return string.IsNullOrEmpty(row.PlanActivatorName)
                ? plan
                : string.Format(TxtRowTitleFormat, row.PlanActivatorName, plan);
        }

        // Black per-member reward line (award face shows the item art + amount).
        private static string RowDesc(SocietiesPlanRecord row, bool hasAward)
        {
            if (hasAward)
                return string.Format(TxtRowDescFormat, string.Empty).TrimEnd();
            string award = SocietiesPlanDefine.AwardText(row.PlanPrizeID);
            // Otherwise the prize text is used, and an empty prize text blanks the line rather
            // than showing a bare prefix.
            return string.IsNullOrEmpty(award) ? string.Empty : string.Format(TxtRowDescFormat, award);
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;
            // Searches the whole subtree, including inactive objects and the root, and returns the
            // first name match in GetComponentsInChildren order. Each call walks the full tree.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i].name == name) return all[i].gameObject;
            return null;
        }

        private static Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null) return;
            Utility.UI.ClickEventWithSound click = go.GetComponent<Utility.UI.ClickEventWithSound>();
            // Reuses an existing click component or adds one. The handler is assigned, not added,
            // so binding again replaces the earlier call.
            if (click == null) click = go.AddComponent<Utility.UI.ClickEventWithSound>();
            click.SoundType = Utility.UI.SoundType.Cancel;
            click.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null) target.SetActive(active);
        }

        /// <summary>
        /// Each text property calls SocietiesPlanDefine.Localized with a key and a fallback on
        /// every read; nothing is cached here.
        /// </summary>
        private static string TxtTitle { get { return SocietiesPlanDefine.Localized("31429", "計畫發放紀錄"); } }
        private static string TxtHintFormat { get { return SocietiesPlanDefine.Localized("31430", "顯示近 {0} 週的計畫紀錄"); } }
        private static string TxtRowTitleFormat { get { return SocietiesPlanDefine.Localized("31431", "{0} 啟用「{1}」"); } }
        private static string TxtRowDescFormat { get { return SocietiesPlanDefine.Localized("31432", "每位社員獲得 {0}"); } }
        private static string TxtEmpty { get { return SocietiesPlanDefine.Localized("31434", "尚無發放紀錄"); } }
        private static string TxtLastWeek { get { return SocietiesPlanDefine.Localized("31076", "上週"); } }
        private static string TxtTapClose { get { return SocietiesPlanDefine.Localized("825", "點擊空白處關閉"); } }
        private static string TxtTimeFormat { get { return SocietiesPlanDefine.Localized("31459", "{0} 啟用"); } }
        private const string AmountFormat = "x{0}";
        // Shrink the desc line instead of clipping it.
        private const int RowDescMinFontSize = 22;
    }
}
