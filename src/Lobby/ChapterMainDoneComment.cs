/*
 * Handles the main chapter done answer. On failure it logs and moves the chapter key from the done
 * keys back to the red keys if it was there, then recomputes the red flag and updates the red
 * point. On success each award is added to the item counts, the owned skill list is requested at
 * most once, the got-item popup shows unless the source is "QA", and the wallet updates. It then
 * asks for the main chapter list with source "Cache" to refresh progress and red points.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 主線章節完成／領獎回應：發放並顯示獎勵，再以 "Cache" 重新整理主線進度與紅點。
    /// 失敗時撤回本地的已領取標記。
    /// </summary>
    public class ChapterMainDoneComment : IPacketHandler
    {
        private const string SourceQA = "QA";

        public void Process(JObject data)
        {
            var info = data.ToObject<ChapterMainDoneInfo>();
            var cache = Singleton<CacheData>.Inst;
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogError($"[ChapterMainDone] e:{info?.e} ErrString:{info?.ErrString}");
                // Remove is true only when the key was marked done, so a failure for an unclaimed
                // chapter adds no red key.
                if (!string.IsNullOrEmpty(info?.ChapterMainKey) && cache.MainChapterDoneKeys.Remove(info.ChapterMainKey))
                    cache.MainChapterRedKeys.Add(info.ChapterMainKey);
                cache.MainChapterRed = cache.MainChapterRedKeys.Count > 0;
                MainStoryEvent.Trigger(MainStoryEventType.UpdateRed);
                return;
            }

            if (info.Awards != null && info.Awards.Count > 0)
            {
                bool skillDirty = false;
                foreach (var award in info.Awards)
                {
                    long current = Singleton<ItemTool>.Inst.GetItem(award.PrizeType, award.TargetID);
                    // A count of -1 means no entry, so the amount is set directly: 5 owned plus 3
                    // gives 8, none owned plus 3 gives 3.
                    Singleton<ItemTool>.Inst.SetItem(award.PrizeType, award.TargetID, current != -1 ? current + award.Amount : award.Amount);
                    if (PrizeGrantHelper.RefreshOwnedList(award.PrizeType, award.TargetID, false))
                        skillDirty = true;
                }
                if (skillDirty)
                    PrizeGrantHelper.RequestOwnedSkillList();
                if (info.s != SourceQA)
                {
                    List<GetItemInfo> awards = info.Awards;
                    Singleton<BaseCreate>.Inst.CloneGetItem(() => ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, awards));
                }
                WalletEvent.Trigger(WalletEventType.WalletUpdate);
            }

            Singleton<ClientSend>.Inst.ChapterMainList(new List<string>(), "Cache");
        }
    }
}
