/*
 * Handles the reply to a pass reward claim. On failure it ends the waiting state and tells the
 * guide canvas the claim failed. Before that, it either requests pass info again with StopRefresh,
 * when the ticket ID is invalid, or shows the localized error. On success it adds each award
 * except DailyExp to the local item counts and refreshes the wallet and owned lists when needed.
 * It then merges duplicate awards and shows the get-item popup. Finally it closes the gift view
 * and requests pass info with the StopRefresh type.
 */
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Singleton;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;

namespace Lobby
{
    // 通行證獎勵類型
    public class PassTicketRedeemType
    {
        public const string PassTicketRedeemFree = "PassTicketRedeemFree"; // 領取免費獎勵
        public const string PassTicketRedeemBuy = "PassTicketRedeemBuy"; // 領取付費獎勵
        /// <summary>
        /// StopRefresh and RedPoint are the same s values PassTicketInfoListComment branches on.
        /// </summary>
        public const string StopRefresh = "StopRefresh"; // 停止刷新
        public const string RedPoint = "RedPoint"; // 紅點刷新
    }

    public class PassTicketRedeemComment : IPacketHandler
    {
        // 通行證 ID 已經失效
        private const int ErrorPassTicketIDInvalid = 932;

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<PassTicketRedeem>(data.ToString());

            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                // Error 932 shows no message box and requests pass info again instead; any other
                // code is shown as a localized string keyed by the code number.
                if (info.e == ErrorPassTicketIDInvalid)
                {
                    Singleton<ClientSend>.Inst.PassticketInfo(PassTicketRedeemType.StopRefresh);
                }
                else
                {
                    var msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{info.e}");
                    Unaware(msg).Forget();
                }

                MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>()?.OnPassClaimFailed();
                // Returning here skips the close-gift event and the trailing StopRefresh request,
                // so those run only after a successful claim.
                return;
            }
            else
            {
                WaitingEvent.Trigger(WaitingEventType.EndWaiting);

                // 直接從 JSON 解析 PrizeType，不依賴 PrizeIDConv
                var getItemInfoList = new List<GetItemInfo>();
                var needWalletUpdate = false;

                foreach (var award in info.Awards)
                {
                    if (award.PrizeType == "DailyExp") continue; // DailyExp 不需要顯示

                    var getItemInfo = new GetItemInfo
                    {
                        PrizeID = -1, // 不依賴 PrizeID
                        PrizeType = award.PrizeType,
                        TargetID = award.TargetID,
                        Amount = award.Amount
                    };
                    getItemInfoList.Add(getItemInfo);

                    // 直接應用獎勵
                    ApplyItemAward(award.PrizeType, award.TargetID, award.Amount);

                    // 如果是 Gold Coin 或 Gamma Coin，需要更新 wallet
                    if (award.PrizeType == "GoldCoin" || award.PrizeType == "GammaCoin")
                    {
                        needWalletUpdate = true;
                    }
                }

                // The wallet event fires at most once per reply, even when several coin awards
                // arrive.
                if (needWalletUpdate)
                {
                    WalletEvent.Trigger(WalletEventType.WalletUpdate);
                }

                // 合併重複道具（同 PrizeType+TargetID 疊加數量）
                var mergedList = getItemInfoList
                    .GroupBy(item => new { item.PrizeID, item.PrizeType, item.TargetID })
                    .Select(group =>
                    {
                        // PrizeID is always -1 here, so grouping in effect keys on PrizeType and
                        // TargetID; e.g. GoldCoin awards of 100 and 50 become one entry of 150.
                        var first = group.First();
                        return new GetItemInfo
                        {
                            PrizeID = first.PrizeID,
                            ItemName = first.ItemName,
                            PrizeType = first.PrizeType,
                            TargetID = first.TargetID,
                            Amount = group.Sum(item => item.Amount)
                        };
                    })
                    .ToList();

                // 通行證領獎需要刷新擁有列表
                var needRefreshOwned = false;
                foreach (var item in mergedList)
                {
                    // RefreshOwnedList runs for every merged entry, not just until the first true,
                    // and the owned skill list is requested once afterward.
                    if (PrizeGrantHelper.RefreshOwnedList(item.PrizeType, item.TargetID, true))
                    {
                        needRefreshOwned = true;
                    }
                }
                if (needRefreshOwned)
                {
                    PrizeGrantHelper.RequestOwnedSkillList();
                }

                // 取得對應的回調介面
                var canvasGuide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>();

                if (mergedList.Count > 0)
                {
                    Singleton<CacheData>.Inst.SetNowPosition(NowPosition.MissionGetItem);

                    if (canvasGuide != null)
                    {
                        canvasGuide.ConsumeRewardConfirm();
                    }

                    // The item event fires inside the CloneGetItem callback, after the position is
                    // set to MissionGetItem and the guide's reward confirmation is consumed.
                    Singleton<BaseCreate>.Inst.CloneGetItem(() =>
                    {
                        ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, mergedList);
                    });
                }
                else
                {
                    // When all awards were DailyExp or there were none, no popup is shown and only
                    // the guide is told there was no reward.
                    canvasGuide?.OnPassClaimNoReward();
                }
            }

            BattlePassEvent.Trigger(BattlePassType.CloseBattlePassGift, null, info.FreeItems, info.BuyItems);
            Singleton<ClientSend>.Inst.PassticketInfo(PassTicketRedeemType.StopRefresh);
        }

        /// <summary>
        /// 根據 PrizeType 和 TargetID 直接應用獎勵到 ItemTool
        /// </summary>
        private void ApplyItemAward(string prizeType, string targetID, int amount)
        {
            var currentAmount = Singleton<ItemTool>.Inst.GetItem(prizeType, targetID);
            // A stored value of -1 counts as no entry, so the award becomes the new count: stored
            // 30 plus 20 gives 50, stored -1 plus 20 gives 20.
            var newAmount = currentAmount != -1 ? currentAmount + amount : amount;
            Singleton<ItemTool>.Inst.SetItem(prizeType, targetID, newAmount);
        }

        /// <summary>
        /// Process calls this with Forget and does not wait for the OK window to close.
        /// </summary>
        private async UniTaskVoid Unaware(string msg)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg);
        }
    }
}
