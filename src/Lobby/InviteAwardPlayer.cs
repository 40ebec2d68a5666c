/*
 * Turns invite rewards into the shared box-opening animation. Play first adds the server-granted
 * amounts to owned items. Both entry points then merge amounts per item and ask
 * BaseCreate.CloneGetItem to run PlayAwardAsync, which sends the award data, waits 100 ms and
 * triggers playback. PlayPrizeDisplayOnly builds its awards from a prize table entry and leaves
 * owned amounts alone.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    // 依伺服回傳的獎勵資料演出盒子動畫（SetAwardsData → PlayAward）。
    // 兩條共用入口，避免領獎演出邏輯重複：
    //   Play(awards)                         → 伺服端資料（先入帳再演出）
    //   PlayPrizeDisplayOnly(prizeId, times) → 純本地演出（無伺服端獎勵資料）
    public static class InviteAwardPlayer
    {
        // 與遊戲內其他獎勵演出一致的緩衝：讓盒子先關閉再依序逐張彈出獎勵物件
        private const int AwardPlayDelayMs = 100;

        // 伺服端回傳的獎勵：先加進持有數，再依物品合併數量後演出。
        public static void Play(List<InviteAward> awards)
        {
            if (awards == null || awards.Count == 0) return;

            // Owned amounts are updated from the raw list before merging, so every entry is added,
            // including entries that MergeAwards later drops for lacking item data.
            ApplyOwnedAmount(awards);

            var merged = MergeAwards(awards);   // 先把數量併成 per-item 請求，一個物品只演出一次
            if (merged.Count == 0) return;

            Singleton<BaseCreate>.Inst.CloneGetItem(() => PlayAwardAsync(merged).Forget());
        }

        // 演出資料由 PrizeID 自己的 Setting 展開並乘上次數，不動持有數。
        public static bool PlayPrizeDisplayOnly(int prizeId, int times)
        {
            // Returns false when nothing will be shown: a zero prize ID, non-positive times, a
            // missing prize or settings, or no setting that resolves to item data.
            if (prizeId == 0 || times <= 0) return false;
            var prize = Singleton<PrizeTable>.Inst.FindDataByID(prizeId);
            if (prize?.PRIZE_SETTING == null) return false;

            var awards = new List<InviteAward>(prize.PRIZE_SETTING.Count);
            for (var i = 0; i < prize.PRIZE_SETTING.Count; i++)
            {
                var setting = prize.PRIZE_SETTING[i];
                if (setting == null || string.IsNullOrEmpty(setting.PRIZE_TYPE)
                    || string.IsNullOrEmpty(setting.TARGET_ID))
                    continue;
                // QUANTITY is widened to long before multiplying, e.g. a quantity of 3 shown 4
                // times gives 12, and large products do not wrap as int.
                awards.Add(new InviteAward
                {
                    PrizeType = setting.PRIZE_TYPE,
                    TargetID = setting.TARGET_ID,
                    Amount = (long)setting.QUANTITY * times
                });
            }
            var merged = MergeAwards(awards);
            if (merged.Count == 0) return false;

            Singleton<BaseCreate>.Inst.CloneGetItem(() => PlayAwardAsync(merged).Forget());
            return true;
        }

        private static void ApplyOwnedAmount(List<InviteAward> awards)
        {
            var changedIds = new HashSet<string>();
            var ownedListNeedsRefresh = false;
            for (var i = 0; i < awards.Count; i++)
            {
                var award = awards[i];
                if (award == null) continue;
                var oldAmount = Singleton<ItemTool>.Inst.GetItem(award.PrizeType, award.TargetID);
                // A missing item reads as -1 and counts from 0: -1 plus 5 stores 5, while 3 plus 5
                // stores 8. A repeated item reads the amount just stored, so duplicates add up.
                Singleton<ItemTool>.Inst.SetItem(
                    award.PrizeType, award.TargetID,
                    (oldAmount == -1 ? 0L : oldAmount) + award.Amount);
                // The key set makes RefreshOwnedList run once per item; when Add returns false, &&
                // skips the call.
                if (changedIds.Add(award.PrizeType + "|" + award.TargetID)
                    && PrizeGrantHelper.RefreshOwnedList(award.PrizeType, award.TargetID))
                    ownedListNeedsRefresh = true;
            }
            // The wallet event fires once after all entries, and the owned skill list is requested
            // at most once per batch.
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
            if (ownedListNeedsRefresh)
                PrizeGrantHelper.RequestOwnedSkillList();
        }

        private static async UniTaskVoid PlayAwardAsync(List<GetAwardInfo> awards)
        {
            AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
            await UniTask.Delay(AwardPlayDelayMs);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        // 依 PrizeType|TargetID 合併數量；找不到物品資料的略過
        private static List<GetAwardInfo> MergeAwards(List<InviteAward> awards)
        {
            var merged = new List<GetAwardInfo>();
            var index = new Dictionary<string, GetAwardInfo>(awards.Count);
            for (var i = 0; i < awards.Count; i++)
            {
                var award = awards[i];
                if (award == null) continue;
                var key = award.PrizeType + "|" + award.TargetID;
                // Entries with the same PrizeType|TargetID add into the first one, in first-seen
                // order, e.g. A 2, B 1, A 3 gives A 5, B 1. A key without item data is never
                // indexed, so each repeat of it is looked up and skipped again.
                if (index.TryGetValue(key, out var hit))
                {
                    hit.Amount += award.Amount;
                    continue;
                }
                var itemClass = Singleton<ItemTable>.Inst.FindDataByType(award.PrizeType, award.TargetID);
                if (itemClass == null) continue;
                var info = new GetAwardInfo
                {
                    PrizeType = award.PrizeType,
                    TargetID = award.TargetID,
                    Amount = award.Amount,
                    ItemClass = itemClass
                };
                index[key] = info;
                merged.Add(info);
            }
            return merged;
        }
    }
}
