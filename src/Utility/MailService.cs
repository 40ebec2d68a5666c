/*
 * Rewrites mail reward lists in place. One method folds all rewards of the paid-diamond prize type
 * into a single entry, and the other replaces unnamed prize packs with the items they contain.
 * Both read tables through singletons and do nothing on null or empty input.
 */
using System.Collections.Generic;
using Lobby;
using Utility.Singleton;

namespace Utility
{
    public class MailService : Singleton.Singleton<MailService>
    {
        public void MergeAllGammaCoinsAsPaid(List<MailItemAward> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            // Only the prize type is matched, so entries of that type with any target ID are
            // summed into one entry with the paid-diamond target ID.
            List<MailItemAward> freeCoins = items.FindAll(
                i => i.PrizeType == Singleton<ItemTable>.Inst.DiamondPaid.PrizeType);
            if (freeCoins.Count == 0)
            {
                return;
            }

            int merged = 0;
            foreach (MailItemAward coin in freeCoins)
            {
                merged += coin.Amount;
            }
            items.RemoveAll(i => i.PrizeType == Singleton<ItemTable>.Inst.DiamondPaid.PrizeType);
            // The merged entry is added at the end of the list; for example, amounts 100 and 50
            // become a single 150.
            items.Add(new MailItemAward
            {
                PrizeType = Singleton<ItemTable>.Inst.DiamondPaid.PrizeType,
                TargetID = Singleton<ItemTable>.Inst.DiamondPaid.TargetID,
                Amount = merged
            });
        }

        public void ExpandUnnamedPrizePacks(List<MailPrizeAward> prizes, List<MailItemAward> items)
        {
            if (prizes == null || prizes.Count == 0 || items == null)
            {
                return;
            }

            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int index = prizes.Count - 1; index >= 0; index--)
            {
                PrizeInfo prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(prizes[index].PrizeID);
                if (!CanExpand(prizeInfo))
                {
                    continue;
                }

                foreach (PrizeSetting setting in prizeInfo.PRIZE_SETTING)
                {
                    // Each amount is the quantity per pack times the number of packs; for example,
                    // 3 per pack and 2 packs give 6.
                    items.Add(new MailItemAward
                    {
                        PrizeType = setting.PRIZE_TYPE,
                        TargetID = setting.TARGET_ID,
                        Amount = setting.QUANTITY * prizes[index].Amount
                    });
                }

                prizes.RemoveAt(index);
            }
        }

        private static bool CanExpand(PrizeInfo prizeInfo)
        {
            // A pack expands only if its name ID is not positive, its setting list is non-empty
            // and every item is found in the item table. A single unknown item keeps the whole
            // pack.
            if (prizeInfo == null || prizeInfo.NAME_ID > 0)
            {
                return false;
            }
            if (prizeInfo.PRIZE_SETTING == null || prizeInfo.PRIZE_SETTING.Count == 0)
            {
                return false;
            }

            foreach (PrizeSetting setting in prizeInfo.PRIZE_SETTING)
            {
                if (Singleton<ItemTable>.Inst.FindDataByType(setting.PRIZE_TYPE, setting.TARGET_ID) == null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
