using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 문자열을 한 줄로 넣고, 폭·높이에 맞을 때까지 글꼴을 줄이며 그래도 넘치면 말줄임으로 자르는 도구。
    /// </summary>
    public static class LegacyTextSingleLine
    {
        private const string Ellipsis = "...";

        // Text 별 원본 글꼴 크기(처음 호출 때의 값)를 기억한다
        private static readonly Dictionary<int, int> OriginalFontSize = new Dictionary<int, int>();

        // 글꼴을 minFontSize 까지 줄여도 세로로 넘쳐 이 클래스가 verticalOverflow 를 Overflow 로 바꾼 Text 목록。
        // 다음 호출에서 Truncate 로 되돌린다。
        private static readonly HashSet<int> ForcedVerticalOverflow = new HashSet<int>();

        /// <summary>
        /// 원본 글꼴 크기에서 시작해 한 줄로 넣는다。원본 크기는 처음 호출 때 한 번만 정한다
        /// (Best Fit 이 켜져 있으면 그 최대 크기)。
        /// </summary>
        public static void Set(Text text, string value, int minFontSize)
        {
            if (text == null) return;

            int id = text.GetInstanceID();
            if (!OriginalFontSize.TryGetValue(id, out int fontSize))
            {
                // With Best Fit on, its maximum size is the start.
                fontSize = text.resizeTextForBestFit ? text.resizeTextMaxSize : text.fontSize;
                OriginalFontSize[id] = fontSize;
            }

            Set(text, value, fontSize, minFontSize);
        }

        /// <summary>
        /// 가로 Overflow 한 줄로 넣고, 폭과 (Truncate 모드일 때) 높이에 맞을 때까지 글꼴을 minFontSize 까지 줄인다。
        /// 그래도 높이를 넘으면 세로 Overflow 로 펼치고, 폭을 넘으면 말줄임으로 자른다。
        /// maxWidth 가 0 이하이면 RectTransform 의 폭을 쓴다。
        /// </summary>
        public static void Set(Text text, string value, int fontSize, int minFontSize, float maxWidth = 0f)
        {
            if (text == null) return;
            if (value == null) value = string.Empty;

            // 이전 호출이 남긴 세로 펼침을 되돌린다
            int id = text.GetInstanceID();
            // Undone before measuring so the height check sees Truncate mode again.
            if (ForcedVerticalOverflow.Remove(id)) text.verticalOverflow = VerticalWrapMode.Truncate;

            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            // Best Fit is off so the size chosen here is the size drawn.
            text.resizeTextForBestFit = false;

            text.fontSize = fontSize;
            text.text = value;
            // Empty text keeps the starting size.
            if (string.IsNullOrEmpty(value)) return;

            // Truncate(잘림) 모드일 때만 높이도 본다
            bool heightRequired = text.verticalOverflow == VerticalWrapMode.Truncate;
            float boxHeight = text.rectTransform.rect.height;
            // A zero height disables the height check.
            bool heightFits = heightRequired && boxHeight > 0f;

            if (maxWidth <= 0f) maxWidth = text.rectTransform.rect.width;
            bool widthRequired = maxWidth > 0f;

            if (!widthRequired && !heightFits) return;

            // minFontSize 가 원본보다 크면 원본 크기까지만
            int lowest = Mathf.Min(minFontSize, fontSize);
            // Steps by 1, so start 24 with minimum 18 tries up to seven sizes.
            for (int size = fontSize; size >= lowest; size--)
            {
                text.fontSize = size;

                bool widthFits = !widthRequired || text.preferredWidth <= maxWidth;
                bool heightFitsNow = !heightFits || text.preferredHeight <= boxHeight;
                if (widthFits && heightFitsNow) return;
            }

            // 가장 작은 크기로도 맞지 않는다
            text.fontSize = lowest;

            if (heightFits && text.preferredHeight > boxHeight)
            {
                // The text is spread vertically rather than clipped. It is recorded so the next
                // call restores Truncate.
                text.verticalOverflow = VerticalWrapMode.Overflow;
                ForcedVerticalOverflow.Add(id);
            }

            // The ellipsis is applied at the lowest size.
            if (widthRequired && text.preferredWidth > maxWidth) text.text = TrimToFit(text, value, maxWidth);
        }

        /// <summary>
        /// value 가 현재 설정으로 maxWidth 안에 들어가면 그대로, 아니면 말줄임을 붙여 자른 문자열을 돌려준다。
        /// Text 는 바꾸지 않는다。
        /// </summary>
        public static string Ellipsize(Text text, string value, float maxWidth)
        {
            // Null becomes an empty string.
            if (text == null || string.IsNullOrEmpty(value) || maxWidth <= 0f) return value ?? string.Empty;

            TextGenerationSettings settings = text.GetGenerationSettings(Vector2.zero);
            if (text.cachedTextGeneratorForLayout.GetPreferredWidth(value, settings) / text.pixelsPerUnit <= maxWidth)
                return value;

            return TrimToFit(text, value, maxWidth);
        }

        /// <summary>
        /// 말줄임을 붙인 결과가 maxWidth 안에 들어가는 만큼만 앞에서부터 남긴다。서로게이트 쌍은 나누지 않는다。
        /// </summary>
        private static string TrimToFit(Text text, string value, float maxWidth)
        {
            TextGenerationSettings settings = text.GetGenerationSettings(Vector2.zero);
            TextGenerator generator = text.cachedTextGeneratorForLayout;
            float pixelsPerUnit = text.pixelsPerUnit;

            int keep = 0;                       // 원본 문자 단위로 센다 (보이는 칸 수가 아님)
            for (int i = 0; i < value.Length;)
            {
                int step = char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]) ? 2 : 1;
                // Each candidate is measured whole, ellipsis included.
                string candidate = value.Substring(0, i + step) + Ellipsis;
                if (generator.GetPreferredWidth(candidate, settings) / pixelsPerUnit > maxWidth) break;
                i += step;
                keep = i;
            }

            // If even one character plus the ellipsis is too wide, only "..." is returned.
            if (keep < value.Length) return value.Substring(0, keep) + Ellipsis;
            return value;
        }
    }
}
