/*
 * Builds and drives a pop-up grade-and-medal table on the battle result card. The constructor
 * looks up nodes through the shared cache, clones one header row plus one row per rank from a
 * template, and wires the mask and close button to Hide, leaving the pop-up inactive. Show refills
 * every cell from the given dayBossID, highlights the row for the current rank and the column for
 * the boss's difficulty, then raises and activates the root. Hide reverses that and restores the
 * page's close hint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using Utility.Extensions;
using Utility.Other;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 戰鬥結算「社團獎章」卡片的「評級與獎章」總表 popup。
    ///
    /// 掛在 GradeRewardPopup 節點下，
    /// 本類別負責 Instantiate 列模板、文案與高亮、顯示／隱藏。
    /// </summary>
    public sealed class SocietiesGradeRewardPopup
    {
        // ---- 節點名稱（GradeRewardPopup/*）----
        private const string NodeRoot = "GradeRewardPopup";
        private const string NodeMask = "img_GradeRewardMask";
        private const string NodeTitle = "txt_GradeRewardTitle";
        private const string NodeColumnHighlight = "img_GradeRewardColumn";
        private const string NodeRowTemplate = "GradeRewardRow";
        private const string NodeClose = "btn_GradeRewardClose";
        private const string NodeCloseLabel = "txt_GradeRewardClose";
        private const string NodePageCloseHint = "txt_Black"; // popup 開啟時暫隱「點擊任意處關閉」
        private const string NodeRowHighlight = "img_RowHighlight";
        private const string NodeRowLine = "img_RowLine";
        private const string NodeCellPrefix = "txt_Col";

        // ---- 表格常數 ----
        private const int ColumnCount = 5;     // 評級 + 剩餘血量 + 3 個難度
        /// <summary>
        /// Cells txt_Col2 to txt_Col4 hold difficulties 1 to 3, so difficulty d maps to cell
        /// FirstTierColumn + d - 1.
        /// </summary>
        private const int FirstTierColumn = 2; // txt_Col2 = 難度 1
        private const float RowPitch = 98f;    // 表格列中心距離（px）

        // ---- 訊息碼 ----
        private const int MsgTitleFormat = 31118;
        private const int MsgRankHeader = 31119;
        private const int MsgHpHeader = 31181;
        private const int MsgClose = 7061;

        // ---- 中文保底（訊息系統未就緒時顯示）----
        private const string TxtTitleFormat = "評級與{0}";
        private const string TxtClubMedal = "社團獎章";
        private const string TxtRankHeader = "評級";
        private const string TxtHpHeader = "剩餘血量";
        private const string TxtClose = "關閉";

        /// <summary>
        /// Sets the top-to-bottom order of rank rows: table row r + 1 shows rank RowRanks[r], with
        /// the header taking row 0.
        /// </summary>
        private static readonly int[] RowRanks = { 0, 1, 2, 3, 4 };
        /// <summary>
        /// Indexed by cell number and used both to lay out the cells and to move the column
        /// highlight over a difficulty column.
        /// </summary>
        private static readonly float[] ColumnX = { -331f, -135f, 63f, 217f, 371f }; // 各欄 anchoredPosition.x

        private readonly GameObject _root;
        private readonly Text _txtTitle;
        private readonly Text _txtClose;
        private readonly GameObject _pageCloseHint;
        private readonly RectTransform _columnHighlight;
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Stays false when the root node was not found, because nothing then ever activates it.
        /// </summary>
        public bool IsOpened => _root != null && _root.activeSelf;

        public SocietiesGradeRewardPopup(Dictionary<string, GameObject> cache, Transform root)
        {
            _root = Utilities.Select(cache, root, NodeRoot);
            // If the root is missing, every other field stays null and _rows stays empty. Show and
            // Hide still guard against this.
            if (_root == null) return;

            _txtTitle = Utilities.Select(cache, root, NodeTitle)?.GetComponent<Text>();
            _txtClose = Utilities.Select(cache, root, NodeCloseLabel)?.GetComponent<Text>();
            _pageCloseHint = Utilities.Select(cache, root, NodePageCloseHint);
            _columnHighlight = Utilities.Select(cache, root, NodeColumnHighlight)?.transform as RectTransform;

            BuildRows(Utilities.Select(cache, root, NodeRowTemplate));
            BindClick(Utilities.Select(cache, root, NodeMask), Hide);
            BindClick(Utilities.Select(cache, root, NodeClose), Hide);
            CloseHintFlash.AttachIn(_root.transform);

            // Starts hidden, so the pop-up appears only through Show.
            _root.SetActive(false);
        }

        /// <summary>
        /// 開啟 popup：以本次戰鬥的 dayBossID 決定表格資料與難度欄，
        /// 對應列與對應難度欄以底色高亮標色。
        /// </summary>
        public void Show(long dayBossID, int rank)
        {
            if (_root == null) return;

            ApplyTexts();
            ApplyTable(dayBossID);
            // Difficulty comes from the dayBossID and not from the caller, so the column highlight
            // always matches the table just filled.
            ApplyHighlight(Lobby.SocietiesBossDefine.DifficultyOfDayBossID(dayBossID), rank);

            if (_pageCloseHint != null) _pageCloseHint.SetActive(false);
            // Moves the root to the end of its parent's children, so it draws above its siblings.
            _root.transform.SetAsLastSibling(); // 蓋過戰鬥結算 PopUp 與其他彈窗
            _root.SetActive(true);
        }

        /// <summary>關閉 popup（按鈕與遮罩共用），還原戰鬥結算卡片的「點擊任意處關閉」。</summary>
        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
            // Runs even when the root is null, so the page hint is always restored.
            if (_pageCloseHint != null) _pageCloseHint.SetActive(true);
        }

        #region 建立與資料

        private void BuildRows(GameObject template)
        {
            if (template == null) return;

            var templatePos = (template.transform as RectTransform).anchoredPosition;
            // The <= is intentional: it makes RowRanks.Length + 1 rows, six here, one header and
            // five ranks.
            for (int i = 0; i <= RowRanks.Length; i++)
            {
                var go = GameObject.Instantiate(template, template.transform.parent);
                go.name = $"{NodeRowTemplate}_{i}";
                go.SetActive(true);

                var row = new Row
                {
                    Rect = go.transform as RectTransform,
                    Highlight = go.transform.Find(NodeRowHighlight)?.gameObject,
                    Cells = new Text[ColumnCount],
                };
                // Stacks the rows downward from the template's position. For example, row 3 sits
                // 294 px below the template.
                row.Rect.anchoredPosition = templatePos + new Vector2(0f, -RowPitch * i);
                for (int c = 0; c < ColumnCount; c++)
                {
                    var cell = go.transform.Find(NodeCellPrefix + c)?.GetComponent<Text>();
                    row.Cells[c] = cell;
                    if (cell != null)
                        cell.rectTransform.anchoredPosition = new Vector2(ColumnX[c], 0f);
                }

                // 表頭列不需要分隔線
                go.transform.Find(NodeRowLine)?.gameObject.SetActive(i > 0);
                row.Highlight?.SetActive(false);
                _rows.Add(row);
            }

            // Hides the template so only the clones show. The clones were activated explicitly
            // above for that reason.
            template.SetActive(false);
        }

        private void ApplyTexts()
        {
            string clubMedal = Lobby.SocietiesBossDefine.Msg(1121, TxtClubMedal);
            string format = Lobby.SocietiesBossDefine.Msg(MsgTitleFormat, TxtTitleFormat);
            string title;
            // A localized format that string.Format rejects falls back to the built-in Chinese
            // format rather than throwing.
            try { title = string.Format(format, clubMedal); }
            catch (FormatException) { title = string.Format(TxtTitleFormat, clubMedal); }

            SetText(_txtTitle, title);
            SetText(_txtClose, Lobby.SocietiesBossDefine.Msg(MsgClose, TxtClose));
        }

        /// <summary>表頭列 + 逐列（評級 × 難度 1..3）獎章；資料見 SocietiesBossDefine.RewardMatrixOfDayBoss。</summary>
        private void ApplyTable(long dayBossID)
        {
            // An empty row list means there was no template, so there is nothing to fill.
            if (_rows.Count == 0) return;

            var header = _rows[0];
            SetText(header.Cells[0], Lobby.SocietiesBossDefine.Msg(MsgRankHeader, TxtRankHeader));
            SetText(header.Cells[1], Lobby.SocietiesBossDefine.Msg(MsgHpHeader, TxtHpHeader));
            for (int d = 1; d <= 3; d++)
            {
                SetText(header.Cells[FirstTierColumn + d - 1], Lobby.SocietiesBossDefine.DifficultyName(d));
            }

            var matrix = Lobby.SocietiesBossDefine.RewardMatrixOfDayBoss(dayBossID);
            // The second bound stops at the number of built rows, so a shorter row list cannot be
            // overrun.
            for (int r = 0; r < RowRanks.Length && r + 1 < _rows.Count; r++)
            {
                int rank = RowRanks[r];
                var row = _rows[r + 1];
                // Rank 0 means "not reached" and gets a special label instead of a rank name.
                SetText(row.Cells[0], rank <= 0 ? Lobby.SocietiesBossDefine.UnreachedName()
                                                : Lobby.SocietiesBossDefine.RankName(rank));
                SetText(row.Cells[1], Lobby.SocietiesBossDefine.GradeHpThresholdText(rank));
                for (int d = 1; d <= 3; d++)
                {
                    // The matrix is indexed from 0 by difficulty, so difficulty d reads column d -
                    // 1.
                    SetText(row.Cells[FirstTierColumn + d - 1], Lobby.SocietiesBossDefine.RewardCellText(matrix, d - 1, rank));
                }
            }
        }

        /// <summary>高亮「當前列」與「當前難度」：難度不在 1..3 時隱藏難度欄高亮。</summary>
        private void ApplyHighlight(int difficulty, int rank)
        {
            for (int r = 1; r < _rows.Count; r++) // _rows[0] 為表頭列
                _rows[r].Highlight?.SetActive(rank > 0 && RowRanks[r - 1] == rank);

            if (_columnHighlight == null) return;
            // For example, difficulty 2 gives cell 3, and the highlight moves to x = 217.
            int cell = FirstTierColumn + difficulty - 1;
            bool on = difficulty >= 1 && difficulty <= 3;
            _columnHighlight.gameObject.SetActive(on);
            // The range check above runs before ColumnX is indexed, so an out-of-range difficulty
            // only hides the highlight. Y is kept from the layout.
            if (on)
                _columnHighlight.anchoredPosition = new Vector2(ColumnX[cell], _columnHighlight.anchoredPosition.y);
        }

        #endregion

        #region 小工具

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null) return;
            // Reuses an existing listener if there is one and replaces its callback, so binding
            // twice does not stack handlers.
            var listener = go.GetOrAddComponent<ClickEventWithSound>();
            listener.SoundType = SoundType.Cancel; // popup 關閉音效
            listener.OnClickCall = call;
        }

        private static void SetText(Text target, string value)
        {
            if (target == null) return;
            // Turns a null message into an empty string, so a missing message blanks the cell.
            LegacyTextWrap.SetText(target, value ?? string.Empty, 0);
        }

        #endregion

        #region 內部結構

        /// <summary>
        /// Holds the parts of one cloned row. Cells has ColumnCount slots, and a slot is null where
        /// the row has no txt_Col child of that number.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Rect;
            public GameObject Highlight;
            public Text[] Cells;
        }

        #endregion
    }
}
