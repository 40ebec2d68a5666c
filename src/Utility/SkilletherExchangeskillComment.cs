/*
 * Handles the workshop exchange reply. A success needs e = 0, an empty ErrString and IsOK. It
 * raises the cached used count and re-requests the exchange list with the Refresh tag. It raises a
 * reload event chosen by s and, once the get-item screen exists, builds and plays the awards from
 * local tables. It then queries the skill ether balance, plus gold for gold exchanges. Any failure
 * raises ExchangeFail and a fade tip, whose text depends on whether ErrString reports an
 * insufficient amount.
 */
using Cysharp.Threading.Tasks;
using Utility;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherExchangeskill（兌換）通訊處理
    /// IsOK == true 才算兌換成立 → 依 s 刷新技能 / 金幣 / 道具 → BaseCreate.CloneGetItem → 展示獲得獎勵
    /// IsOK == false / e != 0 / ErrString 非空 → ExchangeFail + 提示文字（技能塵不足 "7128"，其餘 "390"）
    /// </summary>
    public class SkilletherExchangeskillComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SkilletherExchangeskillInfo info =
                UnityEngine.JsonUtility.FromJson<SkilletherExchangeskillInfo>(data.ToString());

            // IsOK is tested only inside this branch. A reply with e = 0 and IsOK false takes its
            // own failure path below, not the ErrString check.
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                if (info.IsOK)
                {
                    // 兌換成立：先同步快取中對應項目的使用次數，再以 Refresh 重查兌換清單（合併進既有快取）
                    UpdateLocalExchange(info);
                    // The Refresh reply is merged by SkilletherExchangelistComment, which
                    // overwrites the count bumped just above with the server value. The local bump
                    // covers only the time until then.
                    ClientSend.Inst.SkilletherExchangelist(SkilletherExchangelistComment.RefreshKey); // 兌換後刷新清單

                    // 兌換成功：查詢技能塵 { "PrizeType":"SkillEther", "TargetID":"0"}
                    List<PrizesTypeItemInput> prizesTypeItems = new List<PrizesTypeItemInput>();
                    // The query list always starts with SkillEther; the gold case appends
                    // GoldCoin, so a gold exchange asks for two balances.
                    PrizesTypeItemInput prizesTypeItemInput = new PrizesTypeItemInput()
                    {
                        PrizeType = "SkillEther",
                        TargetID = "0"
                    };
                    prizesTypeItems.Add(prizesTypeItemInput);

                    // 依兌換項目類型刷新：技能 / 金幣 / 道具
                    switch (info.s)
                    {
                        // For a skill exchange, skill currencies are re-requested for every cached
                        // character under tag EtherExchangeSkill, and SkillListComment later
                        // writes them into the store.
                        case "skill":
                            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ReloadExchangeSkill);

                            // 刷新角色技能的貨幣
                            List<int> characterIDs = new List<int>();
                            foreach (var characterInfo in CacheData.Inst.CharacterListInfo.Characters)
                            {
                                characterIDs.Add(characterInfo.CharacterID);
                            }

                            // With no cached characters no request is sent, so an empty ID list
                            // never goes out.
                            if (characterIDs.Count > 0)
                            {
                                ClientSend.Inst.GetCharacterSkill(characterIDs, "EtherExchangeSkill");
                            }
                            break;
                        case "gold":
                            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ReloadExchangeGold);
                            PrizesTypeItemInput prizesTypeItemInput2 = new PrizesTypeItemInput()
                            {
                                PrizeType = "GoldCoin",
                                TargetID = "0"
                            };
                            prizesTypeItems.Add(prizesTypeItemInput2);
                            break;
                        // An item exchange raises only its reload event. An s outside the three
                        // cases raises none, but the award flow below still runs.
                        case "item":
                            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ReloadExchangeItem);
                            break;
                    }

                    // 生成獲得道具介面後展示獎勵並查詢道具數量
                    BaseCreate.Inst.CloneGetItem(() =>
                    {
                        // PrizeData is not awaited. It runs up to its delay and returns, so the
                        // SelfPrizeType query below is sent before PlayAward fires.
                        PrizeData(info.ExchangeID, info.UseCount);
                        // The closure captures prizesTypeItems, so it includes any GoldCoin entry
                        // added by the switch.
                        ClientSend.Inst.SelfPrizeType(prizesTypeItems, "EtherWorkshop");
                    });
                    return;
                }

                // IsOK == false：兌換未成立
                UnityEngine.Debug.LogError($"[EtherWorkshop] 兌換未成立 IsOK=false s:{info.s} ExchangeID:{info.ExchangeID}");
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeFail);
                // The generic tip "390" is shared with the e/ErrString failure path below.
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("390"));
                return;
            }

            // e != 0 或 ErrString 非空：兌換失敗（區分「技能塵不足」與「系統異常」提示）
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeFail);

            // A substring test: any ErrString containing "Amount Not Enough" gives tip 7128, while
            // e = 5 with an empty ErrString gives tip 390.
            bool isUnitNotEnough = !string.IsNullOrEmpty(info.ErrString) && info.ErrString.Contains("Amount Not Enough");
            if (isUnitNotEnough)
            {
                // 技能塵不足提示（語系鍵 7128）
                string hintText = LocalizationMGR.Inst.GetLocalizedString("7128");
                TipEvent.Trigger(TipEventType.Fade, hintText);
            }
            else
            {
                // 其餘兌換失敗 → Debug.LogError + 提示文字 "390"
                UnityEngine.Debug.LogError($"[EtherWorkshop] 兌換失敗 e:{info.e} ErrString:{info.ErrString}");
                TipEvent.Trigger(TipEventType.Fade, LocalizationMGR.Inst.GetLocalizedString("390"));
            }
        }

        /// <summary>
        /// 兌換成功後立即同步本機快取裡對應項目的 ExchangeGet（已用次數）。
        /// 在原物件上更新、不重建物件；其餘數值由後續 SkilletherExchangelist 回應覆蓋。
        /// </summary>
        private static void UpdateLocalExchange(SkilletherExchangeskillInfo info)
        {
            var cached = CacheData.Inst.SkilletherExchangelistnfo;
            // With no cached exchange list nothing is updated; the Refresh reply sent next then
            // fills the cache by replacement.
            if (cached == null)
            {
                return;
            }
            // A null List is created so the exchange can still be recorded.
            cached.List ??= new List<SkilletherExchangelist>();
            var item = cached.List.Find(x => x.ExchangeID == info.ExchangeID);
            if (item != null)
            {
                // Example: a cached ExchangeGet of 2 and a UseCount of 3 give 5.
                item.ExchangeGet += info.UseCount;
            }
            else
            {
                // An unseen ID is added with ResetTime 0 until the Refresh reply's merge supplies
                // the server value.
                cached.List.Add(new SkilletherExchangelist()
                {
                    ExchangeID = info.ExchangeID,
                    ResetTime = 0L,
                    ExchangeGet = info.UseCount
                });
            }
        }

        /// <summary>
        /// 根據兌換 ID 與數量解析本地道具資料並派發獎勵展示
        /// ExchangeID 查 GachaExchangeTable；有指定 ITEM_NAME → 直接計入道具；
        /// 無指定 ITEM_NAME → 由 PrizeTable 依 PRIZE_SETTING 以數量倍數展開
        /// </summary>
        private async UniTaskVoid PrizeData(int id, long amount)
        {
            List<GetAwardInfo> awards = new List<GetAwardInfo>();
            var gachaExchangeTable = GachaExchangeTable.Inst.GetAllData();
            // Every table row with this ID contributes, so several rows for one exchange each add
            // their own awards.
            foreach (var exchangeInfo in gachaExchangeTable)
            {
                if (exchangeInfo.EXCHANGE_ID == id)
                {
                    // A non-empty name grants that single item directly, with amount as its count.
                    if (exchangeInfo.ITEM_NAME != "")
                    {
                        // 有指定道具名稱 → 直接以數量計入道具
                        GetAwardInfo awardInfo = new GetAwardInfo();
                        var item = ItemTable.Inst.FindDataByName(exchangeInfo.ITEM_NAME);
                        awardInfo.PrizeType = item.PRIZE_TYPE;
                        awardInfo.TargetID = item.TARGET_ID;
                        awardInfo.Amount = amount;
                        awardInfo.ItemClass = item;
                        var itemAmount = ItemTool.Inst.GetItem(item.PRIZE_TYPE, item.TARGET_ID);
                        // A stored amount of -1 is treated as none, so the amount is set rather
                        // than added. Example: stored 10 plus amount 3 stores 13.
                        if (itemAmount == -1)
                        {
                            ItemTool.Inst.SetItem(item.PRIZE_TYPE, item.TARGET_ID, amount);
                        }
                        else
                        {
                            ItemTool.Inst.SetItem(item.PRIZE_TYPE, item.TARGET_ID, itemAmount + amount);
                        }

                        awards.Add(awardInfo);
                    }
                    else
                    {
                        // 無指定道具名稱 → 改讀 PRIZE_ID 由獎勵表展開
                        var prizeInfo = PrizeTable.Inst.FindDataByID(exchangeInfo.PRIZE_ID);
                        // An unknown PRIZE_ID adds nothing for this row and raises no error.
                        if (prizeInfo != null)
                        {
                            foreach (var prizeSetting in prizeInfo.PRIZE_SETTING)
                            {
                                GetAwardInfo awardInfo = new GetAwardInfo();
                                awardInfo.PrizeType = prizeSetting.PRIZE_TYPE;
                                awardInfo.TargetID = prizeSetting.TARGET_ID;
                                // Each prize line is scaled by the exchange count. Example:
                                // QUANTITY 50 with amount 2 grants 100.
                                awardInfo.Amount = prizeSetting.QUANTITY * amount;
                                awardInfo.ItemClass = ItemTable.Inst.FindDataByName(prizeSetting.ITEM_NAME);
                                var itemAmount = ItemTool.Inst.GetItem(prizeSetting.PRIZE_TYPE, prizeSetting.TARGET_ID);
                                if (itemAmount == -1)
                                {
                                    ItemTool.Inst.SetItem(prizeSetting.PRIZE_TYPE, prizeSetting.TARGET_ID, awardInfo.Amount);
                                }
                                else
                                {
                                    ItemTool.Inst.SetItem(prizeSetting.PRIZE_TYPE, prizeSetting.TARGET_ID, itemAmount + awardInfo.Amount);
                                }

                                awards.Add(awardInfo);
                            }
                        }
                    }
                }
            }

            // Stays empty when no row has this ID or when every row points at an unknown prize.
            if (awards.Count > 0)
            {
                // SetAwardsData 後稍候再播放，避免 PlayAward 早於資料初始化
                AwardEvent.Trigger(AwardEventType.SetAwardsData, awards);
                await UniTask.Delay(100);
                AwardEvent.Trigger(AwardEventType.PlayAward);
            }
            else
            {
                // 無道具可展示 → 通知 UI 略過獎勵展示
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.RewardShowSkipped);
            }
        }
    }
}
