/*
 * Handles the server's reply to a chapter character award claim. On success with IsOk set, it asks
 * the server for a fresh character list, marks the plot award as claimed, adds each award to the
 * local item counts and then shows the reward popup. An error, or a false IsOk, raises
 * AwardClaimFailed instead.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using Utility;
using System.Collections.Generic;
using SuperScrollView;
using Utility.Singleton;
using Lobby;
using UnityEngine;

namespace Utility
{
//章節角色領獎
public class ChapterCharacterDoneComment : IPacketHandler
{
    public void Process(JObject data)
    {
        var info = JsonUtility.FromJson<ChapterCharacterDoneInfo>(data.ToString());

        // Success needs both a zero error code and an empty ErrString; failing either one sends
        // the reply to the logged failure branch.
        if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
        {
            if (info.IsOk)
            {
                //派送獎勵
                Singleton<ClientSend>.Inst.ChapterCharacterList(new List<string>(), "Cache");

                //設定已領獎
                PlotEvent.Trigger(PlotEventType.UpdatePlotAwardStatus, null, null, false, info.IsOk);

                //顯示獎勵
                if (info.Awards != null)
                {
                    List<GetItemInfo> getItemInfos = new List<GetItemInfo>();
                    bool bDirty = false;

                    for (int i = 0; i < info.Awards.Count; ++i)
                    {
                        GetItemInfo pGetItemInfo = new GetItemInfo();
                        pGetItemInfo.PrizeID = -1;
                        pGetItemInfo.PrizeType = info.Awards[i].PrizeType;
                        pGetItemInfo.TargetID = info.Awards[i].TargetID;
                        pGetItemInfo.Amount = info.Awards[i].Amount;

                        getItemInfos.Add(pGetItemInfo);

                        int amount = info.Awards[i].Amount;
                        string prizeType = info.Awards[i].PrizeType;
                        string targetId = info.Awards[i].TargetID;
                        // GetItem returns -1 when there is no local count yet, so the first grant
                        // stores the award amount itself rather than adding it to -1; for example,
                        // owned 5 plus award 3 stores 8, and unknown plus 3 stores 3.
                        long currentAmount = Singleton<ItemTool>.Inst.GetItem(prizeType, targetId);

                        if (currentAmount != -1)
                            Singleton<ItemTool>.Inst.SetItem(prizeType, targetId, currentAmount + amount);
                        else
                            Singleton<ItemTool>.Inst.SetItem(prizeType, targetId, amount);

                        // bDirty records whether any award changed the owned list, so the owned
                        // skill list is requested at most once after the loop rather than once per
                        // award.
                        if (PrizeGrantHelper.RefreshOwnedList(prizeType, targetId, false))
                            bDirty = true;
                    }

                    if (bDirty)
                        PrizeGrantHelper.RequestOwnedSkillList();

                    if (getItemInfos.Count > 0)
                    {
                        // The GetItem event is handed to CloneGetItem as a callback rather than
                        // fired here, while the wallet refresh fires right away.
                        Singleton<BaseCreate>.Inst.CloneGetItem(()=>ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfos));
                        WalletEvent.Trigger(WalletEventType.WalletUpdate);
                    }
                }
            }
            else
            {
                PlotEvent.Trigger(PlotEventType.AwardClaimFailed);
            }
        }
        else
        {
            Debug.LogError($"[ChapterCharacterDone] 領獎失敗 e:{info.e} ErrString:{info.ErrString}");
            PlotEvent.Trigger(PlotEventType.AwardClaimFailed);
        }
    }
}
}
