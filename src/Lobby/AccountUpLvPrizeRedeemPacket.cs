/*
 * Handles the server's reply to a level-up prize claim. On success it removes doubled award
 * entries, flags the claimed levels as redeemed in the cache and the red-dot tracker, and adds
 * each award into ItemTool. It then refreshes wallet and owned-item state, and the award popup and
 * the PrizeRedeem event follow inside the CloneGetItem callback. On an error code or error text it
 * logs a warning and raises PrizeRedeemFailed instead. The cleanup must run before crediting and
 * display, since both read the same List.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    public class AccountUpLvPrizeRedeemComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            AccountUpLvPrizeRedeem info = JsonUtility.FromJson<AccountUpLvPrizeRedeem>(jsonString);

            // Success needs both e of 0 and an empty ErrString; ErrString defaults to empty, so a
            // reply that lacks that field still passes.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // Runs first so doubled entries are neither credited twice below nor shown twice
                // in the popup.
                RemoveBackendDuplicateAwards(info.List);
                MarkCacheRedeemed(info.List);
                // Remember the levels just claimed so the prize panel's red dot does not reappear for them.
                AccountUpLvPrizeInfo.MarkJustRedeemed(GetRedeemedLvs(info.List));

                // Top-up the corresponding resource by Prize and Target.
                // Also refresh owned skill/skin lists for newly granted targets.
                if (info.List != null)
                {
                    bool anyOwnershipChanged = false;
                    bool anyCurrencyChanged = false;
                    // Keys join PrizeType and TargetID with a '|', so a type "Skin" with ID "105"
                    // becomes "Skin|105".
                    HashSet<string> grantPairs = new HashSet<string>();
                    foreach (var item in info.List)
                    {
                        if (item?.Awards == null) continue;

                        foreach (var award in item.Awards)
                        {
                            if (award == null) continue;

                            // A GetItem result of -1 is treated as 0: with no record, an award of
                            // 50 stores 50; with 30 already held it stores 80.
                            long current = ItemTool.Inst.GetItem(award.PrizeType, award.TargetID);
                            ItemTool.Inst.SetItem(award.PrizeType, award.TargetID, (current != -1 ? current : 0) + award.Amount);

                            // The backend can also list the same target twice inside one level prize.
                            // Refresh owned/equip state once per target.
                            if (grantPairs.Add(award.PrizeType + "|" + award.TargetID) &&
                                PrizeGrantHelper.RefreshOwnedList(award.PrizeType, award.TargetID))
                                anyOwnershipChanged = true;

                            if (award.PrizeType == "GoldCoin" || award.PrizeType == "GammaCoin") anyCurrencyChanged = true; // Coin prizes resync the wallet.
                        }
                    }

                    // Raised once after all awards are credited, even when no entry had usable
                    // awards, so the wallet badges reread their totals.
                    WalletEvent.Trigger(WalletEventType.WalletUpdate);

                    // The resync and the owned-list request each fire at most once per reply,
                    // however many awards set their flags.
                    if (anyCurrencyChanged) PrizeGrantHelper.ResyncWallet();
                    if (anyOwnershipChanged) PrizeGrantHelper.RequestOwnedSkillList();
                }

                // The popup data and the PrizeRedeem event wait for CloneGetItem's callback, by
                // which time the cache and item counts above are already updated.
                BaseCreate.Inst.CloneGetItem(() =>
                {
                    PrizeData(info.List);
                    Lobby.AccountUpLvEvent.Trigger(Lobby.AccountUpLvEventType.PrizeRedeem, info);
                });
            }
            else
            {
                Debug.LogWarning($"[AccountUpLvPrizeRedeemComment] 領取失敗 e:{info.e} {info.ErrString}");
                Lobby.AccountUpLvEvent.Trigger(Lobby.AccountUpLvEventType.PrizeRedeemFailed, info);
            }
        }

        // Some backend pools return each (Type + ID) twice, but the pair should not be treated as a real duplicate prize.
        private static void RemoveBackendDuplicateAwards(List<AccountUpLvPrizeRedeemAward> list)
        {
            if (list == null) return;

            foreach (var award in list)
            {
                var awards = award?.Awards;
                // A doubled shape needs an odd count of at least 3 in which items 1 and 2, 3 and
                // 4, and so on match, so [A,B,B,C,C] qualifies and becomes [A,B,C].
                if (awards == null || awards.Count < 3 || awards.Count % 2 == 0) continue;

                bool duplicateShape = true;
                for (int i = 1; i < awards.Count; i += 2)
                {
                    if (!IsSameAward(awards[i], awards[i + 1]))
                    {
                        duplicateShape = false;
                        break;
                    }
                }

                // When the level's configured prize count equals the received count, the repeats
                // are real and are kept. An unknown count of -1 never matches, so the entry is
                // collapsed.
                if (duplicateShape && GetPrizeSettingCount(award.PrizeredeemLv) != awards.Count)
                {
                    var fixedAwards = new List<AccountUpLvPrizeRedeemAwardItem> { awards[0] };
                    for (int i = 1; i < awards.Count; i += 2) fixedAwards.Add(awards[i]);
                    award.Awards = fixedAwards;
                }
            }
        }

        /// <summary>
        /// A null on either side counts as different, which stops the collapse for that level.
        /// </summary>
        private static bool IsSameAward(AccountUpLvPrizeRedeemAwardItem a, AccountUpLvPrizeRedeemAwardItem b)
        {
            if (a == null || b == null) return false;
            return a.PrizeType == b.PrizeType &&
                a.TargetID == b.TargetID &&
                a.Amount == b.Amount;
        }

        /// <summary>
        /// Sums the PRIZE_SETTING sizes of the level's positive PrizeIDs, so prizes with 2 and 3
        /// settings give 5. Returns -1 when the cache list is missing, the level is not found, or
        /// any referenced prize lacks settings.
        /// </summary>
        private static int GetPrizeSettingCount(int lv)
        {
            var list = CacheData.Inst?.AccountUpLvPrizeInfo?.List;
            if (list == null) return -1;

            foreach (var data in list)
            {
                if (data != null && data.Lv == lv && data.PrizeIDs != null)
                {
                    int count = 0;
                    foreach (int prizeId in data.PrizeIDs)
                    {
                        if (prizeId <= 0) continue;

                        var prizeInfo = PrizeTable.Inst.FindDataByID(prizeId);
                        if (prizeInfo?.PRIZE_SETTING == null) return -1;

                        count += prizeInfo.PRIZE_SETTING.Count;
                    }
                    return count;
                }
            }

            return -1;
        }

        /// <summary>
        /// Keeps the level of every non-null entry, duplicates included, for MarkJustRedeemed.
        /// </summary>
        private static List<int> GetRedeemedLvs(List<AccountUpLvPrizeRedeemAward> awards)
        {
            var lvs = new List<int>();
            if (awards == null) return lvs;

            foreach (var a in awards)
            {
                if (a != null) lvs.Add(a.PrizeredeemLv);
            }
            return lvs;
        }

        // Immediately mark corresponding Lvs as redeemed in the cache.
        private static void MarkCacheRedeemed(List<AccountUpLvPrizeRedeemAward> awards)
        {
            // Each claimed level flags only the first cached entry with that Lv; levels absent
            // from the cache are ignored.
            var info = CacheData.Inst.AccountUpLvPrizeInfo;
            if (info?.List == null || awards == null) return;

            foreach (var redeemed in awards)
            {
                foreach (var data in info.List)
                {
                    if (data.Lv != redeemed.PrizeredeemLv) continue;
                    data.IsRedeem = true;
                    break;
                }
            }
        }

        #region Unity Event

        /// <summary>
        /// Merges awards across all claimed levels by PrizeType and TargetID and sums their
        /// amounts, so GoldCoin 100 on one level and GoldCoin 50 on another show as one GoldCoin
        /// 150 entry. Only the first occurrence looks up its ItemClass.
        /// </summary>
        private async UniTaskVoid PrizeData(List<AccountUpLvPrizeRedeemAward> Awards)
        {
            List<GetAwardInfo> awardList = new List<GetAwardInfo>();

            foreach (var awardData in Awards)
            {
                if (awardData?.Awards == null) continue;

                foreach (var data in awardData.Awards)
                {
                    bool isCheck = true;

                    foreach (var check in awardList)
                    {
                        if (check.TargetID == data.TargetID &&
                            check.PrizeType == data.PrizeType)
                        {
                            check.Amount += data.Amount;
                            isCheck = false;
                            break;
                        }
                    }

                    if (isCheck)
                    {
                        GetAwardInfo award = new GetAwardInfo();

                        award.PrizeType = data.PrizeType;
                        award.TargetID = data.TargetID;
                        award.Amount = data.Amount;

                        // 顯示獎勵： ItemClass Image 用 LoadAsset 讀檔：ID是從 CacheData.ItemClass 來，要先有資料才能讓MsgBox顯示
                        ItemClass itemClass = ItemTable.Inst.FindDataByType(data.PrizeType, data.TargetID);
                        award.ItemClass = itemClass;

                        awardList.Add(award);
                    }
                }
            }

            Utility.AwardEvent.Trigger(Utility.AwardEventType.SetAwardsData, awardList);

            // The award data is sent first, and playback starts after a 100 ms delay.
            await UniTask.Delay(100);

            Utility.AwardEvent.Trigger(Utility.AwardEventType.PlayAward);
        }

        #endregion
    }

    [Serializable]
    public class AccountUpLvPrizeRedeem
    {
        /// <summary>
        /// Process treats 0 as success, together with an empty ErrString.
        /// </summary>
        public int e;

        public string s;

        public string ErrString = "";

        public List<int> PrizeredeemLvs;

        public List<AccountUpLvPrizeRedeemAward> List;
    }

    [Serializable]
    public class AccountUpLvPrizeRedeemAward
    {
        /// <summary>
        /// The level this entry was claimed for, matched against the cached Lv values.
        /// </summary>
        public int PrizeredeemLv;

        public List<AccountUpLvPrizeRedeemAwardItem> Awards;
    }

    [Serializable]
    public class AccountUpLvPrizeRedeemAwardItem
    {
        public string PrizeType;

        public string TargetID;

        /// <summary>
        /// Added to the stored item count and summed across levels for display.
        /// </summary>
        public long Amount;
    }
}
