using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// One buff line of a skill: a title and a description, both given as localization keys
    /// (a key with no text shows as it is).
    /// </summary>
    public class SkillInfoBuffTipActor : MonoBehaviour
    {
        private Text _txtTitle;
        private Text _txtContent;

        public void InitializeUI()
        {
            var texts = GetComponentsInChildren<Text>(true);
            _txtTitle = texts.Length > 0 ? texts[0] : null;
            _txtContent = texts.Length > 1 ? texts[1] : null;
        }

        public void SetData(string title, string content)
        {
            if (_txtTitle != null) _txtTitle.text = Localized(title);
            if (_txtContent != null) _txtContent.text = Localized(content);
            gameObject.SetActive(true);
        }

        public void Reset()
        {
            if (_txtTitle != null) _txtTitle.text = string.Empty;
            if (_txtContent != null) _txtContent.text = string.Empty;
            gameObject.SetActive(false);
        }

        private static string Localized(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string text = LocalizationMGR.Inst.GetLocalizedString(key);
            return string.IsNullOrEmpty(text) ? key : text;
        }
    }
}
