/*
 * Holds the display data for main-story chapters and the semesters that group them. A chapter's
 * Status is derived from its IsDone and IsCurrent flags. A semester builds its progress line from
 * a localized format with its cleared and total counts, renumbering the placeholders when a name
 * repeats. The semester's red-point flag is true when any of its chapters has one.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Utility.Singleton;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 前端主線劇情章節顯示資料
    /// </summary>
    public class StoryChapterInfo
    {
        public string ChapterId;
        public string ChapterName;
        public string ChapterDescription;
        public string ChapterImagePath;
        public bool IsUnlocked;
        public bool IsDone;
        public bool IsCurrent;
        public bool IsNew;
        public int SceneMonster;
        public int SkinId;
        public int SemesterId;
        public string BossName;
        public bool HasRedPoint;
        /// <summary>章節解鎖判定 — ChapterMains.PREREQUISITE 欄</summary>
        public MainChapterLockReason LockReason;
        /// <summary>
        /// Filled together with LockReason; ScoreHint holds the text built for the lock display.
        /// </summary>
        public int RequiredScore;
        public string ScoreHint;

        /// <summary>
        /// IsDone takes precedence over IsCurrent, and IsUnlocked is not read here, so a chapter
        /// that is unlocked but neither done nor current still reports Locked.
        /// </summary>
        public StoryChapterStatus Status
        {
            get
            {
                if (IsDone) return StoryChapterStatus.Cleared;
                if (IsCurrent) return StoryChapterStatus.Current;
                return StoryChapterStatus.Locked;
            }
        }
    }

    /// <summary>
    /// 前端主線劇情學期顯示資料
    /// </summary>
    public class StorySemesterInfo
    {
        public int SemesterId;
        public string Name;
        public string Theme;
        public bool IsUnlocked;
        public string LockHint;
        public int ClearedCount;
        public int TotalCount;
        public bool Expanded;
        public bool IsComingSoon;
        public readonly List<StoryChapterInfo> Chapters = new List<StoryChapterInfo>();

        private const string LocKeyClearedProgress = "8385";

        public string ProgressText
        {
            get
            {
                // A locked semester shows LockHint as it is, so no localization lookup is made.
                if (!IsUnlocked)
                    return LockHint;
                // ClearedCount fills the first placeholder and TotalCount the second, once
                // duplicate names have been renumbered.
                return LocalizationMGR.FormatNamed(
                    NormalizeDuplicatePlaceholders(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocKeyClearedProgress)),
                    ClearedCount, TotalCount);
            }
        }

        /// <summary>佔位符 {…} 比對樣式</summary>
        private static readonly Regex PlaceholderPattern = new Regex(@"\{([^{}]*)\}");

        /// <summary>
        /// 佔位符名稱有重複時，依出現順序改為流水號 {0}、{1}…；無重複則原樣回傳
        /// </summary>
        private static string NormalizeDuplicatePlaceholders(string format)
        {
            if (string.IsNullOrEmpty(format))
                return format;
            var matches = PlaceholderPattern.Matches(format);
            // With fewer than two placeholders no name can repeat, so the format string is
            // returned unchanged.
            if (matches.Count < 2)
                return format;
            var seen = new HashSet<string>();
            bool hasDuplicate = false;
            foreach (Match match in matches)
            {
                // Groups[1] is the text between the braces, and HashSet.Add returns false the
                // first time a name repeats.
                if (!seen.Add(match.Groups[1].Value))
                {
                    hasDuplicate = true;
                    break;
                }
            }
            if (!hasDuplicate)
                return format;
            int seq = 0;
            // Every placeholder is renumbered, not only the repeated ones. For example, "{n}/{n}"
            // becomes "{0}/{1}", and "{a} {b} {a}" becomes "{0} {1} {2}".
            return PlaceholderPattern.Replace(format, m => "{" + (seq++) + "}");
        }

        public bool HasRedPoint
        {
            get
            {
                // Null chapters are skipped, and a semester with no chapters has no red point.
                for (int i = 0; i < Chapters.Count; i++)
                    if (Chapters[i] != null && Chapters[i].HasRedPoint) return true;
                return false;
            }
        }
    }
}
