/*
 * Builds a scrollable reward-preview popup from a SocietiesRewardPreviewData. The static Open asks
 * LobbyCreate to clone the canvas, finds it through LobbyServiceLocator and calls Show. Show fills
 * the texts, releases every pooled object, rebuilds the current-award card, the summary card and
 * each section, forces a layout pass and then sizes the viewport to the content. Sections become
 * headers plus full-width rows, or one horizontal tile row. Every award cell passes through
 * AddCell, which tracks any glow tween so Clear, HideCanvas and OnDestroy can kill it. The static
 * IsOpened flag follows ShowCanvas and HideCanvas, which lets CloseIfOpened and the lobby and
 * societies close events shut the popup.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Other;
using Utility.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Sprite = UnityEngine.Sprite;


namespace Lobby
{
    /// <summary>
    /// The class listens for lobby and societies events so that outside close requests hide the
    /// popup. Most layout numbers are serialized fields, so the defaults written here can be
    /// overridden in the Inspector.
    /// </summary>
    public class CanvasSocietiesRewardPreview : BaseUIController, IEventListener<LobbyEvent>, IEventListener<SocietiesEvent>
    {
        /// <summary>
        /// Node paths below go to Select or Transform.Find. A path with a slash addresses a nested
        /// child relative to the transform being searched.
        /// </summary>
        private const string NodeTitle = "txt_Title";
        private const string NodeSubTitle = "txt_SubTitle";
        private const string NodeFooter = "txt_Footer";
        private const string NodeMask = "img_Mask";
        private const string NodeClose = "btn_Close";
        private const string NodeScroll = "MainScroll";
        private const string NodeContent = "MainContent";
        private const string NodeHeaderTemplate = "HeaderTemplate";
        private const string NodeRowTemplate = "RowTemplate";
        private const string NodeCellTemplate = "ItemCellTemplate";
        private const string NodeRowLabel = "txt_RowLabel";
        private const string NodeGrid = "Grid";
        private const string NodeFooterSub = "txt_FooterSub";
        private const string NodeHintClose = "txt_CloseHint";
        private const string NodeCurrent = "CurrentCard";
        private const string NodeCurrentGrid = "CurrentGrid";
        private const string NodeHeaderText = "txt_Header";
        private const string NodeHeaderNote = "txt_HeaderNote";
        private const string NodeMedal = "img_Medal";
        private const string NodeRangeTag = "img_RangeTag";
        private const string NodeGradeTag = "img_GradeTag";
        private const string NodeBadge = "txt_Badge";
        private const string NodeRowTitle = "TitleBox/txt_RowTitle";
        private const string NodeRowSub = "TitleBox/txt_RowSub";
        private const string NodeRowValue = "txt_RowValue";
        private const string NodeMineHint = "txt_MineHint";
        private const string NodeCardRect = "img_Card";
        private const string NodeSummary = "EvalSummaryCard";
        private const string NodeTileRowTemplate = "TileRowTemplate";
        private const string NodeTileTemplate = "TileTemplate";
        private const string NodeCellSlot = "CellSlot";
        private const string NodeTileMine = "img_TileMine";
        private const string NodeTileLabel = "txt_TileLabel";
        private const string NodeTileValue = "txt_TileValue";
        private const string NodeTileTag = "img_TileTag";
        private const string NodeMineTag = "img_TileTag/txt_MineTag";
        private const string NodeGradeBox = "GradeBox";
        private const string NodeBonusBox = "BonusBox";
        private const string NodeTotalBox = "TotalBox";
        private const string NodeTotalGrid = "TotalGrid";
        private const string NodeSumHead = "txt_SumHead";
        private const string NodeSumEmpty = "txt_SumEmpty";
        private const string NodePlus = "txt_Plus";
        private const string NodeEqual = "txt_Equal";
        private const string NodeHeaderLine = "img_HeaderLine";
        private const string NodeTileBar = "img_TileBar";
        private const string NodeTileFill = "img_TileBar/img_Fill";
        /// <summary>
        /// These names are given only to freshly instantiated pooled clones. Reused clones keep the
        /// name they got when they were created.
        /// </summary>
        private const string TileRowName = "TileRow";
        private const string TileName = "Tile";
        /// <summary>
        /// The uniform scale set on each TotalGrid cell when the total has two or more awards. It
        /// replaces the template scale that AddCell applied; it does not multiply it.
        /// </summary>
        private const float TotalCellScale = 0.8f;

        /// <summary>
        /// Rank-style rows (Medal, Range) pick from _rankRowSprites and all other rows from
        /// _evalRowSprites. An index past the array end or a null entry leaves the sprite that
        /// AddRow just reset from the template.
        /// </summary>
        [SerializeField] private Sprite[] _rankRowSprites;
        [SerializeField] private Sprite[] _evalRowSprites;
        /// <summary>
        /// Overrides the tier sprite, but only for Bonus rows that are not the player's own.
        /// </summary>
        [SerializeField] private Sprite _bonusRowSprite;
        /// <summary>
        /// The medal sprite index is Rank - 1, so the array length caps which ranks get a medal.
        /// With three sprites, for example, rank 4 falls back to the range tag.
        /// </summary>
        [SerializeField] private Sprite[] _medalSprites;
        // 列數列底圖依名次：0 一名，1 二名，2 本社，3 其他
        private const int RowSpriteMine = 2;
        private const int RowSpriteNormal = 3;
        private const string HeaderName = "Header";
        private const string RowName = "Row";
        private const string CellName = "Cell";

        /// <summary>
        /// Label colour for the own-society tile versus every other tile.
        /// </summary>
        [SerializeField] private Color _tileLabelMineColor = new Color32(0x33, 0x7E, 0x95, 0xFF);
        [SerializeField] private Color _tileLabelColor = new Color32(0x35, 0x35, 0x35, 0xFF);
        /// <summary>
        /// Grade-style tiles use _gradeLabelSize. Every other tile style uses _bonusLabelSize.
        /// </summary>
        [SerializeField] private int _gradeLabelSize = 36;
        [SerializeField] private int _bonusLabelSize = 31;
        /// <summary>
        /// Horizontal inset of a tile row. The bonus inset is used when any row in the section has
        /// Bonus style; otherwise the grade inset applies.
        /// </summary>
        [SerializeField] private float _gradeRowInset = 13f;
        [SerializeField] private float _bonusRowInset = 75f;
        /// <summary>
        /// Gap between the header label's right edge and the start of the divider line. It is used
        /// only when the header has no SocietiesSectionHeader component.
        /// </summary>
        [SerializeField] private float _headerLineGap = 18f;

        /// <summary>
        /// The top tint is used when a row's Badge equals GradeTop; every other grade tag gets the
        /// normal tint.
        /// </summary>
        [SerializeField] private Color _gradeTagTop = new Color32(0xFF, 0xF1, 0xC4, 0xFF);
        [SerializeField] private Color _gradeTagNormal = Color.white;
        // 評等列兩種規格：區間底圖較高，其餘較矮
        [SerializeField] private float _rankRowHeight = 150f;
        /// <summary>
        /// These heights are assigned before FitRowToGrid runs. FitRowToGrid can raise them for
        /// multi-line grids but never lowers them.
        /// </summary>
        [SerializeField] private float _evalRowHeight = 120f;
        // 底圖左方的掛飾與等級名留空：格子起點落在掛飾之後
        [SerializeField] private float _rankGridX = 270f;
        /// <summary>
        /// Only Grid's x is changed; its y keeps the value from the template.
        /// </summary>
        [SerializeField] private float _evalGridX = 440f;
        private const bool HighTierGlow = false;
        /// <summary>
        /// Passed to SocietiesAwardCellView.Fill for every cell that is filled.
        /// </summary>
        [SerializeField] private UnityEngine.U2D.SpriteAtlas _frameAtlas;

        private UnityEngine.UI.Text _title;
        private UnityEngine.UI.Text _subTitle;
        private UnityEngine.UI.Text _footer;
        private UnityEngine.UI.Text _footerSub;
        /// <summary>
        /// The tip is kept apart from the footer text so ShowFooterTip reads the latest data. A
        /// null tip is stored as empty, so one emptiness check covers both cases.
        /// </summary>
        private string _footerTip = string.Empty;
        private UnityEngine.GameObject _current;
        private UnityEngine.UI.ScrollRect _scroll;
        private UnityEngine.RectTransform _content;
        private UnityEngine.GameObject _headerTemplate;
        /// <summary>
        /// Build also requires _rowTemplate: without it no section is built, tile sections
        /// included.
        /// </summary>
        private UnityEngine.GameObject _rowTemplate;
        private UnityEngine.GameObject _cellTemplate;
        private UnityEngine.GameObject _summary;
        private UnityEngine.GameObject _tileRowTemplate;
        private UnityEngine.GameObject _tileTemplate;

        // 內容不滿可視區時收合可視區貼齊卡框（類比刷新紀錄）
        private UnityEngine.RectTransform _cardRect;
        private UnityEngine.RectTransform _scrollRect;
        /// <summary>
        /// Base sizes are captured once in InitializeUI. Every Show therefore resizes from the
        /// authored size and not from the previous result.
        /// </summary>
        private float _cardBaseHeight;
        private float _scrollBaseHeight;
        private float _scrollBaseY;
        // 無副標題時可視區往上延伸的高度
        private const float SubTitleSpace = 56f;

        // 稱號分頁：加成置中 → 固定位置
        private UnityEngine.RectTransform _gradeBoxRect;
        /// <summary>
        /// Authored GradeBox position. ApplySummary restores it when a bonus is present; otherwise
        /// it zeroes only the x.
        /// </summary>
        private Vector2 _gradeBoxBasePos;
        /// <summary>
        /// Reapplied to every acquired row before ApplyRowStyle, so a reused row does not keep the
        /// tier or bonus sprite from its last use.
        /// </summary>
        private UnityEngine.Sprite _rowTemplateSprite;

        /// <summary>
        /// Message ids are paired with fallback strings and resolved through
        /// SocietiesBossDefine.Msg.
        /// </summary>
        private const int MsgRulesTitle = 31542;
        private const string TxtRulesTitle = "領獎規則";
        /// <summary>
        /// Compared with a row's Badge to pick the grade order and the grade tag tint.
        /// </summary>
        private const string GradeTop = "S";
        private const string GradeSecond = "A";
        private const int MsgCloseHint = 825;
        private const int MsgMineTag = 31517;
        private const string TxtMineTag = "本社";
        private const string TxtCloseHint = "點擊空白處關閉";

        /// <summary>
        /// One pool per kind of cloned object. Clear releases them all together, so each Show
        /// starts every pool from index 0.
        /// </summary>
        private readonly Pool _headerPool = new();
        private readonly Pool _rowPool = new();
        private readonly Pool _tileRowPool = new();
        private readonly Pool _tilePool = new();
        private readonly Pool _cellPool = new();
        /// <summary>
        /// Holds the glow tweens returned by cell fills until KillGlow stops them and empties the
        /// list.
        /// </summary>
        private readonly List<Tween> _glowTweens = new();

        /// <summary>
        /// Set in ShowCanvas and cleared in HideCanvas and OnDestroy. It is static, so every
        /// instance shares it.
        /// </summary>
        public static bool IsOpened { get; private set; }

        /// <summary>
        /// Null data is ignored. Otherwise the canvas is cloned through LobbyCreate, and the
        /// callback fetches it from LobbyServiceLocator; nothing is shown if that lookup returns
        /// null.
        /// </summary>
        public static void Open(SocietiesRewardPreviewData data)
        {
            if (data == null)
                return;

            LobbyCreate.Inst.CloneSocietiesRewardPreview(() =>
            {
                CanvasSocietiesRewardPreview canvas = LobbyServiceLocator.Inst.GetService<CanvasSocietiesRewardPreview>();
                if (canvas != null)
                    canvas.Show(data);
            });
        }

        /// <summary>
        /// Does nothing unless IsOpened is set. The null-conditional covers a service lookup that
        /// returns null.
        /// </summary>
        public static void CloseIfOpened()
        {
            if (!IsOpened)
                return;

            LobbyServiceLocator.Inst.GetService<CanvasSocietiesRewardPreview>()?.HideCanvas();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            // Only CloseCurrentWindow reacts; every other lobby event is ignored.
            if (events.Type == LobbyEventType.CloseCurrentWindow)
                HideCanvas();
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            // CloseInfo and CloseRank both hide the popup. Other societies events fall through the
            // switch untouched.
            switch (events.Type)
            {
                case SocietiesEventType.CloseInfo:
                case SocietiesEventType.CloseRank:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            // The close hint Text is pushed onto SocietiesCloseHintStack here, and HideCanvas pops
            // the same Text, so shows and hides stay paired on that stack.
            base.ShowCanvas();
            IsOpened = true;
            SocietiesCloseHintStack.Push(Select(NodeHintClose)?.GetComponent<Text>());
        }

        public override void HideCanvas()
        {
            // Glow tweens are killed before the base hide so they stop together with their cells.
            KillGlow();
            base.HideCanvas();
            IsOpened = false;
            SocietiesCloseHintStack.Pop(Select(NodeHintClose)?.GetComponent<Text>());
        }

        /// <summary>
        /// Every node is looked up once here and the base sizes are recorded. Templates are then
        /// deactivated so only clones, which Acquire activates, ever show.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _title = Select(NodeTitle)?.GetComponent<Text>();
            _subTitle = Select(NodeSubTitle)?.GetComponent<Text>();
            _footer = Select(NodeFooter)?.GetComponent<Text>();
            _footerSub = Select(NodeFooterSub)?.GetComponent<Text>();
            _current = Select(NodeCurrent);
            _scroll = Select(NodeScroll)?.GetComponent<ScrollRect>();
            _content = Select(NodeContent)?.GetComponent<RectTransform>();
            _headerTemplate = Select(NodeHeaderTemplate);
            _rowTemplate = Select(NodeRowTemplate);
            _cellTemplate = Select(NodeCellTemplate);
            _summary = Select(NodeSummary);
            _tileRowTemplate = Select(NodeTileRowTemplate);
            _tileTemplate = Select(NodeTileTemplate);

            _cardRect = Select(NodeCardRect)?.GetComponent<RectTransform>();
            _scrollRect = _scroll != null ? _scroll.GetComponent<RectTransform>() : null;
            // Base sizes are read only when their nodes exist. FitHeight returns early in those
            // same cases, so the zero defaults are never used.
            if (_cardRect != null) _cardBaseHeight = _cardRect.sizeDelta.y;
            if (_scrollRect != null)
            {
                _scrollBaseHeight = _scrollRect.sizeDelta.y;
                _scrollBaseY = _scrollRect.anchoredPosition.y;
            }

            // GradeBox is looked up as a direct child of the summary card.
            _gradeBoxRect = _summary != null ? _summary.transform.Find(NodeGradeBox) as RectTransform : null;
            if (_gradeBoxRect != null) _gradeBoxBasePos = _gradeBoxRect.anchoredPosition;

            if (_headerTemplate != null)
                _headerTemplate.SetActive(false);
            if (_rowTemplate != null)
                _rowTemplate.SetActive(false);
            // The row template's sprite is read once here. Style changes made later to clones
            // cannot affect this stored value.
            _rowTemplateSprite = _rowTemplate != null ? _rowTemplate.GetComponent<Image>()?.sprite : null;
            if (_cellTemplate != null)
                _cellTemplate.SetActive(false);
            if (_tileRowTemplate != null)
                _tileRowTemplate.SetActive(false);
            if (_tileTemplate != null)
                _tileTemplate.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The close button and the background mask both hide the popup with the cancel sound.
            BindClick(Select(NodeClose), HideCanvas, SoundType.Cancel);
            BindClick(Select(NodeMask), HideCanvas, SoundType.Cancel);
            // The footer click is always bound. Show turns off raycastTarget when there is no tip,
            // and ShowFooterTip also returns on an empty tip.
            if (_footer != null)
                BindClick(_footer.gameObject, ShowFooterTip, SoundType.ButtonClick);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<SocietiesEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<SocietiesEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The canvas starts hidden once initialization is done, which also leaves IsOpened
            // false.
            HideCanvas();
        }

        protected override void OnDestroy()
        {
            KillGlow();
            // Clearing the flag keeps the static IsOpened from reporting a destroyed canvas as
            // open.
            IsOpened = false;
            base.OnDestroy();
        }

        /// <summary>
        /// The order of steps matters. Texts come first so FitHeight can read the subtitle. Clear
        /// runs before rebuilding so pools restart. The forced layout rebuild gives _content its
        /// real height before FitHeight measures it.
        /// </summary>
        private void Show(SocietiesRewardPreviewData data)
        {
            if (_title != null)
                _title.text = data.Title;
            if (_subTitle != null)
                _subTitle.text = data.SubTitle;
            if (_footer != null)
            {
                // 有規則詞條 → 註腳本身即是入口
                _footer.text = data.Footer;
                // Turning off raycastTarget stops the footer Text from catching clicks when there
                // is no tip to show.
                _footer.raycastTarget = !string.IsNullOrEmpty(data.FooterTip);
            }
            _footerTip = data.FooterTip ?? string.Empty;
            if (_footerSub != null)
                _footerSub.text = data.FooterSub;
            Text hint = Select(NodeHintClose)?.GetComponent<Text>();
            // The close hint is re-resolved on each Show, using the fallback text when the message
            // id yields none.
            if (hint != null)
                hint.text = SocietiesBossDefine.Msg(MsgCloseHint, TxtCloseHint);

            Clear();
            ApplyCurrent(data.Current);
            // ApplySummary runs before Build so its header is acquired first and then moved in
            // front of the summary card; section content is appended after it.
            ApplySummary(data.Summary);
            Build(data.Sections);

            if (_content != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            FitHeight(data.FitHeight);

            if (_scroll != null)
                _scroll.verticalNormalizedPosition = 1f;
            ShowCanvas();
        }

        // 註腳被點即開規則小視窗
        private void ShowFooterTip()
        {
            // A blank tip does nothing, which covers a footer click that arrives while raycasting
            // is still on.
            if (string.IsNullOrEmpty(_footerTip))
                return;
            CanvasSocietiesTip.ShowInfo(SocietiesBossDefine.Msg(MsgRulesTitle, TxtRulesTitle), _footerTip, true);
        }

        /// <summary>
        /// Each non-null section may get a header with its note. Then it becomes either one tile
        /// row for all its rows, or one full-width row per non-null row. Rows is read with Count in
        /// the row branch, so it is expected to be non-null there.
        /// </summary>
        private void Build(List<SocietiesRewardPreviewSection> sections)
        {
            if (_content == null || _rowTemplate == null || sections == null)
                return;

            for (int i = 0; i < sections.Count; i++)
            {
                SocietiesRewardPreviewSection section = sections[i];
                if (section == null)
                    continue;

                if (!string.IsNullOrEmpty(section.Header))
                    AddHeader(section.Header, section.Note);

                if (section.AsTiles)
                {
                    AddTileRow(section.Rows);
                    continue;
                }

                for (int rowIndex = 0; rowIndex < section.Rows.Count; rowIndex++)
                {
                    if (section.Rows[rowIndex] != null)
                        AddRow(section.Rows[rowIndex]);
                }
            }
        }

        /// <summary>
        /// Returns null only when there is no header template. An empty note hides the note node
        /// through SetChildText. A SocietiesSectionHeader component, when present, handles its own
        /// layout.
        /// </summary>
        private GameObject AddHeader(string text, string note)
        {
            if (_headerTemplate == null)
                return null;

            GameObject go = Acquire(_headerPool, _headerTemplate, _content, HeaderName);
            Transform tr = go.transform;
            SetChildText(tr, NodeHeaderText, text);
            SetChildText(tr, NodeHeaderNote, note);

            SocietiesSectionHeader header = go.GetComponent<SocietiesSectionHeader>();
            if (header != null)
            {
                header.Relayout();
                return go;
            }

            // 舊 prefab：沒有 Relayout 就補發線接在標題後
            Text label = tr.Find(NodeHeaderText)?.GetComponent<Text>();
            RectTransform line = tr.Find(NodeHeaderLine) as RectTransform;
            if (label != null && line != null)
            {
                // Example: label x 20, preferred width 100 and gap 18 put the line's left edge at
                // 138.
                float left = label.rectTransform.anchoredPosition.x + label.preferredWidth + _headerLineGap;
                line.offsetMin = new Vector2(left, line.offsetMin.y);
            }
            return go;
        }

        /// <summary>
        /// A null current hides the card. Awards are appended to CurrentGrid without clearing it
        /// first, because Clear has already deactivated every pooled cell and rewound the cell
        /// pool.
        /// </summary>
        private void ApplyCurrent(SocietiesRewardPreviewCurrent current)
        {
            if (_current == null)
                return;

            _current.SetActive(current != null);
            if (current == null)
                return;

            Transform tr = _current.transform;
            SetChildText(tr, "txt_CurrentHead", current.Head);
            SetChildText(tr, "txt_CurrentLine1", current.Line1);
            SetChildText(tr, "txt_CurrentLine2", current.Line2);
            SetChildText(tr, "txt_CurrentLine3", current.Line3);

            Transform grid = tr.Find(NodeCurrentGrid);
            if (grid == null)
                return;

            for (int i = 0; i < current.Awards.Count; i++)
                AddCell(grid, current.Awards[i]);
        }

        /// <summary>
        /// The summary head is shown as a normal section header in _content. txt_SumHead is
        /// blanked, which hides it.
        /// </summary>
        private void ApplySummary(SocietiesRewardPreviewSummary summary)
        {
            if (_summary == null)
                return;

            _summary.SetActive(summary != null);
            if (summary == null)
                return;

            Transform tr = _summary.transform;
            SetChildText(tr, NodeSumHead, string.Empty);
            GameObject head = AddHeader(summary.Head, string.Empty);
            if (head != null)
                head.transform.SetSiblingIndex(tr.GetSiblingIndex());

            // A non-empty EmptyText means there is nothing to list. Only the empty message stays
            // visible, and the grade, plus, equal, bonus and total nodes are all hidden.
            bool empty = !string.IsNullOrEmpty(summary.EmptyText);
            SetChildActive(tr, NodeSumEmpty, empty);
            SetChildActive(tr, NodeGradeBox, !empty);
            if (empty)
            {
                SetChildText(tr, NodeSumEmpty, summary.EmptyText);
                SetChildActive(tr, NodePlus, false);
                SetChildActive(tr, NodeEqual, false);
                SetChildActive(tr, NodeBonusBox, false);
                SetChildActive(tr, NodeTotalBox, false);
                return;
            }

            // 加成區塊會隱藏：評等區固定置中，避免卡框內出現偏左的空洞
            bool hasBonus = summary.BonusAwards.Count > 0;
            if (_gradeBoxRect != null)
                _gradeBoxRect.anchoredPosition = hasBonus ? _gradeBoxBasePos : new Vector2(0f, _gradeBoxBasePos.y);

            Transform grade = tr.Find(NodeGradeBox);
            if (grade != null)
            {
                SetChildText(grade, "txt_GradeLabel", summary.GradeLabel);
                // Only the first GradeAwards entry is shown, as a cell; the value text is blanked.
                FillAmountSlot(grade, "txt_GradeValue", summary.GradeAwards);
            }

            SetChildActive(tr, NodePlus, hasBonus);
            SetChildActive(tr, NodeEqual, hasBonus);
            SetChildActive(tr, NodeBonusBox, hasBonus);
            SetChildActive(tr, NodeTotalBox, hasBonus);
            if (!hasBonus)
                return;

            Transform bonus = tr.Find(NodeBonusBox);
            if (bonus != null)
            {
                SetChildText(bonus, "txt_BonusLabel", summary.BonusLabel);
                FillAmountSlot(bonus, "txt_BonusValue", summary.BonusAwards);
            }

            Transform total = tr.Find(NodeTotalBox);
            if (total == null)
                return;

            SetChildText(total, "txt_TotalLabel", summary.TotalLabel);
            // 總計後文可多格：最多一格沿用單格槽，兩格以上縮格排進 TotalGrid
            bool singleTotal = summary.TotalAwards.Count <= 1;
            SetChildActive(total, NodeCellSlot, singleTotal);
            SetChildActive(total, NodeTotalGrid, !singleTotal);
            if (singleTotal)
            {
                // fullAmount true is passed through to the cell fill only for total awards.
                FillAmountSlot(total, "txt_TotalValue", summary.TotalAwards, true);
                return;
            }
            // The value text is cleared so that only the grid of cells shows.
            SetChildText(total, "txt_TotalValue", string.Empty);
            Transform totalGrid = total.Find(NodeTotalGrid);
            if (totalGrid == null)
                return;
            for (int i = 0; i < summary.TotalAwards.Count; i++)
            {
                GameObject cell = AddCell(totalGrid, summary.TotalAwards[i], true);
                if (cell != null)
                    cell.transform.localScale = Vector3.one * TotalCellScale;
            }
        }

        // 獎項槽：取第一格獎項放進 CellSlot
        private void FillAmountSlot(Transform box, string valueNode, List<SocietiesAwardInfo> awards, bool fullAmount = false)
        {
            SocietiesAwardInfo award = awards != null && awards.Count > 0 ? awards[0] : null;
            SetChildText(box, valueNode, string.Empty);
            Transform slot = box.Find(NodeCellSlot);
            if (slot == null || award == null)
                return;
            AddSlotCell(slot, award, fullAmount);
        }

        /// <summary>
        /// Lays out all rows of one section as evenly spaced tiles across the content width. A bar
        /// behind the tiles fills up to the own-society tile.
        /// </summary>
        private void AddTileRow(List<SocietiesRewardPreviewRow> rows)
        {
            if (_tileRowTemplate == null || _tileTemplate == null || rows == null)
                return;

            // A fresh tile-row clone destroys its embedded TileTemplate copy, so only pooled tiles
            // remain inside it.
            GameObject go = Acquire(_tileRowPool, _tileRowTemplate, _content, TileRowName, created =>
            {
                Transform tile = created.transform.Find(NodeTileTemplate);
                if (tile != null)
                    Object.Destroy(tile.gameObject);
            });
            // 兩端依類型內縮（Inspector 可調）；Bar 跟著內縮、間距平分可用寬度
            float rowInset = rows.Exists(r => r != null && r.Style == SocietiesRewardPreviewRowStyle.Bonus)
                ? _bonusRowInset : _gradeRowInset;
            int tileCount = rows.Count;
            HorizontalLayoutGroup tileGroup = go.GetComponent<HorizontalLayoutGroup>();
            RectTransform tileProto = _tileTemplate.transform as RectTransform;
            if (tileGroup != null && tileProto != null)
            {
                RectOffset padding = tileGroup.padding;
                int edge = Mathf.RoundToInt(rowInset);
                tileGroup.padding = new RectOffset(edge, edge, padding.top, padding.bottom);
                // Example: content width 1000, inset 13, tile width 200 and 4 tiles give available
                // = 1000 - 26 - 800 = 174 and spacing 58. A single tile gets spacing 0. Spacing
                // turns negative when the tiles are wider than the content.
                float available = _content.rect.width - rowInset * 2f - tileProto.sizeDelta.x * tileCount;
                tileGroup.spacing = tileCount > 1 ? available / (tileCount - 1) : 0f;
            }
            RectTransform barBg = go.transform.Find(NodeTileBar) as RectTransform;
            if (barBg != null)
            {
                barBg.offsetMin = new Vector2(rowInset, barBg.offsetMin.y);
                barBg.offsetMax = new Vector2(-rowInset, barBg.offsetMax.y);
            }
            // FindIndex returns -1 when no row is the player's own.
            int mineIndex = rows.FindIndex(r => r != null && r.IsMine);
            RectTransform barFill = go.transform.Find(NodeTileFill) as RectTransform;
            if (barFill != null)
                barFill.anchorMax = new Vector2(tileCount > 1 && mineIndex > 0 ? (float)mineIndex / (tileCount - 1) : 0f, barFill.anchorMax.y);
            // Null rows are skipped here but still counted in tileCount. The spacing and fill
            // computed above therefore leave room for them.
            for (int i = 0; i < tileCount; i++)
            {
                if (rows[i] != null)
                    AddTile(go.transform, rows[i]);
            }
        }

        /// <summary>
        /// The own marker and tag show only when IsMine is set. The label is the row's Badge, and
        /// only the first award becomes a cell. Awards.Count is read directly, so Awards is
        /// expected to be non-null.
        /// </summary>
        private void AddTile(Transform parent, SocietiesRewardPreviewRow data)
        {
            Transform tr = Acquire(_tilePool, _tileTemplate, parent, TileName).transform;
            SetChildActive(tr, NodeTileMine, data.IsMine);
            SetChildActive(tr, NodeTileTag, data.IsMine);
            if (data.IsMine)
                SetChildText(tr, NodeMineTag, SocietiesBossDefine.Msg(MsgMineTag, TxtMineTag));

            // 字級：成就側小字、稱號側大字；本社藍、其他列深灰
            bool gradeTile = data.Style == SocietiesRewardPreviewRowStyle.Grade;
            SetChildText(tr, NodeTileLabel, data.Badge);
            Text tileLabel = tr.Find(NodeTileLabel)?.GetComponent<Text>();
            if (tileLabel != null)
            {
                tileLabel.color = data.IsMine ? _tileLabelMineColor : _tileLabelColor;
                tileLabel.fontSize = gradeTile ? _gradeLabelSize : _bonusLabelSize;
            }
            SocietiesAwardInfo award = data.Awards.Count > 0 ? data.Awards[0] : null;
            Transform slot = tr.Find(NodeCellSlot);
            if (slot != null && award != null)
                AddSlotCell(slot, award);
        }

        /// <summary>
        /// Centres the cell in the slot and scales it so its width matches the slot's: a 100-wide
        /// cell in a 150-wide slot gets scale 1.5. A zero cell width, or a slot that is not a
        /// RectTransform, keeps scale 1.
        /// </summary>
        private GameObject AddSlotCell(Transform slot, SocietiesAwardInfo award, bool fullAmount = false)
        {
            GameObject cell = AddCell(slot, award, fullAmount);
            if (cell == null)
                return null;

            RectTransform rt = cell.transform as RectTransform;
            RectTransform parent = slot as RectTransform;
            if (rt != null)
            {
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
            }

            float cellWidth = rt != null ? rt.rect.width : 0f;
            float fit = parent != null && cellWidth > 0f ? parent.rect.width / cellWidth : 1f;
            cell.transform.localScale = Vector3.one * fit;
            return cell;
        }

        // 依內容量量內容後：不滿單頁就把可視區收合到內容高度、卡框跟著收掉空白底；
        // 內容超過單頁則維持原框（跟刷新紀錄同規則）
        private void FitHeight(bool fit)
        {
            if (_cardRect == null || _scrollRect == null || _content == null)
                return;

            // 無副標題時可視區往上延伸補滿副標題的位置
            float subBand = _subTitle == null || string.IsNullOrEmpty(_subTitle.text) ? SubTitleSpace : 0f;
            float baseHeight = _scrollBaseHeight + subBand;
            // Example: base height 600 plus 56 with no subtitle gives 656. With fit and a content
            // height of 400, the height becomes 400 and shrink 256, so the card also loses 256.
            // Without fit, shrink is 0.
            float height = fit ? Mathf.Min(baseHeight, _content.rect.height) : baseHeight;
            float shrink = baseHeight - height;

            // The y is always recomputed from the stored base, so repeated Shows do not stack
            // offsets.
            _scrollRect.anchoredPosition = new Vector2(_scrollRect.anchoredPosition.x, _scrollBaseY + subBand);
            _scrollRect.sizeDelta = new Vector2(_scrollRect.sizeDelta.x, height);
            _cardRect.sizeDelta = new Vector2(_cardRect.sizeDelta.x, _cardBaseHeight - shrink);
        }

        /// <summary>
        /// A reused row first gets the template sprite back. ApplyRowStyle then sets its tier
        /// sprite, height and tags, cells are appended, and FitRowToGrid may grow the row.
        /// </summary>
        private void AddRow(SocietiesRewardPreviewRow data)
        {
            // 列原型的格子是樣本（prefab 內供排版檢視）：首次建立換成乾淨 grid 再複用
            Transform tr = Acquire(_rowPool, _rowTemplate, _content, RowName, created =>
            {
                // This path is relative to the fresh clone; removing the sample cell means the
                // Grid only ever holds pooled cells.
                Transform proto = created.transform.Find("Grid/ItemCellTemplate");
                if (proto != null)
                    Object.Destroy(proto.gameObject);
            }).transform;
            Image rowImage = tr.GetComponent<Image>();
            if (rowImage != null)
                rowImage.sprite = _rowTemplateSprite;
            Text row = tr.Find(NodeRowLabel)?.GetComponent<Text>();
            if (row != null)
                row.text = data.Label;
            ApplyRowStyle(tr, data);

            Transform grid = tr.Find(NodeGrid);
            if (grid == null)
                return;

            for (int i = 0; i < data.Awards.Count; i++)
                AddCell(grid, data.Awards[i]);
            FitRowToGrid(tr, grid, data.Awards.Count);
        }

        // 列高隨格數換行變高：格子在列內垂直置中附近、最底列貼齊列底；
        // 列原型以單行為基準 → 底圖只在資料實高大於原型高時往上撐，格子永遠壓在圖內
        private static void FitRowToGrid(Transform row, Transform grid, int count)
        {
            GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
            LayoutElement le = row.GetComponent<LayoutElement>();
            if (layout == null || le == null || count <= 0)
                return;
            // Only a fixed column count is handled; any other constraint leaves the row height
            // alone.
            if (layout.constraint != GridLayoutGroup.Constraint.FixedColumnCount || layout.constraintCount <= 0)
                return;
            // Ceiling division: 7 awards in 3 columns give 3 grid rows.
            int rows = Mathf.Max(1, (count + layout.constraintCount - 1) / layout.constraintCount);
            // Example: cell height 100, spacing 10 and 3 rows give 300 + 20 = 320.
            float gridHeight = rows * layout.cellSize.y + (rows - 1) * layout.spacing.y;
            if (grid is RectTransform gridRect)
                gridRect.sizeDelta = new Vector2(gridRect.sizeDelta.x, gridHeight);
            if (rows <= 1)
                return;
            // The row height above one cell is kept as a margin. With preferred height 150 and
            // cell height 100, the overflow is 50, so 3 rows need 370. The Max keeps the height
            // from shrinking.
            float overflow = Mathf.Max(0f, le.preferredHeight - layout.cellSize.y);
            le.preferredHeight = Mathf.Max(le.preferredHeight, gridHeight + overflow);
        }

        /// <summary>
        /// Clones the cell template into the given parent and copies the template's anchors, pivot,
        /// size, position and scale. This undoes changes left by a cell's last use, such as slot
        /// centring or total scaling. Returns null for a null award or when there is no cell
        /// template.
        /// </summary>
        private GameObject AddCell(Transform grid, SocietiesAwardInfo award, bool fullAmount = false)
        {
            if (_cellTemplate == null || award == null)
                return null;

            GameObject cell = Acquire(_cellPool, _cellTemplate, grid, CellName);
            RectTransform rt = cell.transform as RectTransform;
            RectTransform proto = _cellTemplate.transform as RectTransform;
            if (rt != null && proto != null)
            {
                rt.anchorMin = proto.anchorMin;
                rt.anchorMax = proto.anchorMax;
                rt.pivot = proto.pivot;
                rt.sizeDelta = proto.sizeDelta;
                rt.anchoredPosition = proto.anchoredPosition;
            }
            cell.transform.localScale = _cellTemplate.transform.localScale;
            // Any glow tween returned by the fill is tracked so that KillGlow can stop it.
            Tween glow = SocietiesAwardCellView.Fill(cell, award, _frameAtlas, null, false, false, fullAmount);
            if (glow != null)
                _glowTweens.Add(glow);
            return cell;
        }

        /// <summary>
        /// Rank rows use Rank as their order; other rows use GradeOrder. IsMine takes precedence
        /// with RowSpriteMine. Order 1 or 2 maps to tier 0 or 1, and anything else to
        /// RowSpriteNormal. Example: a Range row with rank 2 that is not mine gets tier 1 from
        /// _rankRowSprites.
        /// </summary>
        private void ApplyRowStyle(Transform tr, SocietiesRewardPreviewRow data)
        {
            bool rankRow = data.Style == SocietiesRewardPreviewRowStyle.Medal || data.Style == SocietiesRewardPreviewRowStyle.Range;
            int order = rankRow ? data.Rank : GradeOrder(data);
            int tier = data.IsMine ? RowSpriteMine : order >= 1 && order <= 2 ? order - 1 : RowSpriteNormal;
            Sprite[] tierSprites = rankRow ? _rankRowSprites : _evalRowSprites;
            Image rowImage = tr.GetComponent<Image>();
            if (rowImage != null && tierSprites != null && tier < tierSprites.Length && tierSprites[tier] != null)
                rowImage.sprite = tierSprites[tier];
            // Applied after the tier sprite, so it wins for Bonus rows that are not the player's
            // own.
            if (rowImage != null && data.Style == SocietiesRewardPreviewRowStyle.Bonus && !data.IsMine && _bonusRowSprite != null)
                rowImage.sprite = _bonusRowSprite;
            LayoutElement le = tr.GetComponent<LayoutElement>();
            if (le != null)
                le.preferredHeight = rankRow ? _rankRowHeight : _evalRowHeight;

            // 名次在勳章圖範圍內 → 顯示勳章，否則顯示區間標籤
            bool badged = data.Style == SocietiesRewardPreviewRowStyle.Medal && _medalSprites != null
                && data.Rank >= 1 && data.Rank <= _medalSprites.Length;
            Transform medal = tr.Find(NodeMedal);
            if (medal != null)
            {
                medal.gameObject.SetActive(badged);
                Image medalImage = medal.GetComponent<Image>();
                if (badged && medalImage != null)
                    medalImage.sprite = _medalSprites[data.Rank - 1];
            }
            // The range tag shows on rank rows that have no medal. The grade tag shows only on
            // Grade rows.
            SetChildActive(tr, NodeRangeTag, rankRow && !badged);
            SetChildActive(tr, NodeGradeTag, data.Style == SocietiesRewardPreviewRowStyle.Grade);
            // S 級標籤用高亮色，其餘用一般色
            Image gradeTag = tr.Find(NodeGradeTag)?.GetComponent<Image>();
            if (gradeTag != null)
                gradeTag.color = data.Badge == GradeTop ? _gradeTagTop : _gradeTagNormal;
            // The same Badge is written into both tags. Only the tag that is active shows it.
            SetChildText(tr, "img_RangeTag/txt_Badge", data.Badge);
            SetChildText(tr, "img_GradeTag/txt_Badge", data.Badge);
            // Plain badge text is kept only on Bonus rows; the empty string hides it everywhere
            // else.
            SetChildText(tr, NodeBadge, data.Style == SocietiesRewardPreviewRowStyle.Bonus ? data.Badge : string.Empty);
            SetChildText(tr, NodeRowTitle, data.Title);
            SetChildText(tr, NodeRowSub, data.Sub);
            SetChildText(tr, NodeRowValue, data.Value);
            // The own-society hint is always hidden on rows.
            SetChildText(tr, NodeMineHint, string.Empty);

            // Grid 左緣留出掛飾 / 文字框：掛飾多半在格子左方，格子起點右移之後
            RectTransform grid = tr.Find(NodeGrid) as RectTransform;
            if (grid != null)
                grid.anchoredPosition = new Vector2(rankRow ? _rankGridX : _evalGridX, grid.anchoredPosition.y);
        }

        /// <summary>
        /// Returns 1 for GradeTop and 2 for GradeSecond, but only on Grade rows. Everything else
        /// gets 0, which maps to the normal tier.
        /// </summary>
        private static int GradeOrder(SocietiesRewardPreviewRow data)
        {
            if (data.Style != SocietiesRewardPreviewRowStyle.Grade) return 0;
            if (data.Badge == GradeTop) return 1;
            if (data.Badge == GradeSecond) return 2;
            return 0;
        }

        /// <summary>
        /// An empty or null value deactivates the child, so optional text nodes disappear instead
        /// of showing blank. A child that is not found is ignored.
        /// </summary>
        private static void SetChildText(Transform parent, string path, string value)
        {
            Transform child = parent.Find(path);
            if (child == null)
                return;

            bool active = !string.IsNullOrEmpty(value);
            child.gameObject.SetActive(active);
            Text text = child.GetComponent<Text>();
            if (active && text != null)
                text.text = value;
        }

        private static void SetChildActive(Transform parent, string path, bool active)
        {
            Transform child = parent.Find(path);
            if (child != null)
                child.gameObject.SetActive(active);
        }

        /// <summary>
        /// Kill(false) stops each active tween without jumping it to its end state. The list is
        /// emptied afterwards either way.
        /// </summary>
        private void KillGlow()
        {
            for (int i = 0; i < _glowTweens.Count; i++)
            {
                Tween tween = _glowTweens[i];
                if (tween != null && tween.IsActive())
                    tween.Kill(false);
            }
            _glowTweens.Clear();
        }

        /// <summary>
        /// Resets the pools for a rebuild without destroying anything, after stopping all glows.
        /// </summary>
        private void Clear()
        {
            KillGlow();
            Release(_headerPool);
            Release(_rowPool);
            Release(_tileRowPool);
            Release(_tilePool);
            Release(_cellPool);
        }

        /// <summary>
        /// Drops entries Unity has destroyed, such as objects that were children of a destroyed
        /// clone. It then deactivates the rest and rewinds Used so that Acquire hands them out
        /// again from index 0.
        /// </summary>
        private static void Release(Pool pool)
        {
            pool.Items.RemoveAll(go => go == null);
            for (int i = 0; i < pool.Items.Count; i++)
                pool.Items[i].SetActive(false);
            pool.Used = 0;
        }

        /// <summary>
        /// Hands out pooled objects in order. It reuses Items[Used] when one is available,
        /// reparenting it without keeping its world position. Otherwise it instantiates the
        /// template, names the clone, runs onCreate once and adds the clone to the pool. Every
        /// returned object is active and moved to the end of its parent, so call order is display
        /// order.
        /// </summary>
        private GameObject Acquire(Pool pool, GameObject template, Transform parent, string name, System.Action<GameObject> onCreate = null)
        {
            GameObject go;
            if (pool.Used < pool.Items.Count)
            {
                go = pool.Items[pool.Used];
                if (go.transform.parent != parent)
                    go.transform.SetParent(parent, false);
            }
            else
            {
                go = Object.Instantiate(template, parent);
                go.name = name;
                onCreate?.Invoke(go);
                pool.Items.Add(go);
            }

            pool.Used++;
            go.transform.SetAsLastSibling();
            go.SetActive(true);
            return go;
        }

        private GameObject Select(string node)
        {
            // Resolves a node through Utilities.Select, using the cached root transform and this
            // transform.
            return Utilities.Select(RootTransformCache, transform, node);
        }

        private static void BindClick(GameObject go, System.Action call, SoundType soundType)
        {
            // A null target is skipped. The click component is added only once, and its sound and
            // callback are replaced on later calls.
            if (go == null)
                return;

            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Used counts the objects handed out since the last Release. Items holds every clone
        /// created and kept alive, and Used never exceeds its count.
        /// </summary>
        private sealed class Pool
        {
            public int Used;
            public readonly List<GameObject> Items = new List<GameObject>();
        }
    }
}
