/*
 * Handles the character story chapter list answer. A failed or unreadable answer logs, ends
 * waiting and stops. For source "Cache" or "All", the character chapter red flag is set if any
 * chapter passes HasAnyRed, and the main story red point is told to update; "Cache" stops there.
 * "All" goes to the plot page as a full progress update, and any other source as a chapter list
 * update.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 角色劇情章節回應：全量回應（"Cache"／"All"）時更新角色劇情入口紅點；
    /// "All" 交給劇情頁更新全部進度，指定章節的回應交給劇情頁套用該章。
    /// </summary>
    public class ChapterCharacterListComment : IPacketHandler
    {
        private const string SourceCache = "Cache";
        private const string SourceAll = "All";

        public void Process(JObject data)
        {
            var info = data.ToObject<ChapterCharacterListInfo>();
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[ChapterCharacterList] e:{info?.e} ErrString:{info?.ErrString}");
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                return;
            }

            // A missing list counts as empty, so the red flag becomes false and listeners get an
            // empty list.
            var list = info.List ?? new List<ChapterCharacterListData>();
            if (info.s == SourceCache || info.s == SourceAll)
            {
                bool red = false;
                foreach (var chapter in list)
                {
                    if (ChapterCharacterRedChecker.HasAnyRed(chapter))
                    {
                        red = true;
                        break;
                    }
                }
                Singleton<CacheData>.Inst.CharacterChapterRed = red;
                MainStoryEvent.Trigger(MainStoryEventType.UpdateRed);
            }

            if (info.s == SourceCache) return;
            if (info.s == SourceAll)
                PlotEvent.Trigger(PlotEventType.UpdateAllChapterProgress, chapterCharacterList: list);
            else
                PlotEvent.Trigger(PlotEventType.UpdateChapterCharacterList, chapterCharacterList: list);
        }
    }
}
