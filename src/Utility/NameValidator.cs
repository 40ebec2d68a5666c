/*
 * Checks player nicknames and filters messages against the disabled-word table. ValidateName walks
 * the input by Unicode code point and counts Han characters and ASCII letters or digits, failing
 * on any other character. It then checks weighted length, all-digit names, and sensitive or
 * reserved words in that order, returning the first failure. CheckName shows the localized message
 * for a failure as a fade tip. TryFilterMessage masks each sensitive word without regard to case,
 * and rejects messages that would be blank once those words are removed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class NameValidator : Singleton<NameValidator>
    {
        private const string LOC_KEY_INVALID_LENGTH = "451";
        private const string LOC_KEY_INVALID_CHAR = "452";
        private const string LOC_KEY_ALL_NUMBERS = "454";
        private const string LOC_KEY_SENSITIVE_WORD = "455";
        private const string MaskSymbol = "***";

        /// <summary>
        /// Weight of one Han character in the mixed length: 3 Han characters plus 5 letters count
        /// as 11.
        /// </summary>
        private const int FullWidthUnit = 2;

        // 混搭時：漢字以 2 計，總長最少4 最長16
        private const int MinMixedLength = 4;
        private const int MaxMixedLength = 16;

        // 半形字母：最少2 最長16
        private const int MinHalfWidthCount = 2;
        private const int MaxHalfWidthCount = 16;

        // 漢字：最少1 最長8
        private const int MinFullWidthCount = 1;
        private const int MaxFullWidthCount = 8;

        /// <summary>
        /// Code point ranges of the CJK ideograph blocks that count as Han characters. The last
        /// range lies beyond the BMP and arrives as surrogate pairs.
        /// </summary>
        private const int HanExtAStart = 0x3400;
        private const int HanExtAEnd = 0x4DBF;
        private const int HanBasicStart = 0x4E00;
        private const int HanBasicEnd = 0x9FFF;
        private const int HanCompatStart = 0xF900;
        private const int HanCompatEnd = 0xFAFF;
        private const int HanSupplementaryStart = 0x20000;
        private const int HanSupplementaryEnd = 0x2B1EF;

        private static readonly Regex AllNumericRegex = new Regex("^[0-9]+$", RegexOptions.Compiled);
        private static readonly string[] ReservedNameWords = { "admin", "測試" };

        /// <summary>
        /// Fetched from the table on every access, so table changes take effect without caching.
        /// </summary>
        private List<string> SensitiveWords => Singleton<DisableLanguageTable>.Inst.GetAllDisableLanguage();

        public bool ContainsSensitiveWord(string input)
        {
            return ContainsAnyWord(input, SensitiveWords);
        }

        public bool TryFilterMessage(string message, out string filteredMessage)
        {
            // When the method returns false, the output is the unchanged original message.
            filteredMessage = message;

            if (string.IsNullOrWhiteSpace(message))
                return false;

            var removedWordsResult = message;
            var maskedWordsResult = message;

            // Two results are built in parallel: the removed version only tests whether anything
            // meaningful remains, and the masked version is returned.
            foreach (var word in SensitiveWords)
            {
                if (string.IsNullOrEmpty(word))
                    continue;

                // With the word "bad", "bad bad" leaves only a space after removal and returns
                // false, while "hi bad" returns true with "hi ***".
                removedWordsResult = ReplaceIgnoreCase(removedWordsResult, word, string.Empty);
                maskedWordsResult = ReplaceIgnoreCase(maskedWordsResult, word, MaskSymbol);
            }

            if (string.IsNullOrWhiteSpace(removedWordsResult))
                return false;

            filteredMessage = maskedWordsResult;
            return true;
        }

        public bool CheckName(string nickname)
        {
            var result = ValidateName(nickname);
            if (result == NameValidationResult.Valid)
                return true;
            var message = GetResultMessage(result);
            TipEvent.Trigger(TipEventType.Fade, message);
            return false;
        }

        public NameValidationResult ValidateName(string input)
        {
            // Null, empty or whitespace-only input counts as a length failure, not a character
            // failure.
            if (string.IsNullOrWhiteSpace(input))
                return NameValidationResult.InvalidLength;

            var fullWidthCount = 0;
            var halfWidthCount = 0;

            for (var index = 0; index < input.Length; index++)
            {
                int codePoint;
                // A valid surrogate pair is combined into one code point, so U+20000 counts as a
                // single Han character. A lone surrogate stays as its own value and fails both
                // tests below.
                if (char.IsHighSurrogate(input[index]) && index + 1 < input.Length && char.IsLowSurrogate(input[index + 1]))
                {
                    codePoint = char.ConvertToUtf32(input[index], input[index + 1]);
                    index++;
                }
                else
                {
                    codePoint = input[index];
                }

                if (IsHanCodePoint(codePoint))
                {
                    fullWidthCount++;
                    continue;
                }

                if (IsAlphaNumeric(codePoint))
                {
                    halfWidthCount++;
                    continue;
                }

                // Any space, punctuation mark or other script rejects the whole name immediately.
                return NameValidationResult.InvalidChar;
            }

            if (!IsLengthValid(fullWidthCount, halfWidthCount))
                return NameValidationResult.InvalidLength;

            // Only reached after the length check: "12345" passes as 5 half-width characters, then
            // fails here.
            if (AllNumericRegex.IsMatch(input))
                return NameValidationResult.AllNumbers;

            // Matching is by substring, so any name that contains a listed word anywhere fails.
            if (ContainsSensitiveWord(input) || ContainsAnyWord(input, ReservedNameWords))
                return NameValidationResult.SensitiveWord;

            return NameValidationResult.Valid;
        }

        public string GetResultMessage(NameValidationResult result)
        {
            switch (result)
            {
                case NameValidationResult.InvalidLength:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_INVALID_LENGTH);
                case NameValidationResult.InvalidChar:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_INVALID_CHAR);
                case NameValidationResult.AllNumbers:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_ALL_NUMBERS);
                case NameValidationResult.SensitiveWord:
                    return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_SENSITIVE_WORD);
                default:
                    // Valid and any other value yield an empty message.
                    return string.Empty;
            }
        }

        private static bool ContainsAnyWord(string input, IEnumerable<string> words)
        {
            if (string.IsNullOrEmpty(input) || words == null)
                return false;

            foreach (var word in words)
            {
                if (!string.IsNullOrEmpty(word) && input.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static string ReplaceIgnoreCase(string source, string word, string replacement)
        {
            // Replaces non-overlapping matches from left to right: "aaa" with the word "aa"
            // becomes "***a".
            var searchIndex = source.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (searchIndex < 0)
                return source;

            var builder = new StringBuilder(source.Length);
            var startIndex = 0;

            while (searchIndex >= 0)
            {
                builder.Append(source, startIndex, searchIndex - startIndex);
                builder.Append(replacement);
                startIndex = searchIndex + word.Length;
                searchIndex = source.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
            }

            builder.Append(source, startIndex, source.Length - startIndex);
            return builder.ToString();
        }

        private static bool IsHanCodePoint(int codePoint)
        {
            if (codePoint >= HanExtAStart && codePoint <= HanExtAEnd)
                return true;

            if (codePoint >= HanBasicStart && codePoint <= HanBasicEnd)
                return true;

            if (codePoint >= HanCompatStart && codePoint <= HanCompatEnd)
                return true;

            return codePoint >= HanSupplementaryStart && codePoint <= HanSupplementaryEnd;
        }

        private static bool IsAlphaNumeric(int codePoint)
        {
            if (codePoint >= 'a' && codePoint <= 'z')
                return true;

            if (codePoint >= 'A' && codePoint <= 'Z')
                return true;

            return codePoint >= '0' && codePoint <= '9';
        }

        private bool IsLengthValid(int fullWidthCount, int halfWidthCount)
        {
            if (fullWidthCount > 0 && halfWidthCount > 0)
            {
                // Mixed names must weigh 4 to 16: 7 Han characters plus 3 letters weigh 17 and are
                // rejected.
                var totalLength = fullWidthCount * FullWidthUnit + halfWidthCount;
                return totalLength >= MinMixedLength && totalLength <= MaxMixedLength;
            }

            // Letters or digits only must number 2 to 16, so "a" alone fails.
            if (halfWidthCount > 0)
                return halfWidthCount >= MinHalfWidthCount && halfWidthCount <= MaxHalfWidthCount;

            // Han only must number 1 to 8. Both counts cannot be zero here, because non-blank
            // input always adds at least one count or returns early.
            return fullWidthCount >= MinFullWidthCount && fullWidthCount <= MaxFullWidthCount;
        }
    }
}
