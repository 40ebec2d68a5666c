/*
 * Decides whether a main-story chapter can be entered and builds the matching player-facing text.
 * Evaluate reads the chapter's ChapterMains row, checks IsEnabled, then parses the PREREQUISITE
 * cells into a prerequisite chapter, stage and score and tests each in turn. Stage clearance is
 * read from the chapter progress cached in CacheData, with a fallback to the player's MaxLast
 * position in the chapter order. The score check uses GetPlayerScore. The Build* methods turn a
 * lock reason or a score into localized text, so callers usually call Evaluate first and pass its
 * results to BuildLockTip or BuildScoreHint.
 */
using System.Collections.Generic;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 主線章節解鎖判定。
    /// 判定依據：ChapterMains 表的 PREREQUISITE 欄（章節 / 關卡 / 分數）。
    /// </summary>
    public static class MainChapterUnlock
    {
        /// <summary>「尚未通關前置關卡」提示文字 Key</summary>
        public const string LOC_KEY_STAGE_NOT_CLEARED = "532";
        /// <summary>「條件不足，需卡牌分數達 {0} 分」提示文字 Key</summary>
        public const string LOC_KEY_SCORE_HINT = "7230";
        /// <summary>點鎖頭「卡牌分數不足，需要 {0} 分」Toast Key</summary>
        public const string LOC_KEY_SCORE_NOT_ENOUGH = "7231";
        /// <summary>關卡顯示字「尚未開放」Key（玩家可見）</summary>
        public const string LOC_KEY_NOT_OPEN = "54";

        /// <summary>卡牌分數解鎖判定：分數源 = 最高分卡組（CardgameID == 40001）的 GameScore</summary>
        private const int MAX_SCORE_CARD_GAME_ID = 40001;

        /// <summary>PREREQUISITE 欄各儲存格的解析索引</summary>
        private const int PREREQ_INDEX_CHAPTER = 0;
        private const int PREREQ_INDEX_STAGE = 1;
        private const int PREREQ_INDEX_SCORE = 2;

        /// <summary>
        /// 判定指定章節是否解鎖（是否可進入該章節的關卡）。
        /// </summary>
        public static MainChapterLockReason Evaluate(string chapterKey, out int requiredScore)
        {
            // Cleared first so that the early returns for a missing or disabled chapter report a
            // required score of 0; only the parsed PREREQUISITE cell can set it to something else.
            requiredScore = 0;
            var tbl = Singleton<ChapterMainsTable>.Inst.FindDataByKey(chapterKey);
            if (tbl == null)
                return MainChapterLockReason.None;            // 找不到章節設定 → 不擋（向下相容）

            // IsEnabled is checked before any prerequisite, so a disabled chapter reports NotOpen
            // even when its stage and score conditions are met.
            if (!tbl.IsEnabled)
                return MainChapterLockReason.NotOpen;          // 章節未開放

            // For example, a single cell "[ch01,5,300]" becomes ["ch01","5","300"], giving chapter
            // "ch01", stage 5 and a required score of 300.
            var prereqs = NormalizePrerequisite(tbl.PREREQUISITE);
            string prereqChapter = GetPart(prereqs, PREREQ_INDEX_CHAPTER);
            // A blank or non-numeric stage cell parses to 0, which IsStageCleared treats as "the
            // whole chapter is cleared".
            int prereqStage = ParseInt(GetPart(prereqs, PREREQ_INDEX_STAGE));
            requiredScore = ParseInt(GetPart(prereqs, PREREQ_INDEX_SCORE));

            // The stage check runs before the score check, so when both fail the reason is
            // StageNotCleared, while requiredScore still carries the parsed score for the caller.
            if (!string.IsNullOrEmpty(prereqChapter) && !IsStageCleared(prereqChapter, prereqStage))
                return MainChapterLockReason.StageNotCleared;  // 前置關卡未通關

            // A required score of 0 or below, including a missing or unparsable cell, turns the
            // score check off.
            if (requiredScore > 0 && GetPlayerScore() < requiredScore)
                return MainChapterLockReason.ScoreNotEnough;   // 卡牌分數不足

            return MainChapterLockReason.None;
        }

        /// <summary>
        /// 判定指定章節是否解鎖（所有前置條件皆滿足）
        /// </summary>
        public static bool IsUnlocked(string chapterKey)
        {
            int _;
            return Evaluate(chapterKey, out _) == MainChapterLockReason.None;
        }

        /// <summary>
        /// 判定指定主線章節是否開放（ChapterMains.IsEnabled）。
        /// 找不到章節 Key 視為開放（向下相容，避免誤擋舊資料）。
        /// </summary>
        public static bool IsOpen(string chapterKey)
        {
            // An empty key is treated as open, in the same way as a key that is not found in the
            // table.
            if (string.IsNullOrEmpty(chapterKey)) return true;
            var tbl = Singleton<ChapterMainsTable>.Inst.FindDataByKey(chapterKey);
            return tbl == null || tbl.IsEnabled;
        }

        /// <summary>
        /// 未開放顯示字（LOC_KEY_NOT_OPEN 表值，玩家可見）。
        /// </summary>
        public static string BuildNotOpenTip()
        {
            return FallbackText.Get(LOC_KEY_NOT_OPEN,
                "尚未開放", "尚未开放", "Not yet available");
        }

        /// <summary>
        /// 進入關卡前的開放檢查：未開放 → 顯示「未開放」字樣並回 false（呼叫端不得進入）。
        /// 開放 → 回 true。
        /// </summary>
        public static bool CheckOpenBeforeEnter(string chapterKey)
        {
            if (IsOpen(chapterKey))
                return true;
            // Shows the not-open text as a fade tip and ends any waiting indicator, because the
            // caller must not continue into the stage.
            TipEvent.Trigger(TipEventType.Fade, BuildNotOpenTip());
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            return false;
        }

        /// <summary>
        /// 判斷指定章節的指定關卡是否已通關（或玩家已實際抵達更深章節而視為已通關，
        /// 用於缺少章節進度資料時仍能解鎖後續關卡）。
        /// stage &lt;= 0 表示判定「整章是否已通關」。
        /// </summary>
        public static bool IsStageCleared(string chapterKey, int stage)
        {
            // An empty key counts as cleared, so a chapter whose prerequisite cell is blank is
            // never blocked by it.
            if (string.IsNullOrEmpty(chapterKey))
                return true;
            var cacheData = Singleton<CacheData>.Inst;
            // Cached progress is used only when it has at least one scene; an empty or missing
            // entry goes straight to the MaxLast fallback.
            if (cacheData.MainChapterProgress.TryGetValue(chapterKey, out var progress) &&
                progress != null && progress.ChapterScenes != null && progress.ChapterScenes.Count > 0)
            {
                if (progress.IsDone)
                    return true;
                bool allClear = true;
                foreach (var scene in progress.ChapterScenes)
                {
                    if (scene == null) continue;
                    // The first non-null scene whose ID equals the requested stage decides the
                    // result. Null scenes are skipped and do not affect allClear.
                    if (stage > 0 && scene.ID == stage)
                        return scene.IsDone;
                    if (!scene.IsDone)
                        allClear = false;
                }
                // When stage > 0 and no scene has that ID, control falls through to
                // IsReachedBeyond instead of returning false.
                if (stage <= 0)
                    return allClear;
            }
            return IsReachedBeyond(chapterKey);
        }

        /// <summary>
        /// 主線關卡通關判定（優先依玩家進度 MaxLast）：
        /// MaxLast 在同章且關卡 ID 不小於 stage（或為 0）→ 視為已通關；
        /// 已抵達更深章節 → 視為已通關；否則回退為 IsStageCleared。
        /// </summary>
        public static bool IsStageClearedWithMaxLast(string chapterKey, int stage)
        {
            if (string.IsNullOrEmpty(chapterKey))
                return true;
            var max = Singleton<CacheData>.Inst?.SelfInfo?.ChapterMain?.MaxLast;
            if (max != null && max.ChapterMainKey == chapterKey)
            {
                // With stage <= 0, any non-negative ChapterSceneID passes. For example, MaxLast at
                // scene 7 of this chapter with stage 5 gives true, and with stage 9 it falls
                // through.
                if (max.ChapterSceneID >= stage || max.ChapterSceneID == 0)
                    return true;
            }
            // MaxLast 不在此章節：查玩家是否已實際抵達更深章節
            if (IsReachedBeyond(chapterKey))
                return true;
            // This re-runs IsReachedBeyond inside IsStageCleared, which is already known to be
            // false at this point; the cached progress is the deciding input.
            return IsStageCleared(chapterKey, stage);
        }

        /// <summary>整章是否已通關</summary>
        public static bool IsChapterCleared(string chapterKey)
        {
            return IsStageCleared(chapterKey, 0);
        }

        /// <summary>
        /// 取得玩家目前的卡牌分數（最高分卡組 GameScore）。
        /// 沒有最高分卡組或無卡片資料 → 回傳 0。
        /// </summary>
        public static int GetPlayerScore()
        {
            // Any null along the CacheData chain, or a null list, gives a score of 0.
            var cards = Singleton<CacheData>.Inst?.CardGameListInfo?.List;
            if (cards == null) return 0;
            foreach (var c in cards)
            {
                // Only the first entry whose CardgameID matches is read; later matches are
                // ignored.
                if (c != null && c.CardgameID == MAX_SCORE_CARD_GAME_ID)
                    return c.GameScore;
            }
            return 0;
        }

        /// <summary>
        /// 鎖定時的分數提示文字（score_hint），帶入目標分數。
        /// 不需分數時回傳空字串。
        /// </summary>
        public static string BuildScoreHint(int requiredScore)
        {
            // A non-positive score gives an empty string, so callers can pass the score from
            // Evaluate without checking it first.
            if (requiredScore <= 0) return string.Empty;
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(
                LOC_KEY_SCORE_HINT, requiredScore);
        }

        /// <summary>
        /// 依判定結果組出對應的 Toast 文字（分數不足帶入需求分數；未開放顯示「尚未開放」）。
        /// </summary>
        public static string BuildLockTip(MainChapterLockReason reason, int requiredScore)
        {
            // Any reason other than NotOpen or ScoreNotEnough, including None, falls through to
            // the stage-not-cleared text.
            if (reason == MainChapterLockReason.NotOpen)
                return BuildNotOpenTip();
            if (reason == MainChapterLockReason.ScoreNotEnough)
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedStringFormat(
                    LOC_KEY_SCORE_NOT_ENOUGH, requiredScore);
            }
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_STAGE_NOT_CLEARED);
        }

        /// <summary>
        /// 玩家進度（MaxLast）是否已抵達「指定章節之後」的任何章節。
        /// </summary>
        private static bool IsReachedBeyond(string chapterKey)
        {
            // Uses MaxLast.ChapterMainKey only; with no MaxLast the player is never treated as
            // having passed any chapter.
            var maxKey = Singleton<CacheData>.Inst.SelfInfo?.ChapterMain?.MaxLast?.ChapterMainKey;
            if (string.IsNullOrEmpty(maxKey))
                return false;
            int reqIdx = Singleton<ChapterMainsTable>.Inst.GetChapterIndex(chapterKey);
            int maxIdx = Singleton<ChapterMainsTable>.Inst.GetChapterIndex(maxKey);
            // For example, required index 2 and MaxLast index 3 gives true, while equal indices
            // give false. An unknown required chapter (index below 0) also gives false.
            return reqIdx >= 0 && maxIdx > reqIdx;
        }

        /// <summary>
        /// 將 PREREQUISITE 欄正規化為 [章節/關卡/分數] 清單（單一儲存格含逗號時拆分）
        /// </summary>
        private static List<string> NormalizePrerequisite(List<string> raw)
        {
            // Input that is null, has more than one cell or has no comma is returned unchanged
            // (null included), so lists that are already split pass straight through.
            if (raw == null || raw.Count != 1 || raw[0] == null || raw[0].IndexOf(',') < 0)
                return raw;
            // Brackets and spaces are trimmed only at the ends, and empty entries are kept so
            // positions stay fixed. For example, "[a,,300]" gives "a", "" and "300", which means
            // no stage and a score of 300.
            return new List<string>(raw[0].Trim('[', ']', ' ')
                .Split(',', System.StringSplitOptions.None));
        }

        /// <summary>
        /// 安全取得指定索引的欄位值（去掉前後空白）
        /// </summary>
        private static string GetPart(List<string> parts, int index)
        {
            // An index at or beyond the list length, or a null cell, gives an empty string, which
            // the callers treat as "no condition".
            if (parts == null || index >= parts.Count || parts[index] == null)
                return string.Empty;
            return parts[index].Trim();
        }

        /// <summary>
        /// 安全整數解析（非數字回傳 0）
        /// </summary>
        private static int ParseInt(string value)
        {
            // Null, empty, non-numeric and out-of-range text all give 0, which disables the
            // matching check.
            return int.TryParse(value, out var parsed) ? parsed : 0;
        }
    }

    /// <summary>
    /// 劇情 Group 視圖參考（Prefab 序列化欄位通用容器）
    /// </summary>
    [System.Serializable]
    public class StoryGroupView
    {
        public UnityEngine.GameObject Root;
        public UnityEngine.UI.Image ImgBG_1;
        public UnityEngine.UI.Image ImgBG_2;
        public UnityEngine.RectTransform ImgRoadContent;
    }

    /// <summary>
    /// 單一章節場景配置（用於主線故事演出）
    /// </summary>
    public class ChapterSceneConfig
    {
        public int ID;
        public List<string> SceneIds;
        public string SceneName;
        public string StoryCondition;
    }
}
