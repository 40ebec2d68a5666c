/*
 * Drives a popup that shows the player's society level, an EXP bar and a table of up to eight
 * level rows with their unlock state. Society events open it, close it, or push new level and
 * member data; while it is shown, each update re-runs Apply. Apply writes the header and EXP,
 * rebuilds the row layout through ApplyTable, then recolours rows by unlock state. The row layout
 * fits every title to one shared size, then shrinks all subtitles together until each fits its
 * card. Subtitles are wrapped only between phrases, and each title-plus-subtitle block is centred
 * vertically. Row widgets are cached in parallel lists by InitializeUI, and ApplyTable depends on
 * those lists.
 */
using System.Collections.Generic;
using System.Text;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// Society events open, close and feed data; a lobby mask click only closes.
    /// </summary>
    public class CanvasSocietiesLevel : BaseUIController, IEventListener<SocietiesEvent>,
        IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Fallback texts are passed with a message key to SocietiesLevelTable.Msg or
        /// SocietiesReviewDefine.Localized.
        /// </summary>
        private const string TxtPageTitle = "社團等級";

        /// <summary>
        /// The header shows "LV 5", while row badges use the compact "Lv.5".
        /// </summary>
        private const string LevelFormat = "LV {0}";
        private const string RowLevelFormat = "Lv.{0}";
        private const string LocKeyStateDone = "31372";
        private const string LocKeyStateLock = "31381";
        private const string TxtStateDone = "已解鎖";
        /// <summary>
        /// The {0} slot receives the row's required level in RefreshRowState.
        /// </summary>
        private const string TxtStateLock = "社團 Lv.{0} 解鎖";

        private const string TxtMaxLevel = "已達最高等級";
        private const string LevelNote = "累積社團 EXP，提升社團等級並解鎖更多功能。";

        private Text _txtLevel;
        private Text _txtExp;
        private Image _imgExpValue;
        private Text _txtNote;

        /// <summary>
        /// Indexed by row position, not by level value; a missing or short array hides the affected
        /// icons.
        /// </summary>
        [SerializeField]
        private Sprite[] _levelIcons;
        /// <summary>
        /// Parallel per-row widget lists, each holding eight entries after InitializeUI. An entry
        /// is null when its node is missing, and the code using it checks for that.
        /// </summary>
        private readonly List<Image> _rowBgs = new List<Image>();
        private readonly List<Image> _rowBadges = new List<Image>();
        private readonly List<Text> _rowNums = new List<Text>();
        private readonly List<Text> _rowTitles = new List<Text>();
        private readonly List<Text> _rowSubs = new List<Text>();
        private readonly List<Text> _rowReqs = new List<Text>();
        private readonly List<GameObject> _rowChecks = new List<GameObject>();
        private readonly List<Image> _rowIcons = new List<Image>();
        private readonly List<Text> _rowStates = new List<Text>();
        private readonly List<GameObject> _rowLocks = new List<GameObject>();
        private readonly List<Image> _rowStateBgs = new List<Image>();

        private static readonly Color SubColor = new Color32(0x4A, 0x5A, 0x62, 0xFF);      // ~ #4A5A62
        private static readonly Color BadgeDone = new Color32(0xF8, 0xE6, 0xB8, 0xFF);     // ~ #F8E6B8
        private static readonly Color BadgeLock = new Color32(0xE1, 0xE8, 0xEC, 0xFF);     // ~ #E1E8EC
        private static readonly Color StateDone = Color.white;                            // 已解鎖：白字
        private static readonly Color StateLock = new Color32(0x4A, 0x5A, 0x62, 0xFF);     // 未解鎖：灰字
        private static readonly Color StateBgDone = new Color32(0x2E, 0x7D, 0x5B, 0xFF);   // 已解鎖：徽章底
        private static readonly Color StateBgLock = new Color32(0xD5, 0xDC, 0xE0, 0xFF);   // 未解鎖：徽章底

        /// <summary>
        /// Starts with fallback rows, so the ApplyTable call in InitializeData has content before
        /// any Load; OpenWithInfo replaces it on each open.
        /// </summary>
        private List<SocietiesLevelInfo> _table = SocietiesLevelTable.CreateFallback();
        private SocietiesMyInfo _myInfo;

        /// <summary>
        /// Applied to every visible title in ApplyTable before the shared one-line fitting.
        /// </summary>
        private const float TitleWidth = 400f;
        private const int TitleMaxSize = 34;
        private const int TitleMinSize = 24;

        // 簡述字級取標題字級 -2（限於 24–28），放不進卡片再逐級縮小；最小 20。
        private const int SubMaxSize = 28;
        /// <summary>
        /// SubPreferredMin is the floor of the starting size, and SubMinSize is the floor of the
        /// shrink loop. Title 30 starts subtitles at 28; title 24 gives 22, which is clamped up to
        /// 24, and the loop may still go down to 20.
        /// </summary>
        private const int SubPreferredMin = 24;
        private const int SubMinSize = 20;
        /// <summary>
        /// Extra pixels added to the measured subtitle height when LayoutRow sizes the subtitle
        /// rect.
        /// </summary>
        private const int SubBelowTitle = 2;

        /// <summary>
        /// Vertical layout constants for LayoutRow and SubMaxHeight.
        /// </summary>
        private const float TitleBoxHeight = 56f;
        private const float TitleSubGap = 4f;
        private const float BlockTopMin = 30f;
        private const float CardBottomEdge = 10f;
        private const float SubBottomPad = 8f;
        /// <summary>
        /// Used when the row background is missing or has not been laid out yet (height of 1 or
        /// less).
        /// </summary>
        private const float RowHeightFallback = 226f;

        // 折行斷點只能留在「句與句之間」。
        private const string PhraseBreakAfter = "、，；。！？與与";
        // 拉丁系語系的句間標點（需緊跟空白才算句尾）。
        private const string LatinPhraseBreakAfter = ",;.!?&";
        // 行首禁則：這些標點不得出現在新行的行首。
        private const string NoLineStart = "，。、；：！？）」』》】";

        /// <summary>
        /// The lists are cleared first, so a repeated initialisation does not append a second set
        /// and shift the row indices.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _txtLevel = SelectText("txt_Level");
            _txtExp = SelectText("txt_Exp");
            _imgExpValue = Select("img_ExpValue")?.GetComponent<Image>();
            _txtNote = SelectText("txt_LevelNote");
            _rowBgs.Clear();
            _rowBadges.Clear();
            _rowNums.Clear();
            _rowTitles.Clear();
            _rowSubs.Clear();
            _rowReqs.Clear();
            _rowChecks.Clear();
            _rowIcons.Clear();
            _rowStates.Clear();
            _rowLocks.Clear();
            _rowStateBgs.Clear();

            // Rows are found by the suffixes 0–7. Each iteration adds exactly one entry, possibly
            // null, to every list, which keeps index i aligned across all of them.
            for (int i = 0; i < 8; i++)
            {
                _rowBgs.Add(Select("LevelRow_" + i)?.GetComponent<Image>());
                _rowBadges.Add(Select("img_LevelBadge_" + i)?.GetComponent<Image>());
                _rowNums.Add(SelectText("txt_LevelNum_" + i));
                _rowTitles.Add(SelectText("txt_LevelTitle_" + i));
                Text sub = SelectText("txt_LevelSub_" + i);
                LegacyTextAutoWrap.Exclude(sub);   // 排版設軟斷行後須關自動換行，避免雙重換行寬度跳動
                _rowSubs.Add(sub);
                _rowReqs.Add(SelectText("txt_LevelReq_" + i));
                _rowChecks.Add(Select("img_LevelCheck_" + i));
                _rowIcons.Add(Select("img_LevelIcon_" + i)?.GetComponent<Image>());
                _rowStates.Add(SelectText("txt_LevelState_" + i));
                _rowLocks.Add(Select("img_LevelLock_" + i));
                _rowStateBgs.Add(Select("img_LevelStateBg_" + i)?.GetComponent<Image>());
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The close button and the mask both hide the panel with the cancel sound.
            BindClick("btn_CloseView", HideCanvas, SoundType.Cancel);
            BindClick("img_Mask", HideCanvas, SoundType.Cancel);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Paired with the unsubscriptions in UnregisterEvent.
            EventMGR.Subscribe<SocietiesEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<SocietiesEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// Lays out the fallback table and static texts, then hides the panel, so it starts closed
        /// with IsOpened false.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            ApplyStaticTexts();
            ApplyTable();
            HideCanvas();
        }

        public void OnEventTrigger(SocietiesEvent events)
        {
            switch (events.Type)
            {
                case SocietiesEventType.OpenLevel:
                    OpenWithInfo(events.MyInfo);
                    break;
                case SocietiesEventType.CloseLevel:
                    HideCanvas();
                    break;
                case SocietiesEventType.SetLevelInfo:
                    SetLevelInfo(events.LevelInfo);
                    break;
                case SocietiesEventType.SetMyInfo:
                    // A null payload is ignored. Otherwise the info is stored even while hidden,
                    // so a later OpenLevel without info reuses it.
                    if (events.MyInfo != null)
                    {
                        _myInfo = events.MyInfo;
                        if (IsShow)
                        {
                            Apply(_myInfo);
                        }
                    }
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.MaskClick)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// IsOpened is static and is set in both overrides, so other code can test visibility
        /// without a reference.
        /// </summary>
        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        public static bool IsOpened { get; private set; }

        /// <summary>
        /// Ignored until some member info has been stored. It overwrites Level, Exp and ExpNext on
        /// the stored object in place, and redraws only while shown.
        /// </summary>
        private void SetLevelInfo(SocietiesLevelPacketInfo info)
        {
            if (info == null || _myInfo == null)
            {
                return;
            }
            _myInfo.Level = info.Level;
            _myInfo.Exp = info.Exp;
            _myInfo.ExpNext = info.ExpNext;
            if (IsShow)
            {
                Apply(_myInfo);
            }
        }

        /// <summary>
        /// Null info falls back to the previously stored info; if none was ever stored, the panel
        /// does not open. The table is reloaded before Apply, so the rows reflect the fresh table.
        /// </summary>
        private void OpenWithInfo(SocietiesMyInfo info)
        {
            if (info != null)
            {
                _myInfo = info;
            }
            if (_myInfo == null)
            {
                return;
            }
            // 開啟前刷新規格表與等級資訊、切回當前語系文案
            _table = SocietiesLevelTable.Load();
            SocietiesRefresh.LevelInfo(string.Empty);
            ApplyStaticTexts();
            Apply(_myInfo);
            ShowCanvas();
        }

        /// <summary>
        /// Runs at init and on every open, so the texts follow the current language.
        /// </summary>
        private void ApplyStaticTexts()
        {
            SetText(SelectText("txt_Title"), SocietiesLevelTable.Msg(SocietiesLevelTable.MsgPageTitle, TxtPageTitle));
            SetText(_txtNote, SocietiesLevelTable.Msg(SocietiesLevelTable.MsgPageNote, LevelNote));
            SetText(SelectText("txt_CloseHint"), MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("825"));
            CloseHintFlash.Attach(SelectText("txt_CloseHint"));
        }

        /// <summary>
        /// With a table of ten rows and eight widgets, eight are shown; with five rows, widgets 5–7
        /// are not written.
        /// </summary>
        private int VisibleRowCount => Mathf.Min(_table.Count, _rowNums.Count);

        /// <summary>
        /// Writes the number, icon and title for each visible row, hides its requirement text,
        /// sizes the titles, and then lays out the subtitles at a size derived from the titles.
        /// </summary>
        private void ApplyTable()
        {
            int visible = VisibleRowCount;
            List<Text> titleFonts = new List<Text>(visible);
            for (int i = 0; i < visible; i++)
            {
                var row = _table[i];
                SetText(_rowNums[i], string.Format(RowLevelFormat, row.Level));
                ApplyIcon(i);
                SetText(_rowTitles[i], row.Title);
                SetActive(_rowReqs[i] != null ? _rowReqs[i].gameObject : null, false);

                Text title = _rowTitles[i];
                if (title == null)
                {
                    // A row without a title Text is left out of the size fitting and out of
                    // titleFonts.
                    continue;
                }

                RectTransform titleRect = title.rectTransform;
                titleRect.sizeDelta = new Vector2(TitleWidth, titleRect.sizeDelta.y);
                title.resizeTextMaxSize = TitleMaxSize;
                title.resizeTextMinSize = TitleMinSize;
                title.verticalOverflow = VerticalWrapMode.Overflow;
                titleFonts.Add(title);
            }
            // After fitting, the first title's fontSize is read as the shared size; with no
            // titles, TitleMaxSize is used.
            SocietiesRaceGroupUiKit.FitOneLineSameSize(titleFonts);
            ApplySubLayout(visible, titleFonts.Count > 0 ? titleFonts[0].fontSize : TitleMaxSize);
            SetActive(Select("txt_LevelRange"), false);
        }

        /// <summary>
        /// Every row is measured at one common size. If any row is taller than its SubMaxHeight,
        /// the size drops by one and all rows are measured again. At 20 the last measurement is
        /// kept even if it still overflows. For example, title 34 clamps to 28; if one row needs
        /// 130 against a limit of 118, sizes 27, 26 and so on are tried for all rows.
        /// </summary>
        private void ApplySubLayout(int count, int titleSize)
        {
            // 簡述字級跟著標題走、再略小一級
            int size = Mathf.Clamp(titleSize - 2, SubPreferredMin, SubMaxSize);

            // These hold the results of the final pass; rows with no subtitle Text keep a null
            // string and height 0.
            string[] wrapped = new string[count];
            float[] heights = new float[count];
            while (true)
            {
                bool fits = true;
                for (int i = 0; i < count; i++)
                {
                    Text sub = _rowSubs[i];
                    if (sub == null) continue;
                    PrepareSub(sub, size);
                    wrapped[i] = WrapByPhrase(sub, _table[i].Subtitle);
                    heights[i] = PreferredHeight(sub, wrapped[i]);
                    if (heights[i] > SubMaxHeight(i)) fits = false;
                }
                if (fits || size <= SubMinSize)
                {
                    break;
                }
                size--;
            }

            // Text is written only after the final size is known, and a height of 0 makes
            // LayoutRow centre the title alone.
            for (int i = 0; i < count; i++)
            {
                SetText(_rowSubs[i], wrapped[i]);
                LayoutRow(i, heights[i]);
            }
        }

        /// <summary>
        /// Best fit is turned off, so the Text renders at exactly the size that was measured.
        /// </summary>
        private static void PrepareSub(Text sub, int size)
        {
            sub.fontSize = size;
            sub.resizeTextForBestFit = false;
            sub.horizontalOverflow = HorizontalWrapMode.Wrap;
            sub.verticalOverflow = VerticalWrapMode.Overflow;
            sub.color = SubColor;
        }

        // 影像實測的卡片內高（缺省退回模板高度）
        private float RowHeight(int i)
        {
            Image bg = _rowBgs[i];
            float height = bg != null ? bg.rectTransform.rect.height : 0f;
            return height > 1f ? height : RowHeightFallback;
        }

        // 簡述允許高 = 卡片高 - 下緣 - 底距 - 標題區。
        private float SubMaxHeight(int i)
        {
            // With the fallback row height: 226 - 10 - 8 - 90 = 118 pixels available for the
            // subtitle.
            return RowHeight(i) - CardBottomEdge - SubBottomPad - 90f;
        }

        // 標題與簡述依逐列實測高於卡片內置中擺位。
        private void LayoutRow(int i, float subHeight)
        {
            // Example with row height 226 and subHeight 60: gap 64, block 120, top (216 - 120) / 2
            // = 48. The title y is -76 (offset by 28, half the title box), the subtitle y is -108,
            // and the subtitle height is 62. BlockTopMin keeps a tall block from moving above 30.
            float gap = subHeight > 0f ? TitleSubGap + subHeight : 0f;
            float blockH = TitleBoxHeight + gap;
            float blockTop = Mathf.Max(BlockTopMin, (RowHeight(i) - CardBottomEdge - blockH) * 0.5f);

            Text title = _rowTitles[i];
            if (title != null)
            {
                RectTransform tr = title.rectTransform;
                tr.anchoredPosition = new Vector2(tr.anchoredPosition.x, -(blockTop + 28f));
            }

            Text sub = _rowSubs[i];
            if (sub != null)
            {
                RectTransform sr = sub.rectTransform;
                sr.anchoredPosition = new Vector2(sr.anchoredPosition.x, -(blockTop + TitleBoxHeight + TitleSubGap));
                sr.sizeDelta = new Vector2(sr.sizeDelta.x, Mathf.Ceil(subHeight) + SubBelowTitle);
            }
        }

        // 依句間斷點把換行寫進文字。
        private static string WrapByPhrase(Text sub, string value)
        {
            // Text is returned unchanged for empty text, no font, or a rect width of 1 or less.
            // The limit is the width minus max(2, 8% of the font size): at size 28 that is width -
            // 2.24.
            if (string.IsNullOrEmpty(value) || sub.font == null) return value;
            float width = sub.rectTransform.rect.width;
            if (width <= 1f) return value;
            float limit = width - Mathf.Max(2f, sub.fontSize * 0.08f);

            // Zero extents make GetPreferredWidth measure the text as one unconstrained line, and
            // dividing by ppu converts the result to rect units.
            var settings = sub.GetGenerationSettings(Vector2.zero);
            settings.resizeTextForBestFit = false;
            var generator = sub.cachedTextGeneratorForLayout;
            float ppu = sub.pixelsPerUnit > 0f ? sub.pixelsPerUnit : 1f;

            var builder = new StringBuilder(value.Length + 8);
            // Existing newlines are kept as paragraph breaks, and each paragraph is wrapped on its
            // own.
            string[] lines = value.Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                if (n > 0) builder.Append('\n');
                string paragraph = lines[n];
                string line = string.Empty;
                var phrases = SplitPhrases(paragraph);
                for (int i = 0; i < phrases.Count; i++)
                {
                    string candidate = line + phrases[i];
                    // Whole phrases are added greedily. The first phrase of a line is accepted
                    // even if it is too wide, and AppendLine handles that case. TrimEnd keeps the
                    // space after Latin punctuation from counting toward the width.
                    if (line.Length == 0 || generator.GetPreferredWidth(candidate.TrimEnd(), settings) / ppu <= limit)
                    {
                        line = candidate;
                        continue;
                    }
                    AppendLine(builder, sub, line, generator, settings, ppu, limit);
                    builder.Append('\n');
                    line = phrases[i];
                }
                AppendLine(builder, sub, line, generator, settings, ppu, limit);
            }
            return builder.ToString();
        }

        // 單行仍放不下時改以像素寬度逐字斷行。
        private static void AppendLine(StringBuilder builder, Text sub, string line,
            TextGenerator generator, TextGenerationSettings settings, float ppu, float limit)
        {
            // Only a line that still overflows after phrase wrapping is handed to
            // LegacyTextWrap.WrapLines.
            line = line.TrimEnd();
            bool stillOverflow = line.Length > 0 && generator.GetPreferredWidth(line, settings) / ppu > limit;
            builder.Append(stillOverflow ? LegacyTextWrap.WrapLines(sub, line) : line);
        }

        // 在句間標點後切段，斷點不得讓行首禁則字元落在段首。
        private static List<string> SplitPhrases(string paragraph)
        {
            // "A、B，C" splits into "A、", "B，" and "C". In "Hi, there" the comma is followed by a
            // space, so it splits into "Hi, " and "there", with the whitespace staying in the
            // first phrase; "3.5" does not split. A break is skipped when the next non-space
            // character is forbidden at a line start.
            var phrases = new List<string>();
            int start = 0;
            for (int i = 0; i < paragraph.Length; i++)
            {
                char ch = paragraph[i];
                bool spaceAfter = i + 1 < paragraph.Length && char.IsWhiteSpace(paragraph[i + 1]);
                bool isBreak = (PhraseBreakAfter.IndexOf(ch) >= 0 && !IsWordInnerConjunction(paragraph, i))
                               || (LatinPhraseBreakAfter.IndexOf(ch) >= 0 && spaceAfter);
                if (!isBreak) continue;

                int next = i + 1;
                while (next < paragraph.Length && char.IsWhiteSpace(paragraph[next])) next++;
                // A break at the very end of the text adds no empty phrase; the remainder is added
                // after the loop.
                if (next >= paragraph.Length) break;
                if (NoLineStart.IndexOf(paragraph[next]) >= 0) continue; // 防行首禁則
                phrases.Add(paragraph.Substring(start, next - start));
                start = next;
                // The loop resumes at the first character after the skipped whitespace.
                i = next - 1;
            }
            if (start < paragraph.Length) phrases.Add(paragraph.Substring(start));
            return phrases;
        }

        // 「與/与」前接「參/参/給/给」時屬詞內（如「參與」），不作斷點。
        private static bool IsWordInnerConjunction(string paragraph, int i)
        {
            // Only the previous character is checked, so 參與 stays whole while 你與我 can break after
            // 與.
            char ch = paragraph[i];
            if (ch != '與' && ch != '与') return false;
            return i > 0 && "參参給给".IndexOf(paragraph[i - 1]) >= 0;
        }

        // 以元件實際寬度量測文字排版高。
        private static float PreferredHeight(Text text, string value)
        {
            // Returns 0 for empty text, which LayoutRow treats as having no subtitle. The height
            // is measured at the rect's current width with wrapping on.
            if (string.IsNullOrEmpty(value) || text.font == null) return 0f;
            var settings = text.GetGenerationSettings(new Vector2(text.rectTransform.rect.width, 0f));
            settings.resizeTextForBestFit = false;
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            float ppu = text.pixelsPerUnit > 0f ? text.pixelsPerUnit : 1f;
            return text.cachedTextGeneratorForLayout.GetPreferredHeight(value, settings) / ppu;
        }

        // 類別圖示：取序列化的子圖，缺圖即隱藏圖示。
        private void ApplyIcon(int index)
        {
            // The icon is disabled when there is no sprite, rather than showing an empty image.
            Image icon = _rowIcons[index];
            if (icon == null)
            {
                return;
            }
            Sprite sprite = (_levelIcons != null && index < _levelIcons.Length) ? _levelIcons[index] : null;
            icon.sprite = sprite;
            icon.enabled = sprite != null;
        }

        /// <summary>
        /// Null info is ignored. ApplyTable must run before RefreshRowState because RefreshRowState
        /// reads VisibleRowCount and the reloaded table.
        /// </summary>
        private void Apply(SocietiesMyInfo info)
        {
            if (info == null)
            {
                return;
            }
            SetText(_txtLevel, string.Format(LevelFormat, info.Level));
            ApplyExp(info);
            ApplyTable();          // 以當前語系重排版面，再重繪解鎖狀態
            RefreshRowState(info.Level);
        }

        // EXP 進度：滿級時顯示滿級文字並填滿進度條。
        private void ApplyExp(SocietiesMyInfo info)
        {
            // At max level the label comes from the table message and the bar is full; otherwise
            // ExpLabel and ExpRate are shown.
            if (info.IsMaxLevel)
            {
                SetText(_txtExp, SocietiesLevelTable.Msg(SocietiesLevelTable.MsgMaxLevel, TxtMaxLevel));
                if (_imgExpValue != null)
                {
                    _imgExpValue.fillAmount = 1f;
                }
                return;
            }
            SetText(_txtExp, info.ExpLabel);
            if (_imgExpValue != null)
            {
                _imgExpValue.fillAmount = info.ExpRate;
            }
        }

        // 已解鎖／未解鎖的徽章與狀態標籤配色及文字。
        private void RefreshRowState(int myLevel)
        {
            // A row counts as unlocked when myLevel is at least its level. For example, at level 3
            // rows Lv.1–3 are unlocked and Lv.4 shows its lock text with 4.
            int visible = VisibleRowCount;
            for (int i = 0; i < visible; i++)
            {
                bool done = myLevel >= _table[i].Level;

                if (_rowBadges[i] != null)
                {
                    _rowBadges[i].color = done ? BadgeDone : BadgeLock;
                }

                Text state = _rowStates[i];
                if (state != null)
                {
                    state.text = done
                        ? SocietiesReviewDefine.Localized(LocKeyStateDone, TxtStateDone)
                        : string.Format(SocietiesReviewDefine.Localized(LocKeyStateLock, TxtStateLock), _table[i].Level);
                    state.color = done ? StateDone : StateLock;
                }
                if (_rowStateBgs[i] != null)
                {
                    _rowStateBgs[i].color = done ? StateBgDone : StateBgLock;
                }

                // The check and lock objects are hidden in both states, so the state is shown only
                // through colours and the label.
                SetActive(_rowChecks[i], false);
                SetActive(_rowLocks[i], false);
            }
        }

        /// <summary>
        /// Node lookups go through Utilities.Select; SelectText yields null when the node or its
        /// Text is missing.
        /// </summary>
        private GameObject Select(string node) => Utilities.Select(RootTransformCache, transform, node);
        private Text SelectText(string node) => Select(node)?.GetComponent<Text>();

        /// <summary>
        /// A missing node is skipped silently. The component is reused if present, and OnClickCall
        /// is assigned, so binding again replaces the previous callback.
        /// </summary>
        private void BindClick(string node, System.Action call, SoundType soundType = SoundType.ButtonClick)
        {
            GameObject go = Select(node);
            if (go == null)
            {
                return;
            }
            ClickEventWithSound click = go.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = soundType;
            click.OnClickCall = call;
        }

        /// <summary>
        /// Null-tolerant helpers, so rows or nodes missing from the prefab are skipped instead of
        /// throwing.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }
    }
}
