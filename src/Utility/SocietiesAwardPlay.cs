/*
 * Plays the reward presentation for club award responses. Play first writes the server's
 * post-grant amounts into the item cache. It then merges duplicate awards and, inside the
 * CloneGetItem callback, hands the merged list to the award animation. ShowGetItem skips the cache
 * step and uses the get-item popup instead. MergeAwards is shared by both and drops entries with
 * no item table data, so both methods return false when nothing is left to show.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Lobby;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 前端獎勵表演：同步後端回傳的道具數量，並把獎勵組成前端領獎資料跳出領獎動畫或取得道具彈窗。
    /// 動畫容器為 BaseCreate.CloneGetItem。
    /// </summary>
    public static class SocietiesAwardPlay
    {
        /// <summary>
        /// 帶入獎勵資料後到播放動畫之間的延遲。
        /// </summary>
        private const int AwardPlayDelayMs = 100;

        /// <summary>
        /// 播放獎勵表演並同步前端道具快取：立即帶入數量、再播放動畫。
        /// </summary>
        /// <param name="awards">後端 *Award 回傳的獎勵清單。</param>
        /// <returns>成功啟動播放回傳 true；空清單或無可用獎勵回傳 false。</returns>
        public static bool Play(List<SocietiesAwardInfo> awards)
        {
            if (awards == null || awards.Count == 0)
            {
                return false;
            }

            // Amounts are applied before merging and before the callback, so the animation reads
            // the new totals; this happens even if the merge then finds nothing to show.
            ApplyOwnedAmount(awards);

            List<GetAwardInfo> merged = MergeAwards(awards);
            if (merged.Count == 0)
            {
                return false;
            }

            BaseCreate.Inst.CloneGetItem(() =>
            {
                PlayAwardAsync(merged).Forget();
            });
            // True means the callback was scheduled, not that the animation has played.
            return true;
        }

        /// <summary>
        /// 以取得道具彈窗顯示獎勵（不同步道具快取）。
        /// </summary>
        /// <param name="awards">後端 *Award 回傳的獎勵清單。</param>
        /// <returns>成功開啟回傳 true；空清單或無可用獎勵回傳 false。</returns>
        public static bool ShowGetItem(List<SocietiesAwardInfo> awards)
        {
            if (awards == null || awards.Count == 0)
            {
                return false;
            }

            List<GetAwardInfo> merged = MergeAwards(awards);
            if (merged.Count == 0)
            {
                return false;
            }

            List<GetItemInfo> items = new List<GetItemInfo>(merged.Count);
            for (int i = 0; i < merged.Count; i++)
            {
                // Each merged entry becomes a popup item with PrizeID -1 and the merged amount,
                // e.g. two awards of 5 for the same key give one item of 10.
                items.Add(new GetItemInfo
                {
                    PrizeID = -1,
                    PrizeType = merged[i].PrizeType,
                    TargetID = merged[i].TargetID,
                    Amount = merged[i].Amount
                });
            }

            BaseCreate.Inst.CloneGetItem(() =>
            {
                ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, items, false, false, false);
            });
            return true;
        }

        /// <summary>
        /// 立即帶入後端回傳的最新數量並廣播，讓領獎動畫當下讀到正確數量；
        /// 卡片型別另同步已擁有清單。
        /// </summary>
        /// <param name="awards">後端 *Award 回傳的獎勵清單。</param>
        public static void ApplyOwnedAmount(List<SocietiesAwardInfo> awards)
        {
            if (awards == null)
            {
                return;
            }

            // Keys are PrizeType and TargetID joined by "|", so RefreshOwnedList runs once per
            // distinct key; awards A|1, A|1, B|2 call it twice.
            HashSet<string> touchedCards = new HashSet<string>();
            bool ownedRefreshed = false;
            for (int i = 0; i < awards.Count; i++)
            {
                SocietiesAwardInfo award = awards[i];
                if (award == null)
                {
                    continue;
                }

                // After = 發獎後總量；0 不寫入。
                if (award.After > 0)
                {
                    // SetItem still runs for every duplicate whose After is above 0, so the last
                    // such entry in the list sets the stored count.
                    ItemTool.Inst.SetItem(award.PrizeType, award.TargetID, award.After);
                }

                if (!touchedCards.Add(award.PrizeType + "|" + award.TargetID))
                {
                    continue;
                }

                if (PrizeGrantHelper.RefreshOwnedList(award.PrizeType, award.TargetID, false))
                {
                    ownedRefreshed = true;
                }
            }
            // The wallet update fires once per call, even if no amount was written.
            WalletEvent.Trigger(WalletEventType.WalletUpdate);

            // 一次領多張卡只重撈一次擁有清單。
            if (ownedRefreshed)
            {
                // The owned list is fetched once here if any RefreshOwnedList call returned true.
                PrizeGrantHelper.RequestOwnedSkillList();
            }
        }

        private static async UniTaskVoid PlayAwardAsync(List<GetAwardInfo> awards)
        {
            AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
            // Awaits AwardPlayDelayMs between the two events, so PlayAward follows SetAwardsData
            // by at least 100 ms.
            await UniTask.Delay(AwardPlayDelayMs);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        /// <summary>
        /// 依 PrizeType|TargetID 去重合併數量；查無型別定義的項目略過。
        /// </summary>
        private static List<GetAwardInfo> MergeAwards(List<SocietiesAwardInfo> awards)
        {
            List<GetAwardInfo> result = new List<GetAwardInfo>();
            Dictionary<string, GetAwardInfo> index = new Dictionary<string, GetAwardInfo>(awards.Count);
            for (int i = 0; i < awards.Count; i++)
            {
                SocietiesAwardInfo award = awards[i];
                if (award == null)
                {
                    continue;
                }

                // Example: A|1 x10, B|2 x3, A|1 x5 gives [A|1 x15, B|2 x3], in first-seen order,
                // provided both keys have item data.
                string dictKey = award.PrizeType + "|" + award.TargetID;
                if (index.TryGetValue(dictKey, out GetAwardInfo exist))
                {
                    exist.Amount += award.Amount;
                    continue;
                }

                // A key with no item data is never indexed, so each later duplicate of it is
                // looked up again and skipped again.
                ItemClass itemClass = ItemTable.Inst.FindDataByType(award.PrizeType, award.TargetID);
                if (itemClass == null)
                {
                    continue;
                }

                GetAwardInfo entry = new GetAwardInfo
                {
                    PrizeType = award.PrizeType,
                    TargetID = award.TargetID,
                    Amount = award.Amount,
                    ItemClass = itemClass
                };
                index.Add(dictKey, entry);
                result.Add(entry);
            }
            return result;
        }
    }
}
