/*
 * Shows a tip bubble with one icon and one text. InitializeUI caches the first Image and Text
 * under the object and hides it; SetData fills them, optionally moves the bubble onto an anchor,
 * and shows it; OnClose or HideImmediate hides it again.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// Tip bubble for a buff icon: the icon and its description, placed at the tapped icon when an
    /// anchor is given. A tap anywhere closes it.
    /// </summary>
    public class SkillInfoBuffTipView : MonoBehaviour
    {
        private Image _imgIcon;
        private Text _txtContent;
        private RectTransform _rect;

        public void InitializeUI()
        {
            _rect = GetComponent<RectTransform>();
            // GetComponentInChildren also checks this object itself, so an Image or Text on the
            // root is picked before any child's.
            _imgIcon = GetComponentInChildren<Image>(true);
            _txtContent = GetComponentInChildren<Text>(true);
            gameObject.SetActive(false);
        }

        public UniTask SetData(Sprite sprite, string languageKey, RectTransform anchor = null)
        {
            if (_imgIcon != null && sprite != null) _imgIcon.sprite = sprite;
            if (_txtContent != null)
            {
                string text = string.IsNullOrEmpty(languageKey) ? string.Empty : LocalizationMGR.Inst.GetLocalizedString(languageKey);
                // Falls back to the key when no localized text exists, and to an empty string for
                // a null key.
                _txtContent.text = string.IsNullOrEmpty(text) ? languageKey ?? string.Empty : text;
            }
            if (anchor != null && _rect != null) _rect.position = anchor.position;
            gameObject.SetActive(true);
            // The work is synchronous, so the returned task is already complete.
            return UniTask.CompletedTask;
        }

        public void HideImmediate()
        {
            gameObject.SetActive(false);
        }

        public void OnClose()
        {
            HideImmediate();
        }
    }
}
