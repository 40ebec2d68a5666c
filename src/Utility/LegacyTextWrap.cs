/*
 * Adds character-level line breaks to Unity UI Text for CJK locales, in two cooperating parts.
 * LegacyTextAutoWrap is a component that keeps the last string set from outside as its source and
 * re-wraps it whenever the Text's vertices go dirty or its rect changes, if the width, font size,
 * font, text or wrap eligibility differs from its cached values. LegacyTextWrap does the work. It
 * splits each paragraph into unbreakable atoms measured with glyph advances and packs them
 * greedily into lines. It then checks each line with the TextGenerator and narrows the limit on a
 * mismatch. Its SetText methods also shrink the font step by step until the height fits. Texts
 * laid out through SetText are recorded in a static table, which makes AttachAll skip them, and
 * SetText disables any auto-wrap component on the target.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// CJK 언어에서 Text 를 글자 단위로 자동 줄바꿈시키는 컴포넌트。
    /// 원본 문자열을 기억해 두고, 폭·글꼴 크기·글꼴·언어가 바뀌면 원본에서 다시 감싼다。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Text))]
    public class LegacyTextAutoWrap : UIBehaviour
    {
        // 자동 개행을 거는 박스 높이의 최소 줄 수
        private const float MinParagraphLines = 1.8f;
        /// <summary>
        /// The scanned set passed to AttachAll and the _excluded set are swept of destroyed Texts
        /// only once they hold this many entries.
        /// </summary>
        private const int PruneThreshold = 512;

        private Text _text;
        /// <summary>
        /// _source is the last string written by someone else, and _applied is the string this
        /// component last computed; comparing the live text with _applied tells outside writes
        /// apart from this component's own.
        /// </summary>
        private string _source;
        private string _applied;
        /// <summary>
        /// -1 and null never match a real width or size, so the first Refresh always recomputes.
        /// </summary>
        private float _width = -1f;
        private int _fontSize = -1;
        private Font _font;
        private bool _wrapOn;
        private bool _applying;

        /// <summary>
        /// Both are static, shared by every instance: the buffer is cleared after each scan, and
        /// the excluded set lasts for the whole session.
        /// </summary>
        private static readonly List<Text> _scanBuffer = new List<Text>(64);
        private static readonly HashSet<Text> _excluded = new HashSet<Text>();

        /// <summary>
        /// root 아래 Text 를 모두 훑어 적격한 것마다 컴포넌트를 붙인다。언어가 CJK 가 아니면 아무것도 하지 않는다。
        /// scanned 에 이미 있는 Text 는 다시 보지 않고, 파괴된 참조는 목록이 임계를 넘을 때만 비운다。
        /// </summary>
        public static void AttachAll(Transform root, HashSet<Text> scanned)
        {
            if (root == null || scanned == null || !IsCjk()) return;

            if (scanned.Count >= PruneThreshold)
                scanned.RemoveWhere(t => t == null);

            root.GetComponentsInChildren(true, _scanBuffer);
            for (int i = 0; i < _scanBuffer.Count; i++)
            {
                Text text = _scanBuffer[i];
                // The Text is added to scanned before eligibility is checked, so a Text rejected
                // once is not looked at again by later scans with the same set, even if it later
                // becomes eligible.
                if (text == null || !scanned.Add(text) || !IsEligible(text)) continue;
                if (text.GetComponent<LegacyTextAutoWrap>() != null) continue;
                text.gameObject.AddComponent<LegacyTextAutoWrap>();
            }
            _scanBuffer.Clear();
        }

        /// <summary>
        /// 이 Text 를 자동 개행 대상에서 뺀다。컴포넌트가 붙어 있으면 끄고 원본 문자열로 되돌린다。
        /// 컴포넌트는 파괴하지 않는다。
        /// </summary>
        public static void Exclude(Text text)
        {
            if (text == null) return;

            if (_excluded.Count >= PruneThreshold)
                _excluded.RemoveWhere(t => t == null);
            // Recorded before the component is touched so that later AttachAll and IsEligible
            // calls skip this Text even if no component exists yet.
            _excluded.Add(text);

            LegacyTextAutoWrap wrap = text.GetComponent<LegacyTextAutoWrap>();
            if (wrap != null && wrap.enabled)
            {
                // Disabling first unregisters the dirty callback in OnDisable, so writing the
                // source back does not start a rewrap.
                wrap.enabled = false;
                wrap.RestoreSource();
            }
        }

        /// <summary>
        /// 감싸기 전 원본 문자열 기준의 preferredWidth。감싸진 상태가 아니면 Text.preferredWidth 를 그대로 쓴다。
        /// </summary>
        public static float GetSourcePreferredWidth(Text text)
        {
            if (text == null) return 0f;

            LegacyTextAutoWrap wrap = text.GetComponent<LegacyTextAutoWrap>();
            // If the shown text differs from _applied, it was set from outside and not yet
            // wrapped, so the current text already is the source and the normal measurement is
            // right.
            if (wrap == null || !wrap.enabled || wrap._source == null || text.text != wrap._applied)
                return text.preferredWidth;

            TextGenerationSettings settings = text.GetGenerationSettings(Vector2.zero);
            // The source is measured with unconstrained extents and divided by pixelsPerUnit to
            // give layout units, so inserted line breaks do not shorten the result.
            return text.cachedTextGeneratorForLayout.GetPreferredWidth(wrap._source, settings) / text.pixelsPerUnit;
        }

        /// <summary>로컬라이제이션 초기화가 끝났고 현재 언어가 CJK 면 true。</summary>
        public static bool IsCjk()
        {
            LocalizationMGR mgr = MonoSingleton<LocalizationMGR>.Inst;
            // Returns false until localization has finished initializing, so scans run earlier
            // attach nothing.
            return mgr != null && mgr.InitializeCompleted && LocalizationMGR.IsCjkLocale;
        }

        protected override void Awake()
        {
            base.Awake();
            _text = GetComponent<Text>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            if (_text == null) _text = GetComponent<Text>();
            if (_text == null) return;

            // Any vertex-dirty event on the Text, such as a new string or font, now reaches
            // Refresh.
            _text.RegisterDirtyVerticesCallback(OnTextDirty);
            // Text set while the component was disabled is wrapped as soon as it is enabled.
            Refresh();
        }

        protected override void OnDisable()
        {
            if (_text != null) _text.UnregisterDirtyVerticesCallback(OnTextDirty);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // A width change alters where lines break; the enabled check stops work while the
            // component is inactive.
            if (isActiveAndEnabled) Refresh();
        }

        private void OnTextDirty()
        {
            // 감싸기가 문자열을 갈아끼우면 Text 가 다시 더러워지므로 가드로 한 번만 돈다
            Refresh();
        }

        private void Refresh()
        {
            // _applying is set only while this component writes the Text itself.
            if (_applying || _text == null) return;

            string text = _text.text;

            // 적용한 문자열과 다르면 원본이 새로 들어온 것이다
            bool textChanged = text != _applied;
            // Example: outside code sets "가나다라" while _applied holds an earlier wrapped string, so
            // the new string becomes the source. If outside code sets exactly the string last
            // applied, it is taken as unchanged and the old source is kept.
            if (textChanged) _source = text;

            float width = _text.rectTransform.rect.width;
            int fontSize = _text.fontSize;
            Font font = _text.font;
            // Checked on every refresh, so turning on Best Fit or leaving a CJK locale makes the
            // next refresh write the unwrapped source back.
            bool wrapOn = CanWrap(_text) && IsCjk();

            // Dirty events that change none of these inputs, such as colour changes, return here
            // without rebuilding.
            if (!textChanged && wrapOn == _wrapOn && Mathf.Approximately(width, _width) &&
                fontSize == _fontSize && font == _font)
            {
                return;
            }

            _width = width;
            _fontSize = fontSize;
            _font = font;
            _wrapOn = wrapOn;

            // 비CJK 는 원본을 그대로 둔다
            string applied = wrapOn ? LegacyTextWrap.WrapLines(_text, _source) : _source;
            // Stored even when nothing is written below, so the next refresh recognises the
            // current text as this component's own output.
            _applied = applied;

            // Skipping an identical assignment avoids dirtying the Text again.
            if (applied == text) return;

            _applying = true;
            try
            {
                _text.text = applied;
            }
            finally
            {
                // Cleared in finally so an exception during assignment cannot leave later
                // refreshes blocked.
                _applying = false;
            }
        }

        /// <summary>
        /// 감싼 문자열이 그대로 표시 중이면 원본으로 되돌린다。
        /// </summary>
        private void RestoreSource()
        {
            // Restores only while the shown text is still this component's output and actually
            // differs from the source.
            if (_text == null || _source == null || _text.text != _applied || _applied == _source) return;

            _applying = true;
            try
            {
                _text.text = _source;
            }
            finally
            {
                _applying = false;
            }
            // With _applied equal to the source, a later Refresh sees the text as already handled
            // instead of as new input.
            _applied = _source;
        }

        /// <summary>
        /// 가로 Wrap 이고 Best Fit 이 꺼져 있는지。
        /// </summary>
        private static bool CanWrap(Text text)
        {
            return text.horizontalOverflow == HorizontalWrapMode.Wrap &&
                   !text.resizeTextForBestFit;
        }

        private static bool IsEligible(Text text)
        {
            if (!CanWrap(text)) return false;

            // 가로 방향 크기 맞춤이 걸린 Text 는 제외하고, 세로 맞춤이면 높이 검사를 건너뛴다
            ContentSizeFitter fitter = text.GetComponent<ContentSizeFitter>();
            bool autoHeight = false;
            if (fitter != null && fitter.enabled)
            {
                // A Text whose width is fitted horizontally takes its width from its own content,
                // so it is never wrapped here.
                if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained) return false;
                autoHeight = fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained;
            }

            // 입력 필드 안의 Text 와 LegacyTextClickMulti 가 붙은 Text 는 감싸지 않는다
            if (text.GetComponentInParent<InputField>(true) != null) return false;
            if (text.GetComponent<LegacyTextClickMulti>() != null) return false;

            // LegacyTextWrap.SetText 계열이 관리하는 Text 는 그쪽에서 이미 줄바꿈한다
            if (LegacyTextWrap.IsManaged(text)) return false;

            // Exclude 로 등록된 Text
            if (_excluded.Contains(text)) return false;

            // A vertically fitted Text grows with its lines, so the height check below does not
            // apply.
            if (autoHeight) return true;

            // 박스에 여러 줄이 들어갈 높이일 때만
            float lineHeight = text.fontSize * Mathf.Max(text.lineSpacing, 1f);
            // Example: fontSize 20 and lineSpacing 1 give lineHeight 20, so the rect needs a
            // height of at least 36; a 30-high box stays unwrapped. lineSpacing below 1 counts as
            // 1.
            return text.rectTransform.rect.height >= lineHeight * MinParagraphLines;
        }
    }

    /// <summary>
    /// CJK 문자열을 글자 단위로 줄바꿈하고, 박스 높이에 들어갈 때까지 글꼴 크기를 줄이는 도구。
    /// 금칙 문자(줄 머리·줄 끝)와 숫자·영문 덩어리, 숫자 뒤 단위 글자는 나누지 않는다。
    /// </summary>
    public static class LegacyTextWrap
    {
        /// <summary>
        /// The width margin is max(2, size × 0.08): size 20 gives 2, size 30 gives 2.4.
        /// HeightSafety adds one unit of slack to the height check.
        /// </summary>
        private const float WidthSafety = 2f;
        private const float WidthSafetyRatio = 0.08f;
        private const float HeightSafety = 1f;
        private const int FontSizeStep = 2;
        /// <summary>
        /// Without an explicit minimum, the smallest size is max(12, round(base × 0.7)): base 30
        /// gives 21, base 14 gives 12. Sizes drop in steps of 2.
        /// </summary>
        private const float MinFontSizeRatio = 0.7f;
        private const int MinFontSizeFloor = 12;
        /// <summary>
        /// A '&lt;' whose '&gt;' lies more than 32 characters later is treated as ordinary text
        /// instead of a tag.
        /// </summary>
        private const int MaxTagLength = 32;
        private const int MaxRetryCount = 4;
        private const int PruneThreshold = 64;
        /// <summary>
        /// After a digit, up to two following characters stay on the same line as the number.
        /// </summary>
        private const int UnitMaxLength = 2;
        private const char NoBreakSpace = '\u00A0';

        // 줄 머리에 올 수 없는 문자
        private const string NoLineStart = "，。、；：！？）〕］｝」』》〉】…‥～％・ー”’!?;)";

        // 줄 끝에 올 수 없는 문자
        private const string NoLineEnd = "（〔［｛「『《〈【“‘(";

        /// <summary>
        /// Maps each Text to its base font size; being a key here is what IsManaged reports, and
        /// entries leave only through Prune once their Text is destroyed.
        /// </summary>
        private static readonly Dictionary<Text, int> _baseFontSizes = new Dictionary<Text, int>();
        /// <summary>
        /// These buffers are shared by every call and reset at the start of each use, so calls must
        /// not interleave.
        /// </summary>
        private static readonly List<Atom> _atoms = new List<Atom>(64);
        private static readonly List<Text> _deadKeys = new List<Text>(16);
        private static readonly StringBuilder _builder = new StringBuilder(256);

        /// <summary>
        /// Set by Build before any measuring and read by MeasureChar.
        /// </summary>
        private static Font _font;
        private static FontStyle _style;
        private static int _size;

        /// <summary>
        /// Width is the sum of glyph advances; IsSpace is true only for a standalone space atom and
        /// is cleared when anything is merged into it.
        /// </summary>
        private struct Atom
        {
            public string Value;
            public float Width;
            public bool IsSpace;
        }

        /// <summary>
        /// 처음 본 글꼴 크기를 기준으로 줄바꿈해 넣는다。자동 개행 컴포넌트는 끈다。
        /// </summary>
        public static void SetText(Text target, string value, int minFontSize = 0)
        {
            if (target == null) return;

            LegacyTextAutoWrap autoWrap = target.GetComponent<LegacyTextAutoWrap>();
            // Disabled so the component does not rewrap the string laid out here.
            if (autoWrap != null && autoWrap.enabled) autoWrap.enabled = false;

            // The size recorded on first sight is reused, so a later call starts from the original
            // size, not one shrunk by an earlier call.
            Layout(target, value, BaseFontSize(target), minFontSize);
        }

        /// <summary>
        /// 지정한 기준 글꼴 크기로 줄바꿈해 넣는다。baseFontSize 가 0 이하이면 기억해 둔 크기를 쓴다。
        /// </summary>
        public static void SetTextWithBaseFontSize(Text target, string value, int baseFontSize, int minFontSize = 0)
        {
            if (target == null) return;

            LegacyTextAutoWrap autoWrap = target.GetComponent<LegacyTextAutoWrap>();
            if (autoWrap != null && autoWrap.enabled) autoWrap.enabled = false;

            if (baseFontSize <= 0)
            {
                baseFontSize = BaseFontSize(target);
            }
            else
            {
                // A new target arriving at a full table first drops destroyed entries; an explicit
                // size always replaces the stored one.
                if (!_baseFontSizes.ContainsKey(target) && _baseFontSizes.Count >= PruneThreshold) Prune();
                _baseFontSizes[target] = baseFontSize;
            }

            Layout(target, value, baseFontSize, minFontSize);
        }

        /// <summary>
        /// 현재 글꼴 크기와 Text 폭으로 줄바꿈한 문자열을 돌려준다 (Text 는 바꾸지 않는다)。
        /// </summary>
        public static string WrapLines(Text target, string value)
        {
            if (target == null || string.IsNullOrEmpty(value) || target.font == null) return value;

            float width = target.rectTransform.rect.width;
            // A width of 1 or less, as on a rect not yet laid out, returns the string unwrapped.
            if (width <= 1f) return value;

            return Wrap(target, value, width, target.fontSize);
        }

        /// <summary>SetText 계열이 기준 글꼴 크기를 기억하고 있는 Text 인지。</summary>
        public static bool IsManaged(Text target)
        {
            return target != null && _baseFontSizes.ContainsKey(target);
        }

        private static void Layout(Text target, string value, int baseSize, int minFontSize)
        {
            // The base size is restored first, so even the early-return path leaves the Text at
            // its base size.
            target.fontSize = baseSize;
            RectTransform rectTransform = target.rectTransform;
            float width = rectTransform.rect.width;
            if (string.IsNullOrEmpty(value) || target.font == null || width <= 1f)
            {
                target.text = value;
                return;
            }

            // 세로 크기 맞춤이 걸려 있으면 높이 제한 없음
            float height = HasAutoHeight(target) ? 0f : rectTransform.rect.height;
            int minSize = minFontSize > 0
                ? minFontSize
                : Mathf.Max(MinFontSizeFloor, Mathf.RoundToInt(baseSize * MinFontSizeRatio));
            // A minimum above the base size is clamped to it, giving a single pass at the base
            // size.
            if (minSize > baseSize) minSize = baseSize;

            string wrapped = value;
            int size = baseSize;
            // Example: base 30 and minimum 21 try 30, 28, 26, 24 and 22. After 22, the next step
            // gives 20, which is raised to 21. That last try ends the loop whether or not it fits.
            while (true)
            {
                if (size < minSize) size = minSize;
                target.fontSize = size;
                wrapped = Wrap(target, value, width, size);
                if (size <= minSize || FitsHeight(target, wrapped, width, height)) break;
                size -= FontSizeStep;
            }
            target.text = wrapped;
        }

        private static string Wrap(Text target, string value, float width, int size)
        {
            float margin = Mathf.Max(WidthSafety, size * WidthSafetyRatio);
            // Lines are packed to a limit below the real width because summed glyph advances can
            // differ from what the TextGenerator measures.
            float limit = width - margin;
            string result = value;
            for (int retry = 0; retry < MaxRetryCount; retry++)
            {
                result = Build(target, value, limit, size);

                // 글리프 advance 합과 실측이 어긋나 넘치는 줄이 있으면 한도를 좁혀 다시 만든다
                if (LinesFit(target, result, width)) break;
                limit -= margin;
                if (limit <= size) break;
            }
            return result;
        }

        private static string Build(Text target, string value, float limit, int size)
        {
            _font = target.font;
            _style = target.fontStyle;
            _size = size;
            // Dynamic fonts rasterise the needed glyphs at this size so MeasureChar can read their
            // advances.
            if (_font.dynamic) _font.RequestCharactersInTexture(value, size, _style);

            _builder.Length = 0;
            int start = 0;
            // Existing line breaks are kept, and each paragraph is wrapped on its own. Using <=
            // handles a trailing newline: "ab\n" yields "ab" and then an empty paragraph.
            while (start <= value.Length)
            {
                int end = value.IndexOf('\n', start);
                if (end < 0) end = value.Length;

                BuildAtoms(value.Substring(start, end - start), target.supportRichText);
                AppendWrapped(limit);

                if (end >= value.Length) break;
                _builder.Append('\n');
                start = end + 1;
            }
            return _builder.ToString();
        }

        /// <summary>
        /// 한 단락을 줄바꿈할 수 없는 덩어리(Atom)로 나눈다。
        /// </summary>
        private static void BuildAtoms(string paragraph, bool richText)
        {
            _atoms.Clear();
            // afterNoLineEnd glues the next character to an opening bracket; unitBudget counts how
            // many more characters may still join a preceding number; prevGlue joins consecutive
            // glue runs.
            bool afterNoLineEnd = false;
            int unitBudget = 0;
            bool prevGlue = false;
            int i = 0;
            while (i < paragraph.Length)
            {
                char c = paragraph[i];

                // 리치 텍스트 태그는 폭 없이 앞 덩어리에 붙인다
                if (richText && c == '<')
                {
                    int close = paragraph.IndexOf('>', i + 1);
                    // An unclosed or over-long '<' falls through and is handled as an ordinary
                    // character.
                    if (close > 0 && close - i <= MaxTagLength)
                    {
                        AppendToLast(paragraph.Substring(i, close - i + 1));
                        i = close + 1;
                        continue;
                    }
                }

                if (IsSpaceChar(c))
                {
                    // 숫자와 뒤따르는 단위 글자 사이의 공백은 떼지 않는다
                    bool keepWithUnit = unitBudget > 0 && IsUnitChar(paragraph, i + 1);
                    // A kept space is merged, not stored as a space atom, so it can never become a
                    // break point.
                    AddAtom(paragraph.Substring(i, 1), MeasureChar(c), !keepWithUnit, keepWithUnit);
                    afterNoLineEnd = false;
                    prevGlue = false;
                    if (!keepWithUnit) unitBudget = 0;
                    i++;
                    continue;
                }

                int start = i;
                float width = 0f;
                bool isUnit = false;
                bool isGlue = IsGlue(c);
                if (isGlue)
                {
                    // 숫자·영문 등은 이어지는 만큼 한 덩어리
                    for (; i < paragraph.Length && IsGlue(paragraph[i]); i++)
                        width += MeasureChar(paragraph[i]);
                }
                else
                {
                    width = MeasureChar(c);
                    isUnit = unitBudget > 0;
                    i++;
                }

                // Examples: in "（가", '가' joins the bracket; in "가。", '。' joins the preceding '가'.
                // The line-start check looks only at the first character of a glue run.
                bool merge = afterNoLineEnd || isUnit || (isGlue && prevGlue) || NoLineStart.IndexOf(c) >= 0;
                AddAtom(paragraph.Substring(start, i - start), width, false, merge);

                char last = paragraph[i - 1];
                afterNoLineEnd = NoLineEnd.IndexOf(last) >= 0;
                prevGlue = isGlue;
                // A trailing digit opens a budget of two unit characters, each unit character
                // spends one, and anything else closes it.
                if (last >= '0' && last <= '9') unitBudget = UnitMaxLength;
                else if (isUnit) unitBudget--;
                else unitBudget = 0;
            }
        }

        private static void AppendWrapped(float limit)
        {
            float lineWidth = 0f;
            for (int i = 0; i < _atoms.Count; i++)
            {
                Atom atom = _atoms[i];

                // 줄 머리의 공백은 버린다
                if (atom.IsSpace && lineWidth <= 0f) continue;

                // A break happens only on a non-empty line, so an atom wider than the limit on an
                // empty line goes to the character-level split below.
                if (lineWidth > 0f && lineWidth + atom.Width > limit)
                {
                    BreakLine();
                    lineWidth = 0f;
                    // The space that would overflow the line is dropped, not carried to the next
                    // line.
                    if (atom.IsSpace) continue;
                }

                if (atom.Width > limit)
                {
                    // Returns the width of the last partial line, so the next atom continues after
                    // it.
                    lineWidth = AppendOversized(atom, limit, lineWidth);
                }
                else
                {
                    _builder.Append(atom.Value);
                    lineWidth += atom.Width;
                }
            }
        }

        /// <summary>한 줄보다 긴 덩어리는 글자 단위로 나눠 넣는다。</summary>
        private static float AppendOversized(Atom atom, float limit, float lineWidth)
        {
            for (int i = 0; i < atom.Value.Length; i++)
            {
                char c = atom.Value[i];
                float width = MeasureChar(c);
                if (lineWidth > 0f && lineWidth + width > limit)
                {
                    BreakLine();
                    lineWidth = 0f;
                }
                _builder.Append(c);
                lineWidth += width;
            }
            return lineWidth;
        }

        /// <summary>줄 끝 공백을 지우고 개행한다。</summary>
        private static void BreakLine()
        {
            // Trailing spaces, tabs and no-break spaces are trimmed so they do not count toward
            // the line's width.
            while (_builder.Length > 0 && IsSpaceChar(_builder[_builder.Length - 1]))
                _builder.Length--;
            _builder.Append('\n');
        }

        private static void AddAtom(string value, float width, bool isSpace, bool mergePrevious)
        {
            // With no previous atom, a merge request falls back to a new atom that keeps the given
            // IsSpace.
            if (mergePrevious && _atoms.Count > 0)
            {
                Atom last = _atoms[_atoms.Count - 1];
                last.Value += value;
                last.Width += width;
                last.IsSpace = false;
                _atoms[_atoms.Count - 1] = last;
                return;
            }

            _atoms.Add(new Atom { Value = value, Width = width, IsSpace = isSpace });
        }

        private static void AppendToLast(string value)
        {
            // Tags add no width; one at the start of a paragraph becomes its own zero-width atom.
            AddAtom(value, 0f, false, _atoms.Count > 0);
        }

        /// <summary>숫자·영문과 그에 붙는 기호는 떼지 않는다。</summary>
        private static bool IsGlue(char c)
        {
            // Only ASCII digits and letters count, so full-width digits and letters break like CJK
            // characters.
            if (c >= '0' && c <= '9') return true;
            if (c >= 'A' && c <= 'Z') return true;
            if (c >= 'a' && c <= 'z') return true;

            switch (c)
            {
                case '%':
                case '\'':
                case '(':
                case ')':
                case '+':
                case ',':
                case '-':
                case '.':
                case '/':
                case ':':
                case '~':
                case '’':
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsUnitChar(string paragraph, int index)
        {
            if (index >= paragraph.Length) return false;

            char c = paragraph[index];
            // A unit character is anything that is not a space, a tag start or glue, such as a CJK
            // character or full-width punctuation.
            return !IsSpaceChar(c) && c != '<' && !IsGlue(c);
        }

        private static bool IsSpaceChar(char c)
        {
            return c == ' ' || c == '\t' || c == NoBreakSpace;
        }

        private static float MeasureChar(char c)
        {
            if (_font != null &&
                _font.GetCharacterInfo(c, out CharacterInfo info, _font.dynamic ? _size : 0, _style))
            {
                return info.advance;
            }
            return _size;
        }

        /// <summary>모든 줄의 실측 폭이 width 이하인지。</summary>
        private static bool LinesFit(Text target, string value, float width)
        {
            TextGenerationSettings settings = target.GetGenerationSettings(Vector2.zero);
            settings.resizeTextForBestFit = false;
            // Horizontal overflow stops the generator from wrapping on its own, so each line is
            // measured as built.
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            TextGenerator generator = target.cachedTextGeneratorForLayout;
            float pixelsPerUnit = PixelsPerUnit(target);

            int start = 0;
            while (start <= value.Length)
            {
                int end = value.IndexOf('\n', start);
                if (end < 0) end = value.Length;

                // Empty lines have no width and are skipped.
                if (end > start)
                {
                    string line = value.Substring(start, end - start);
                    if (generator.GetPreferredWidth(line, settings) / pixelsPerUnit > width) return false;
                }

                if (end >= value.Length) break;
                start = end + 1;
            }
            return true;
        }

        private static bool FitsHeight(Text target, string value, float width, float height)
        {
            if (height <= 0f) return true;

            // Here the generator wraps at the real width on top of the inserted breaks, and the
            // measured height gets one unit of slack.
            TextGenerationSettings settings = target.GetGenerationSettings(new Vector2(width, 0f));
            settings.resizeTextForBestFit = false;
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            settings.verticalOverflow = VerticalWrapMode.Overflow;
            return target.cachedTextGeneratorForLayout.GetPreferredHeight(value, settings) / PixelsPerUnit(target)
                   <= height + HeightSafety;
        }

        private static float PixelsPerUnit(Text target)
        {
            float pixelsPerUnit = target.pixelsPerUnit;
            // A pixelsPerUnit of 0 or less falls back to 1, which keeps the division defined.
            return pixelsPerUnit > 0f ? pixelsPerUnit : 1f;
        }

        private static bool HasAutoHeight(Text target)
        {
            ContentSizeFitter fitter = target.GetComponent<ContentSizeFitter>();
            return fitter != null && fitter.enabled &&
                   fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained;
        }

        /// <summary>처음 본 글꼴 크기를 기준 크기로 기억해 둔다。</summary>
        private static int BaseFontSize(Text target)
        {
            // Once recorded, the size is kept, even if the Text's fontSize is later changed by
            // other code.
            if (_baseFontSizes.TryGetValue(target, out int size)) return size;

            if (_baseFontSizes.Count >= PruneThreshold) Prune();

            size = target.fontSize;
            _baseFontSizes[target] = size;
            return size;
        }

        /// <summary>파괴된 Text 의 기록을 지운다。</summary>
        private static void Prune()
        {
            _deadKeys.Clear();
            foreach (KeyValuePair<Text, int> pair in _baseFontSizes)
            {
                // Destroyed Texts compare equal to null through Unity's == overload, while the
                // stored reference still removes the entry. Keys are collected first because a
                // Dictionary cannot be changed while it is being enumerated.
                if (pair.Key == null) _deadKeys.Add(pair.Key);
            }

            for (int i = 0; i < _deadKeys.Count; i++)
                _baseFontSizes.Remove(_deadKeys[i]);

            _deadKeys.Clear();
        }
    }
}
