/*
 * Prepares mail text for display. SelectMessage picks the message variant matching the active
 * Unity Localization locale, and Format replaces each "SkillID" followed by digits with that
 * skill's name. MailItem calls both when filling a cell.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Localization.Settings;

namespace Lobby
{
    /// <summary>
    /// 郵件文字顯示共用格式化：遊戲端把 content 中的「SkillID+數字」反查成技能名稱。
    /// </summary>
    public static class MailTextFormatter
    {
        // 郵件 LanguageType 與遊戲語系的對應
        private const string LanguageTypeTW = "zh-TW";
        private const string LanguageTypeCN = "zh-CN";
        private const string LanguageTypeEN = "en-US";

        /// <summary>
        /// Matches "SkillID", optional whitespace, then digits captured as group 1, so both
        /// "SkillID12" and "SkillID 12" match.
        /// </summary>
        private static readonly Regex SkillIDRegex = new Regex(@"SkillID\s*(\d+)");

        /// <summary>把「SkillID N」替換為技能名稱；查不到則保留原文。</summary>
        public static string Format(string text)
        {
            // The ordinal pre-check skips the regex for text without the marker. Null or empty
            // text is returned unchanged.
            if (string.IsNullOrEmpty(text) || text.IndexOf("SkillID", System.StringComparison.Ordinal) < 0)
            {
                return text;
            }
            return SkillIDRegex.Replace(text, ReplaceSkillID);
        }

        /// <summary>依目前語系挑選一封信件內容；沒有對應語系就退回繁中，再不行取第一筆。</summary>
        public static MailMessage SelectMessage(List<MailMessage> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return null;
            }
            // Fallback order: the current locale, then zh-TW, then the first entry even if that
            // entry is null.
            return FindMessage(messages, CurrentLanguageType()) ?? FindMessage(messages, LanguageTypeTW) ?? messages[0];
        }

        private static string CurrentLanguageType()
        {
            // A null locale and any code other than these two map to zh-TW.
            switch (LocalizationSettings.SelectedLocale?.Identifier.Code)
            {
                case "zh-Hans":
                    return LanguageTypeCN;
                case "en":
                    return LanguageTypeEN;
                default:
                    return LanguageTypeTW;
            }
        }

        private static MailMessage FindMessage(List<MailMessage> messages, string languageType)
        {
            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i] != null && messages[i].LanguageType == languageType)
                {
                    return messages[i];
                }
            }
            return null;
        }

        private static string ReplaceSkillID(Match match)
        {
            // Digit runs too long for a long fail to parse and keep the original text.
            if (!long.TryParse(match.Groups[1].Value, out long id))
            {
                return match.Value;
            }
            string name = SocietiesExchangeDefine.SkillName(id);
            // An empty name or the "#id" form counts as not found; for example, if SkillName(5)
            // returns "#5", "SkillID 5" is left as written.
            if (string.IsNullOrEmpty(name) || name == $"#{id}")
            {
                return match.Value;
            }
            return name;
        }
    }
}
