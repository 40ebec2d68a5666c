/*
 * Fires a test award popup with random data. ClickTest closes the open panels and asks
 * BaseCreate.CloneGetItem to call DoData. DoData rolls 50 random prize entries, and PrizeData
 * merges entries that share a prize type and target ID, attaches their item table data, and sends
 * the list through AwardEvent. The play event follows 100 ms after the data event.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
public class QA_Awards : MonoBehaviour
{
    public Action actionCloseAll;
    
    public void ClickTest()
    {
        actionCloseAll?.Invoke();
        // DoData is passed to CloneGetItem as its callback instead of being called here directly.
        Singleton<BaseCreate>.Inst.CloneGetItem(() => { DoData(); });
        
    }
    
    /// <summary>
    /// Because this is async void, DoData cannot await it, and control returns to DoData at the
    /// first await.
    /// </summary>
    private async void PrizeData(List<GroupRankPrizeGetAwards> Awards)
    {
        List<GetAwardInfo> awardInfos = new List<GetAwardInfo>();
        foreach (var awared in Awards)
        {
            bool isNew = true;
            foreach (var info in awardInfos)
            {
                // Entries match only when both TargetID and PrizeType are equal. For example,
                // GoldCoin/"0" amounts of 100 and 250 merge into one entry of 350.
                if (info.TargetID == awared.TargetID && info.PrizeType == awared.PrizeType)
                {
                    info.Amount += awared.Amount;
                    isNew = false;
                    break;
                }
            }

            if (isNew)
            {
                GetAwardInfo info = new GetAwardInfo();
                info.PrizeType = awared.PrizeType;
                info.TargetID = awared.TargetID;
                info.Amount = awared.Amount;
                // The item table is looked up only on the first occurrence of a pair, and merged
                // entries reuse that lookup.
                var itemClass = Singleton<ItemTable>.Inst.FindDataByType(awared.PrizeType, awared.TargetID);
                info.ItemClass = itemClass;
                awardInfos.Add(info);
            }
        }
        
        AwardEvent.Trigger(AwardEventType.SetAwardsData, awardInfos, null, null);
        
        // The delay sends PlayAward only after SetAwardsData has gone out.
        await UniTask.Delay(100);
        AwardEvent.Trigger(AwardEventType.PlayAward, null, null, null);
    }
    
    private void DoData()
    {
       List<GroupRankPrizeGetAwards> Award = new List<GroupRankPrizeGetAwards>();

       for (int i = 0; i < 50; i++)
       {
           GroupRankPrizeGetAwards itemInfo = new GroupRankPrizeGetAwards();
           // The int overload of Random.Range excludes its upper bound, giving values 0 to 19.
           // Values 1 to 12 each pick a fixed prize, a 5% chance each. Values 0 and 13 to 19 fall
           // to GoldCoin, which is 8 out of 20 values, or 40%.
           switch (UnityEngine.Random.Range(0, 20))
           {
               case 1:
                   // Because the upper bound is excluded, this yields 1 to 19, and the other
                   // amount ranges likewise stop one below their upper bound.
                   itemInfo.Amount = UnityEngine.Random.Range(1, 20);
                   itemInfo.PrizeType = "GammaCoin";
                   itemInfo.TargetID = "2";
                 break;
               case 2:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 15);
                   itemInfo.PrizeType = "RandSkillCurrency";
                   itemInfo.TargetID = "1";
                 break;
               case 3:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 15);
                   itemInfo.PrizeType = "RandSkillCurrency";
                   itemInfo.TargetID = "2";
                   break;
               case 4:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 15);
                   itemInfo.PrizeType = "RandSkillCurrency";
                   itemInfo.TargetID = "3";
                   break;
               case 5:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 10);
                   itemInfo.PrizeType = "SkillEther";
                   itemInfo.TargetID = "0";
                   break;
               case 6:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                   itemInfo.PrizeType = "SkillCurrency";
                   itemInfo.TargetID = "100101-100001";
                   break;
               case 7:
                   itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                   itemInfo.PrizeType = "SkillCurrency";
                   itemInfo.TargetID = "400103-100001";
                   break;
               case 8:
                  itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                  itemInfo.PrizeType = "SkillCurrency";
                  itemInfo.TargetID = "400303-100003";
                  break;
               case 9:
                  itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                  itemInfo.PrizeType = "SkillCurrency";
                  itemInfo.TargetID = "400203-100002";
                  break;
               case 10:
                  itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                  itemInfo.PrizeType = "SkinTicket";
                  itemInfo.TargetID = "0";
                  break;
               case 11:
                  itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                  itemInfo.PrizeType = "EventTicket";
                  itemInfo.TargetID = "0";
                  break;
               case 12:
                  itemInfo.Amount = UnityEngine.Random.Range(1, 5);
                  itemInfo.PrizeType = "GeneralTicket";
                  itemInfo.TargetID = "0";
                  break;
               default:
                  // Gold amounts range from 10 to 8999.
                  itemInfo.Amount = UnityEngine.Random.Range(10, 9000);
                  itemInfo.PrizeType = "GoldCoin";
                  itemInfo.TargetID = "0";
                  break;
           }
           Award.Add(itemInfo);
       }
       PrizeData(Award);
    }
}
}
