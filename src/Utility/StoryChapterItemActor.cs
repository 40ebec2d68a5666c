/*
 * Renders one chapter row of the story list. A row style is cycled by semester index, and the
 * title is split into a label line and a content line. Boss artwork is chosen by skin id, and the
 * lock, clear, red-point, reward and score-hint indicators come from the chapter status.
 * ConfigureCell runs a fixed order: style, then content and layout, then status. Status must come
 * last because the lock effect is shown only after ApplyContent has given it a sprite. Clicks go
 * to callbacks set through RegisterEvent, and the main click also passes the row's own transform.
 */
using System;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class StoryChapterItemActor : MonoBehaviour
    {
        /// <summary>
        /// Per-semester look: card frame, reward button sprite and label colour. It is picked by
        /// semesterIndex modulo the array length.
        /// </summary>
        [Serializable]
        private class RowStyle
        {
            public Sprite Card;
            public Sprite RewardButton;
            public Color LabelColor = Color.white;
        }

        /// <summary>
        /// A boss art set, matched by Key against the string produced by ToBossKey.
        /// </summary>
        [Serializable]
        private class BossArt
        {
            public string Key;
            public Sprite Boss;
            public Sprite Contour;
            public Sprite Locked;
        }

        private const string LOC_KEY_REWARD = "7223";
        private const string LOC_KEY_LOCKED = "7207";
        private const string REWARD_ARROW = " ›";

        // 修飾符號（外框）＜...＞ 與 （外括號）<...>
        private static readonly char[] LabelBrackets = { '＜', '＞', '<', '>' };

        [SerializeField] private Image img_Frame;
        [SerializeField] private Image img_Contour;
        [SerializeField] private Image img_Boss;
        [SerializeField] private Image img_LockFx;
        [SerializeField] private Text TitleText;
        [SerializeField] private Text _txtTitleContent;
        [SerializeField] private Text _txtReward;
        [SerializeField] private Button btn_click;
        [SerializeField] private Button btn_Outline;
        [SerializeField] private Image img_RewardButton;
        [SerializeField] private GameObject img_Clear;
        [SerializeField] private GameObject img_RedPoint;
        [SerializeField] private GameObject _scoreLockBg;
        [SerializeField] private Text _txtScoreLock;

        [SerializeField] private RowStyle[] _styles;
        [SerializeField] private BossArt[] _bossArts;
        [SerializeField] private BossArt _placeholderBoss;

        private const float COPY_TOP = 123f;
        private const float COPY_HEIGHT = 178f;
        private const float COPY_GAP = 12f;
        private const float LABEL_HEIGHT = 43f;
        private const int TITLE_MAX_FONT_SIZE = 48;
        private const int TITLE_MIN_FONT_SIZE = 34;
        private const int TITLE_MAX_FONT_SIZE_EN = 40;
        private const int TITLE_MIN_FONT_SIZE_EN = 28;
        // 副标題字較大、行距較疏：EN 內文固定壓行距，避免兩行貼框。
        private const float TITLE_LINE_HEIGHT_RATIO_EN = 0.9593495f;
        /// <summary>
        /// Content line spacing as authored, captured once on the first layout. The value -1 means
        /// it has not been captured yet. Keeping the original means the EN scaling never compounds
        /// when the row is reused.
        /// </summary>
        private float _titleLineSpacing = -1f;

        private Action<StoryChapterInfo, Transform> _clickCallback;
        private Action<StoryChapterInfo> _outlineCallback;
        private StoryChapterInfo _data;

        public StoryChapterInfo Data => _data;

        public void Initialize()
        {
            if (btn_click != null)
            {
                btn_click.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClick;
            }

            if (btn_Outline != null)
            {
                btn_Outline.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickOutline;
            }
        }

        public void ConfigureCell(StoryChapterInfo info, int semesterIndex, int chapterIndex)
        {
            _data = info;
            // A null chapter only clears the stored data, and the row keeps whatever it displayed
            // before.
            if (_data == null)
            {
                return;
            }

            // Styles cycle: with two styles, semester index 3 uses style 1.
            ApplyStyle(_styles[semesterIndex % _styles.Length]);
            ApplyContent();
            ApplyStatus();
        }

        public void RegisterEvent(Action<StoryChapterInfo, Transform> clickCallback,
            Action<StoryChapterInfo> outlineCallback)
        {
            _clickCallback = clickCallback;
            _outlineCallback = outlineCallback;
        }

        private void OnClick()
        {
            _clickCallback?.Invoke(_data, transform);
        }

        private void OnClickOutline()
        {
            if (_data == null)
            {
                return;
            }

            _outlineCallback?.Invoke(_data);
        }

        private void ApplyStyle(RowStyle style)
        {
            img_Frame.sprite = style.Card;
            img_RewardButton.sprite = style.RewardButton;
            TitleText.color = style.LabelColor;
        }

        private void ApplyContent()
        {
            var title = LocalizationMGR.Inst.GetLocalizedString(_data.ChapterName) ?? string.Empty;
            // The localized chapter name holds the label and the content separated by a newline. A
            // missing string becomes empty, which gives an empty label and content. Lines after
            // the second are not shown.
            var parts = title.Split('\n');
            // The label is trimmed of whitespace and then of both bracket styles at either end, so
            // "<Prologue>" becomes "Prologue".
            TitleText.text = parts.Length > 0 ? parts[0].Trim().Trim(LabelBrackets) : string.Empty;
            _txtTitleContent.text = parts.Length > 1 ? parts[1] : string.Empty;
            LayoutCopy();

            var style = ResolveBossArt(_data.SkinId);
            img_Boss.sprite = style.Boss;
            img_Contour.sprite = style.Contour;
            img_LockFx.sprite = style.Locked;
        }

        // 标签和内容分别用半高度 Text，让标签与内容的间距固定；只有内文按最大字级动态缩小。
        private void LayoutCopy()
        {
            if (_titleLineSpacing < 0f)
            {
                _titleLineSpacing = _txtTitleContent.lineSpacing;
            }

            // Locales other than CJK get smaller font sizes and line spacing scaled to about 96%
            // of the captured value.
            var compactTitleLocale = !LocalizationMGR.IsCjkLocale;
            _txtTitleContent.lineSpacing = compactTitleLocale
                ? _titleLineSpacing * TITLE_LINE_HEIGHT_RATIO_EN
                : _titleLineSpacing;
            var minFontSize = compactTitleLocale ? TITLE_MIN_FONT_SIZE_EN : TITLE_MIN_FONT_SIZE;
            var copyMaxHeight = COPY_TOP;
            var fontSize = compactTitleLocale ? TITLE_MAX_FONT_SIZE_EN : TITLE_MAX_FONT_SIZE;
            _txtTitleContent.fontSize = fontSize;
            // Shrinks the content font in steps of 2 from the maximum until its preferred height
            // fits within 123 or the minimum is reached. CJK goes from 48 down to 34 and other
            // locales from 40 down to 28; both land exactly on the minimum.
            while (fontSize > minFontSize && _txtTitleContent.preferredHeight > copyMaxHeight)
            {
                fontSize -= 2;
                _txtTitleContent.fontSize = fontSize;
            }

            // Empty content takes no height and no gap. Otherwise the height is capped at 123,
            // even if the text still overflows at the minimum font.
            var contentHeight = string.IsNullOrEmpty(_txtTitleContent.text)
                ? 0f
                : Mathf.Min(_txtTitleContent.preferredHeight, copyMaxHeight);
            var totalHeight = LABEL_HEIGHT + (contentHeight > 0f ? COPY_GAP + contentHeight : 0f);
            // Centres the label-plus-content block vertically in the 178-high copy area that
            // starts at 123. Content of height 100 gives a total of 43+12+100=155 and a top of
            // 123+(178-155)/2=134.5. That places the label at -134.5 and the content at -189.5.
            // With no content, the label sits at 123+(178-43)/2=190.5.
            var copyTop = COPY_TOP + (COPY_HEIGHT - totalHeight) * 0.5f;
            var labelRect = TitleText.rectTransform;
            labelRect.anchoredPosition = new Vector2(labelRect.anchoredPosition.x, -copyTop);

            var contentRect = _txtTitleContent.rectTransform;
            contentRect.anchoredPosition = new Vector2(
                contentRect.anchoredPosition.x,
                -(copyTop + LABEL_HEIGHT + COPY_GAP));
            contentRect.sizeDelta = new Vector2(contentRect.sizeDelta.x, contentHeight);
        }

        private void ApplyStatus()
        {
            var isLocked = _data.Status == StoryChapterStatus.Locked;
            // The clear badge shows only for Cleared. The lock effect shows only for Locked, and
            // only when the resolved boss art has a locked sprite. The red point is suppressed
            // while the chapter is locked.
            SetActiveIfChanged(img_Clear, _data.Status == StoryChapterStatus.Cleared);
            SetActiveIfChanged(img_LockFx.gameObject, isLocked && img_LockFx.sprite != null);
            SetActiveIfChanged(img_RedPoint, !isLocked && _data.HasRedPoint);
            if (_txtReward != null)
            {
                // The text is looked up by key, with the three literal strings passed as
                // fallbacks; the reward text also gets the arrow suffix.
                _txtReward.text = isLocked
                    ? FallbackText.Get(LOC_KEY_LOCKED, "未解鎖", "未解锁", "Locked")
                    : FallbackText.Get(LOC_KEY_REWARD, "獎勵", "奖励", "Rewards") + REWARD_ARROW;
            }

            // The score hint background and text appear only for a locked chapter with a non-empty
            // hint. While hidden, the text is left unchanged.
            var showScoreLock = isLocked && !string.IsNullOrEmpty(_data.ScoreHint);
            SetActiveIfChanged(_scoreLockBg, showScoreLock);
            if (_txtScoreLock != null)
            {
                SetActiveIfChanged(_txtScoreLock.gameObject, showScoreLock);
                if (showScoreLock)
                {
                    _txtScoreLock.text = _data.ScoreHint;
                }
            }
        }

        private BossArt ResolveBossArt(int skinId)
        {
            // A skin id of 0 or below, a missing array or no matching key all fall back to the
            // placeholder art.
            if (skinId > 0 && _bossArts != null)
            {
                var key = ToBossKey(skinId);
                for (var i = 0; i < _bossArts.Length; i++)
                {
                    if (_bossArts[i] != null && _bossArts[i].Key == key)
                    {
                        return _bossArts[i];
                    }
                }
            }

            return _placeholderBoss;
        }

        private static string ToBossKey(int skinId)
        {
            // Ids from 100000 to 189999 drop their last two digits and keep the next three,
            // zero-padded: 123456 gives "234" and 100700 gives "007". Any other id uses its plain
            // decimal form.
            if (skinId >= 100000 && skinId < 190000)
            {
                return (skinId / 100 % 1000).ToString("D3");
            }

            return skinId.ToString();
        }

        private static void SetActiveIfChanged(GameObject go, bool active)
        {
            // Tolerates unassigned optional objects and skips SetActive when the state already
            // matches.
            if (go == null || go.activeSelf == active)
            {
                return;
            }

            go.SetActive(active);
        }
    }
}
