/*
 * Handles the skill decomposition reply. Success needs e = 0, an empty ErrString and at least one
 * result row. Each row's new skill currency is written into the cached skill groups and the
 * SkillCurrency item store, and DecompositionFinish carries the decomposed skill IDs. Once the
 * get-item screen is built, rewards are merged per item and played while skill ether is queried
 * again. Anything else logs the error, raises DecompositionFail and shows a generic message box.
 */
using Cysharp.Threading.Tasks;
using Utility;
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 【EtherWorkshop】SkilletherSkillfragment（技能分解）通訊處理
    /// ResultSkillFragmentlist 為本次分解結果清單；GetPrizeType / GetPrizeTargetID /
    /// GetPrizeAmount 用於彙整並派發獎勵展示。
    /// </summary>
    public class SkilletherSkillfragmentComment : IPacketHandler
    {
        public void Process(Newtonsoft.Json.Linq.JObject data)
        {
            SkilletherSkillfragmentInfo info =
                UnityEngine.JsonUtility.FromJson<SkilletherSkillfragmentInfo>(data.ToString());

            // An empty or missing result list counts as failure even with e = 0, so a reply that
            // decomposed nothing shows the error window.
            bool isEmpty = info.ResultSkillFragmentlist == null || info.ResultSkillFragmentlist.Count == 0;
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString) && !isEmpty)
            {
                // 本次分解的 SkillID 集合，隨 DecompositionFinish 派發
                var targetIds = new System.Collections.Generic.List<int>();

                // 分解成功 → 將分解後技能塵數量寫回 CacheData.SkillListInfo.Skills 與貨幣快取
                foreach (SkilletherSkillfragmentList item in info.ResultSkillFragmentlist)
                {
                    // IDs are added once per row, so a skill that appears in two rows is listed
                    // twice.
                    targetIds.Add(item.SkillID);
                    // The whole cached skill list is walked for each row. A row for a skill that
                    // is not cached writes nothing, yet still counts in targetIds and in the
                    // rewards.
                    foreach (SkillsObj skillsObj in CacheData.Inst.SkillListInfo.Skills)
                    {
                        if (item.CharacterID == skillsObj.CharacterID)
                        {
                            foreach (SkillsInfo skillsInfo in skillsObj.Datas)
                            {
                                if (skillsInfo.ID == item.SkillID)
                                {
                                    skillsInfo.Currency = item.AfterSkillCurrency; // 寫回新技能塵數量
                                    // 寫入統一貨幣快取（key: SkillCurrency）
                                    ItemTool.Inst.SetItem("SkillCurrency", $"{item.SkillID}-{item.CharacterID}",
                                        item.AfterSkillCurrency);
                                }
                            }
                        }
                    }
                }

                // Raised before the award screen is created, with the ID list as the last
                // argument.
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionFinish, 0L, 0, 0, targetIds);

                // 生成獲得道具介面後展示獎勵並查詢技能塵
                BaseCreate.Inst.CloneGetItem(() =>
                {
                    // Not awaited: it sets the award data and returns on its delay, so the skill
                    // ether query goes out before PlayAward.
                    PrizeData(info.ResultSkillFragmentlist);
                    List<PrizesTypeItemInput> prizesTypeItems = new List<PrizesTypeItemInput>();
                    PrizesTypeItemInput prizesTypeItem = new PrizesTypeItemInput()
                    {
                        PrizeType = "SkillEther",
                        TargetID = "0"
                    };
                    prizesTypeItems.Add(prizesTypeItem);
                    ClientSend.Inst.SelfPrizeType(prizesTypeItems, "EtherWorkshop");
                });
                return;
            }

            // 分解失敗：記錄錯誤 + 派發失敗事件 + 通用錯誤視窗
            Debug.LogError($"[EtherWorkshop] 分解失敗 e:{info.e} ErrString:{info.ErrString} 結果筆數:{info.ResultSkillFragmentlist?.Count ?? 0}");
            EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionFail);
            // Forget shows the window without holding up Process.
            ErrorAsync().Forget();
        }

        /// <summary>通用錯誤視窗</summary>
        private async UniTaskVoid ErrorAsync()
        {
            // 語系鍵 361
            string errorText = LocalizationMGR.Inst.GetLocalizedString("361");
            await BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", errorText, false);
        }

        /// <summary>
        /// 彙整並派發獎勵展示：
        /// 同 GetPrizeType 與 GetPrizeTargetID 者加總 GetPrizeAmount，
        /// 彙整完成後派發 SetAwardsData → PlayAward
        /// </summary>
        private async UniTaskVoid PrizeData(List<SkilletherSkillfragmentList> Awards)
        {
            List<GetAwardInfo> awards = new List<GetAwardInfo>();
            // Rows naming the same item are merged. Example: rows (Item, "5", 2) and (Item, "5",
            // 3) give one award for "5" with amount 5, and awards keep first-seen order.
            foreach (var awardInfo in Awards)
            {
                bool isNewPrize = true;
                foreach (var getAwardInfo in awards)
                {
                    // 依 GetPrizeType / GetPrizeTargetID 辨識同一道具
                    if (getAwardInfo.TargetID == awardInfo.GetPrizeTargetID &&
                        getAwardInfo.PrizeType == awardInfo.GetPrizeType)
                    {
                        // 數量 GetPrizeAmount
                        getAwardInfo.Amount += awardInfo.GetPrizeAmount;
                        // Marks the row as merged so the new-entry branch below is skipped.
                        isNewPrize = false;
                        break;
                    }
                }

                if (isNewPrize)
                {
                    GetAwardInfo get = new GetAwardInfo();
                    // A row whose prize type or target ID is an empty string is left out of the
                    // display entirely.
                    if (awardInfo.GetPrizeType != "" && awardInfo.GetPrizeTargetID != "")
                    {
                        get.PrizeType = awardInfo.GetPrizeType;
                        get.TargetID = awardInfo.GetPrizeTargetID;
                        get.Amount = awardInfo.GetPrizeAmount;
                        var itemClass =
                            ItemTable.Inst.FindDataByType(awardInfo.GetPrizeType, awardInfo.GetPrizeTargetID);
                        // ItemClass is looked up only for the first row of each item; merged rows
                        // reuse that entry.
                        get.ItemClass = itemClass;

                        awards.Add(get);
                    }
                }
            }

            // The list is empty only when every row lacked a prize type or target ID.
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
