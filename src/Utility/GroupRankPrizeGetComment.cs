/*
 * Handles the reply to claiming a guild rank prize. On success, the awards are added to the
 * player's item counts right away. After the get-item view is built, the current season's prize
 * list is requested again with source "GetPrize" and the award display is started. On failure,
 * waiting ends and the same list request is still sent, so the prize list can refresh. GrantAwards
 * adds the amounts and triggers wallet or skill resyncs by prize type. PrizeData merges duplicate
 * awards before handing them to the award animation.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{

    /// <summary>
    /// 公會排位領取獎勵（group.rank.prizeget）
    /// 成功後重抓當季領獎資格，分發獎勵並更新幣與技能碎片
    /// </summary>
    public class GroupRankPrizeGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            GroupRankPrizeGetInfo info = JsonUtility.FromJson<GroupRankPrizeGetInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // Item counts change before CloneGetItem builds its view, so they do not wait for
                // the UI callback.
                GrantAwards(info.Awards);

                Singleton<BaseCreate>.Inst.CloneGetItem(() =>
                {
                    Singleton<ClientSend>.Inst.GroupRankPrizeList(Singleton<CacheData>.Inst.SeasonID, "GetPrize");
                    PrizeData(info.Awards).Forget();
                });
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                Singleton<ClientSend>.Inst.GroupRankPrizeList(Singleton<CacheData>.Inst.SeasonID, "GetPrize");
            }
        }

        /// <summary>
        /// 依伺服器回的領獎資料累加玩家所持幣與技能碎片
        /// </summary>
        static void GrantAwards(List<GroupRankPrizeGetAwards> awards)
        {
            if (awards == null || awards.Count == 0)
            {
                return;
            }

            bool hasCoin = false;
            bool hasSkill = false;

            for (int i = 0; i < awards.Count; i++)
            {
                GroupRankPrizeGetAwards award = awards[i];
                // CharacterID awards are left out of the item counts. They still appear in the
                // award display built by PrizeData.
                if (award == null || award.PrizeType == "CharacterID")
                {
                    continue;
                }

                long current = Singleton<ItemTool>.Inst.GetItem(award.PrizeType, award.TargetID);
                // A GetItem result of -1 is treated as 0 before the amount is added. For example,
                // current 50 plus Amount 20 stores 70, and current -1 plus 20 stores 20.
                Singleton<ItemTool>.Inst.SetItem(award.PrizeType, award.TargetID, (current == -1 ? 0 : current) + award.Amount);

                if (award.PrizeType == "GoldCoin" ||
                    award.PrizeType == "GammaCoin")
                {
                    hasCoin = true;
                }

                if (award.PrizeType == "SkillCurrency")
                {
                    hasSkill = true;
                }
            }

            // WalletUpdate fires once after the loop, even if every award was skipped. It does not
            // fire when the list is null or empty.
            WalletEvent.Trigger(WalletEventType.WalletUpdate);

            // A wallet resync is requested only if at least one GoldCoin or GammaCoin award was
            // applied. The skill list is requested only for SkillCurrency.
            if (hasCoin)
            {
                PrizeGrantHelper.ResyncWallet();
            }

            if (hasSkill)
            {
                PrizeGrantHelper.RequestOwnedSkillList();
            }
        }

        async UniTaskVoid PrizeData(List<GroupRankPrizeGetAwards> Awards)
        {
            List<GetAwardInfo> awardInfos = new List<GetAwardInfo>();
            foreach (var item in Awards)
            {
                // Awards with the same PrizeType and TargetID are summed into one entry. For
                // example, GoldCoin "1" with 100 and with 50 becomes one entry of 150. ItemClass
                // is looked up only for the first occurrence.
                bool newAward = true;
                foreach (var aInfo in awardInfos)
                {
                    if (aInfo.TargetID == item.TargetID && aInfo.PrizeType == item.PrizeType)
                    {
                        aInfo.Amount += item.Amount;
                        newAward = false;
                        break;
                    }
                }

                if (newAward)
                {
                    GetAwardInfo getAwardInfo = new GetAwardInfo();
                    getAwardInfo.PrizeType = item.PrizeType;
                    getAwardInfo.TargetID = item.TargetID;
                    getAwardInfo.Amount = item.Amount;
                    var Class = Singleton<ItemTable>.Inst.FindDataByType(item.PrizeType, item.TargetID);
                    getAwardInfo.ItemClass = Class;
                    awardInfos.Add(getAwardInfo);
                }
            }

            AwardEvent.Trigger(AwardEventType.SetAwardsData, awardInfos);

            // PlayAward is sent 100 ms after SetAwardsData, counted on the Update loop in scaled
            // time, because ignoreTimeScale is false.
            await UniTask.Delay(100, false, PlayerLoopTiming.Update);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }
    }

    [Serializable]
    public class GroupRankPrizeGetInfo
    {
        public int e;
        public string s;

        public int SeasonID;
        public string ErrString = "";
        public List<GroupRankPrizeGetAwards> Awards = new List<GroupRankPrizeGetAwards>();
    }

    [Serializable]
    public class GroupRankPrizeGetAwards
    {
        public string PrizeType;
        /// <summary>
        /// TargetID is a string here, and it is passed as such to ItemTool and ItemTable.
        /// </summary>
        public string TargetID;
        public long Amount;
    }
}
