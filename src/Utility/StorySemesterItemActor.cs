/*
 * Renders one semester card in the story list. Card and arrow sprites and positions come from a
 * style cycled by index, and a paper sprite is cycled separately. The name, theme and progress
 * texts use font sizes that depend on locale and lock state. A semester counts as unlocked only
 * when it is unlocked and not marked coming soon. That flag drives the theme text, the arrow
 * direction, the lock overlays and the red point. The paper and chapter mask are exposed so the
 * list view can move them into its own layers, and a click forwards the semester to the toggle
 * callback.
 */
using System;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class StorySemesterItemActor : MonoBehaviour
    {
        /// <summary>
        /// Per-index card look. The up and down arrow sprites each have their own position, and the
        /// divider line gets its own position and width.
        /// </summary>
        [Serializable]
        private class CardStyle
        {
            public Sprite Card;
            public Sprite ArrowDown;
            public Sprite ArrowUp;
            public Vector2 ArrowDownPos;
            public Vector2 ArrowUpPos;
            public Vector2 LinePos;
            public float LineWidth;
        }

        private const string LOC_KEY_LOCKED = "7207";
        private const string LOC_KEY_COMING_SOON = "8386";
        private const int NAME_FONT_SIZE = 36;
        private const int THEME_FONT_SIZE = 64;
        private const int LOCKED_THEME_FONT_SIZE = 58;
        private const int PROGRESS_FONT_SIZE = 34;
        private const int LOCK_HINT_FONT_SIZE = 29;
        private const int NAME_FONT_SIZE_EN = 30;
        private const int THEME_FONT_SIZE_EN = 49;
        private const int LOCKED_THEME_FONT_SIZE_EN = 47;
        private const int PROGRESS_FONT_SIZE_EN = 25;
        private const int LOCK_HINT_FONT_SIZE_EN = 25;

        [SerializeField] private Button btn_click;
        [SerializeField] private Image img_Card;
        [SerializeField] private Image img_Arrow;
        [SerializeField] private GameObject img_Lock;
        [SerializeField] private GameObject img_LockMask;
        [SerializeField] private Text txt_Name;
        [SerializeField] private Image img_Line;
        [SerializeField] private Text txt_Theme;
        [SerializeField] private Text txt_Progress;
        [SerializeField] private GameObject img_RedPoint;
        [SerializeField] private Image img_Paper;
        /// <summary>
        /// Container for this semester's chapter rows. The list view reparents it and sets its
        /// height.
        /// </summary>
        [SerializeField] private RectTransform _chapterMask;

        [SerializeField] private CardStyle[] _styles;
        [SerializeField] private Sprite[] _paperSprites;

        private Action<StorySemesterInfo> _toggleCallback;
        private StorySemesterInfo _data;

        public StorySemesterInfo Data => _data;
        public RectTransform Paper => img_Paper.rectTransform;
        public RectTransform ChapterMask => _chapterMask;

        public void Initialize()
        {
            if (btn_click != null)
            {
                btn_click.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClick;
            }
        }

        public void RegisterEvent(Action<StorySemesterInfo> toggle)
        {
            _toggleCallback = toggle;
        }

        public void ConfigureCell(StorySemesterInfo info, int index)
        {
            _data = info;
            if (_data == null)
            {
                return;
            }

            var unlocked = _data.IsUnlocked && !_data.IsComingSoon;
            // Card style and paper sprite cycle independently: with three styles and two papers,
            // index 4 uses style 1 and paper 0.
            var style = _styles[index % _styles.Length];
            img_Card.sprite = style.Card;
            img_Paper.sprite = _paperSprites[index % _paperSprites.Length];

            img_Line.rectTransform.anchoredPosition = style.LinePos;
            img_Line.rectTransform.sizeDelta = new Vector2(style.LineWidth, img_Line.rectTransform.sizeDelta.y);

            // Any locale other than CJK uses the smaller _EN font sizes.
            var compactEnglish = !LocalizationMGR.IsCjkLocale;

            if (txt_Name != null)
            {
                var nameFontSize = compactEnglish ? NAME_FONT_SIZE_EN : NAME_FONT_SIZE;
                txt_Name.fontSize = nameFontSize;
                // The best-fit maximum is set to the same size, so the text can shrink from it but
                // never grow past it.
                txt_Name.resizeTextMaxSize = nameFontSize;
                txt_Name.text = _data.Name;
            }

            if (txt_Theme != null)
            {
                var themeFontSize = unlocked
                    ? (compactEnglish ? THEME_FONT_SIZE_EN : THEME_FONT_SIZE)
                    : (compactEnglish ? LOCKED_THEME_FONT_SIZE_EN : LOCKED_THEME_FONT_SIZE);
                txt_Theme.fontSize = themeFontSize;
                txt_Theme.resizeTextMaxSize = themeFontSize;
                txt_Theme.text = ResolveTheme(unlocked);
            }

            if (txt_Progress != null)
            {
                // Unlike the theme, the progress size follows IsUnlocked alone. A coming-soon
                // semester that is unlocked therefore keeps the regular progress size.
                var progressFontSize = _data.IsUnlocked
                    ? (compactEnglish ? PROGRESS_FONT_SIZE_EN : PROGRESS_FONT_SIZE)
                    : (compactEnglish ? LOCK_HINT_FONT_SIZE_EN : LOCK_HINT_FONT_SIZE);
                txt_Progress.fontSize = progressFontSize;
                txt_Progress.resizeTextMaxSize = progressFontSize;
                txt_Progress.text = _data.ProgressText;
            }

            // The arrow points up only for an unlocked, expanded semester. SetNativeSize gives the
            // image the new sprite's size before it is positioned.
            var arrowUp = unlocked && _data.Expanded;
            img_Arrow.sprite = arrowUp ? style.ArrowUp : style.ArrowDown;
            img_Arrow.SetNativeSize();
            img_Arrow.rectTransform.anchoredPosition = arrowUp ? style.ArrowUpPos : style.ArrowDownPos;

            SetActiveIfChanged(img_Lock, !unlocked);
            SetActiveIfChanged(img_LockMask, !unlocked);
            SetActiveIfChanged(img_RedPoint, unlocked && _data.HasRedPoint);
        }

        private string ResolveTheme(bool unlocked)
        {
            // Coming soon takes precedence over both the theme and the locked text.
            if (_data.IsComingSoon)
            {
                return LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_COMING_SOON);
            }

            return unlocked
                ? _data.Theme
                : LocalizationMGR.Inst.GetLocalizedString(LOC_KEY_LOCKED);
        }

        private void OnClick()
        {
            if (_data == null)
            {
                return;
            }

            _toggleCallback?.Invoke(_data);
        }

        private static void SetActiveIfChanged(GameObject go, bool active)
        {
            if (go == null || go.activeSelf == active)
            {
                return;
            }

            go.SetActive(active);
        }
    }
}
