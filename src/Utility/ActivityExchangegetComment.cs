/*
 * Handles an activity exchange reply. When the server confirms the exchange, it sends a silent
 * refresh of the exchange list and a self prize-type request, refreshes owned lists for the
 * granted items, and plays the award animation once the get-item UI is cloned. Awards come from
 * the server's Awards array when it has entries, otherwise from client GachaExchangeTable rows for
 * the exchange ID. An unconfirmed exchange or an error reply only shows a fading tip.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class ActivityExchangegetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<ActivityExchangegetInfo>(data.ToString());

            if (info.e == 0 && info.ErrString == "")
            {
                if (info.IsOK)
                {
                    // The refresh request below appends RefreshKeySuffix, so source "SP1" is sent
                    // as "SP1Refresh", which ActivityExchangelistComment routes to
                    // SP1EventType.Refresh rather than opening the canvas.
                    var aInfo = new List<PrizesTypeItemInput>();

                    // SP1: 使用道具 ActivityCoin id=1
                    if (info.s == "SP1")
                    {
                        aInfo.Add(new PrizesTypeItemInput() { PrizeType = "ActivityCoin", TargetID = "1" });
                    }

                    // 背景 refresh（不關 Waiting）+ 背包使用道具
                    Singleton<ClientSend>.Inst.ActivityExchangelist(info.ActivityID, info.s + ActivityExchangelistComment.RefreshKeySuffix);
                    // Only the SP1 source adds an ActivityCoin entry to aInfo; for any other
                    // source this request carries an empty list.
                    Singleton<ClientSend>.Inst.SelfPrizeType(aInfo, info.s);

                    // 直接用 server 回給我們的 awards array 照 prize_type/target_id 開預覽; 若 server
                    // 沒回才 fallback 走 Client 表查 exchangeID。
                    var getAwards = BuildAwards((int)info.ExchangeID, info.UseCount, info.Awards);
                    // The same award list feeds both steps, and owned lists are refreshed before
                    // the get-item UI is cloned.
                    RefreshOwnedLists(getAwards);
                    Singleton<BaseCreate>.Inst.CloneGetItem(() => { PlayAward(getAwards).Forget(); });
                }
                else
                {
                    // server 收到但兌換未成立
                    Debug.LogError($"[ActivityExchange] 兌換未成立 IsOK=false s:{info.s} ActivityID:{info.ActivityID} ExchangeID:{info.ExchangeID}");
                    // IsOK false with e == 0 shows the same tip key as a generic error.
                    TipEvent.Trigger(TipEventType.Fade, $"{MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("390")}");
                }
            }
            else
            {
                Debug.LogError($"[ActivityExchange] 兌換失敗 s:{info.s} e:{info.e} ErrString:{info.ErrString}");
                // Only an ErrString containing "Amount Not Enough" picks key 388; any other
                // failure, including a nonzero e with an empty ErrString, uses 390.
                bool isInsufficient = !string.IsNullOrEmpty(info.ErrString) && info.ErrString.Contains("Amount Not Enough");
                TipEvent.Trigger(TipEventType.Fade, $"{MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(isInsufficient ? "388" : "390")}");
            }
        }

        /// <summary>剛領到的道具 → 刷新對應的持有清單; 有技能變動才重拉技能清單。</summary>
        private void RefreshOwnedLists(List<GetAwardInfo> getAwards)
        {
            // Every award is passed to RefreshOwnedList, and a true result from any of them sets
            // the flag. RequestOwnedSkillList is therefore sent at most once, however many awards
            // return true.
            bool skillChanged = false;
            for (int i = 0; i < getAwards.Count; i++)
            {
                if (PrizeGrantHelper.RefreshOwnedList(getAwards[i].PrizeType, getAwards[i].TargetID, false)) skillChanged = true;
            }
            if (skillChanged) PrizeGrantHelper.RequestOwnedSkillList();
        }

        private async UniTaskVoid PlayAward(List<GetAwardInfo> getAwards)
        {
            // An empty award list triggers no award events, though the caller still clones the
            // get-item UI.
            if (getAwards.Count <= 0) return;
            // The data is set first, and PlayAward is triggered 100 ms later, so the play step
            // always follows this batch's data.
            AwardEvent.Trigger(AwardEventType.SetAwardsData, getAwards);
            await UniTask.Delay(100);
            AwardEvent.Trigger(AwardEventType.PlayAward);
        }

        /// <summary>
        /// amount is the reply's UseCount and is used only by the table fallback; exchangeID is the
        /// reply's ExchangeID narrowed from long to int.
        /// </summary>
        private List<GetAwardInfo> BuildAwards(int exchangeID, long amount, List<ActivityExchangeAward> serverAwards)
        {
            var getAwards = new List<GetAwardInfo>();

            // Once the server array has any entries it is used exclusively. Entries missing
            // PrizeType or TargetID are dropped, and if every entry is dropped the result is empty
            // with no table fallback.
            if (serverAwards != null && serverAwards.Count > 0)
            {
                // server 已回確認的 awards (含實際數量); 直接用, 不重查 prize table
                foreach (var award in serverAwards)
                {
                    if (string.IsNullOrEmpty(award.PrizeType) || string.IsNullOrEmpty(award.TargetID)) continue;
                    getAwards.Add(new GetAwardInfo
                    {
                        PrizeType = award.PrizeType,
                        TargetID = award.TargetID,
                        Amount = award.Amount,
                        ItemClass = Singleton<ItemTable>.Inst.FindDataByType(award.PrizeType, award.TargetID),
                    });
                }
                return getAwards;
            }

            // fallback: server 沒回 awards 才走 Client 表取得獎品資訊
            foreach (var data in Singleton<GachaExchangeTable>.Inst.GetAllData())
            {
                // Every row with a matching EXCHANGE_ID contributes, so several matching rows
                // produce several awards.
                if (data.EXCHANGE_ID != exchangeID) continue;

                // A named item becomes one award whose Amount is the use count. Otherwise a
                // nonzero PRIZE_ID expands into each prize setting; for example, QUANTITY 3 with
                // UseCount 2 gives Amount 6. Rows with neither, or with an unknown item or prize,
                // add nothing.
                if (data.ITEM_NAME != "")
                {
                    var itemClass = Singleton<ItemTable>.Inst.FindDataByName(data.ITEM_NAME);
                    if (itemClass != null)
                    {
                        getAwards.Add(new GetAwardInfo
                        {
                            PrizeType = itemClass.PRIZE_TYPE,
                            TargetID = itemClass.TARGET_ID,
                            Amount = amount,
                            ItemClass = itemClass,
                        });
                    }
                }
                else if (data.PRIZE_ID != 0)
                {
                    var prizeClass = Singleton<PrizeTable>.Inst.FindDataByID(data.PRIZE_ID);
                    if (prizeClass == null) continue;
                    foreach (var prizeInfo in prizeClass.PRIZE_SETTING)
                    {
                        getAwards.Add(new GetAwardInfo
                        {
                            PrizeType = prizeInfo.PRIZE_TYPE,
                            TargetID = prizeInfo.TARGET_ID,
                            Amount = prizeInfo.QUANTITY * amount,
                            ItemClass = Singleton<ItemTable>.Inst.FindDataByName(prizeInfo.ITEM_NAME),
                        });
                    }
                }
            }
            return getAwards;
        }
    }
}
