/*
 * Handles the main chapter list answer. Each chapter with a key replaces its progress snapshot. A
 * fully finished chapter not yet in the done keys joins the red keys. The red flag stays true
 * while any red key remains. The red point update always fires; only sources other than "Cache"
 * send the list to the main story map.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 主線章節進度回應：更新進度快照與主線紅點（整章通關且未領獎的章節），
    /// 並把進度交給主線地圖（"Cache" 來源只更新快取與紅點）。
    /// </summary>
    public class ChapterMainListComment : IPacketHandler
    {
        private const string SourceCache = "Cache";

        public void Process(JObject data)
        {
            var info = data.ToObject<ChapterMainListInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChapterMainList] e:{info?.e} ErrString:{info?.ErrString}");
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                return;
            }

            var list = info.List ?? new List<ChapterMainStory>();
            var cache = Singleton<CacheData>.Inst;
            foreach (var chapter in list)
            {
                if (chapter == null || string.IsNullOrEmpty(chapter.ChapterMainKey)) continue;
                // Keyed by chapter key, so a repeated key keeps the last entry in the list.
                cache.MainChapterProgress[chapter.ChapterMainKey] = chapter;
                if (IsAllDone(chapter) && !cache.MainChapterDoneKeys.Contains(chapter.ChapterMainKey))
                    cache.MainChapterRedKeys.Add(chapter.ChapterMainKey);
            }
            cache.MainChapterRed = cache.MainChapterRedKeys.Count > 0;
            MainStoryEvent.Trigger(MainStoryEventType.UpdateRed);

            if (info.s == SourceCache) return;
            MainStoryEvent.Trigger(MainStoryEventType.UpdateMainStory, chapterMainStoryList: list);
        }

        /// <summary>
        /// Done if the chapter's own flag is set, or if it has scenes and every non-null scene is
        /// done. For example, scenes [done, null, done] give true, and an empty scene list gives
        /// false.
        /// </summary>
        private static bool IsAllDone(ChapterMainStory chapter)
        {
            if (chapter.IsDone) return true;
            if (chapter.ChapterScenes == null || chapter.ChapterScenes.Count == 0) return false;
            foreach (var scene in chapter.ChapterScenes)
            {
                if (scene != null && !scene.IsDone) return false;
            }
            return true;
        }
    }
}
