/*
 * Applies a gacha spin result. It hides the input block first. On success it writes each
 * SpinResult's After value into the wallet, then reads the nested SpinAwards arrays from the raw
 * JObject to update ether, characters and skill currency. It then schedules a delayed skill
 * refresh, raises the wallet and gacha events and finally patches the cached pool character lists.
 * On failure it releases the result page's buttons if the player is on a result appearance page,
 * and shows a localized error box chosen by error code.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class GachaUserSpinComment : IPacketHandler
    {
        // 錯誤碼：貨幣不足
        private const int ErrorBalanceNotEnough = 410207;
        // 錯誤碼對應的本地化 key
        private const string LocalizationKeyBalanceNotEnough = "163";
        // 通用錯誤文案
        private const string LocalizationKeyCommonError = "978";

        // SpinResult 派發後延遲一段時間，再查詢一次擁有技能。
        private const int SkillRefreshDelayMs = 3000;
        private const string SkillRefreshSource = "GachaSkillRefresh";

        public void Process(JObject data)
        {
            // The block is hidden before parsing, so it is released on both success and failure.
            BlockEvent.Trigger(BlockEventType.HideBlock);
            GachaUserSpinInfo gachaUserSpinInfo = JsonUtility.FromJson<GachaUserSpinInfo>(data.ToString());
            if (gachaUserSpinInfo.e == 0 && string.IsNullOrEmpty(gachaUserSpinInfo.ErrString))
            {
                bool hasGammaCoinPrize = false;
                foreach (var result in gachaUserSpinInfo.SpinResult)
                {
                    var after = result.After;
                    // Only the listed prize types update state. For GammaCoin, only target IDs 1
                    // and 2 are written; any other type or target is skipped.
                    switch (result.PrizeType)
                    {
                        case "GammaCoin":
                            hasGammaCoinPrize = true;
                            if (result.TargetID == 1)
                            {
                                ItemTool.Inst.SetItem("GammaCoin", "1", after);
                            }
                            if (result.TargetID == 2)
                            {
                                ItemTool.Inst.SetItem("GammaCoin", "2", after);
                            }
                            break;
                        case "GoldCoin":
                            ItemTool.Inst.SetItem("GoldCoin", "0", after);
                            break;
                        case "AccountExp":
                            // Experience is assigned straight to SelfInfo after an int cast rather
                            // than through ItemTool.
                            CacheData.Inst.SelfInfo.Exp = (int)result.After;
                            break;
                        case "GeneralTicket":
                            ItemTool.Inst.SetItem("GeneralTicket", "0", after);
                            break;
                        case "EventTicket":
                            ItemTool.Inst.SetItem("EventTicket", "0", after);
                            break;
                    }
                }
                // Any GammaCoin prize triggers one wallet resync after the loop, however many
                // GammaCoin rows arrived.
                if (hasGammaCoinPrize)
                {
                    PrizeGrantHelper.ResyncWallet();
                }
                JToken spinAwards = data["SpinAwards"];
                bool hasSkillPrize = false;
                bool hasCharacterPrize = false;
                if (spinAwards != null)
                {
                    // Each element of SpinAwards is itself an array. Its children are parsed one
                    // by one into a new list, which is appended to gachaUserSpinInfo.SpinAwards in
                    // the same order.
                    foreach (JToken item in spinAwards)
                    {
                        var gachaList = new System.Collections.Generic.List<GachaUserSpinAwardsSkillInfo>();
                        foreach (var child in item)
                        {
                            GachaUserSpinAwardsSkillInfo result = JsonUtility.FromJson<GachaUserSpinAwardsSkillInfo>(child.ToString());
                            if (result.PrizeType == "SkillEther")
                            {
                                // SkillEther 直接更新持有量
                                ItemTool.Inst.SetItem("SkillEther", "0", result.After);
                            }
                            else if (result.PrizeType == "CharacterID")
                            {
                                // 抽到角色：重新查詢該角色與頭像清單
                                ClientSend.Inst.GetCharacterList(string.Format("{0}", result.TargetID), "Gacha");
                                ClientSend.Inst.IconList(string.Format("{0}", result.TargetID), "Gacha");
                                hasCharacterPrize = true;
                            }
                            else
                            {
                                // The skill currency key is TargetID-skillId; for example,
                                // TargetID 105 whose skill lookup returns 7 gives "105-7".
                                int skillId = CharacterTable.Inst.FindSkillByID(result.TargetID);
                                string key = string.Format("{0}-{1}", result.TargetID, skillId);
                                ItemTool.Inst.SetItem("SkillCurrency", key, result.After);
                                hasSkillPrize = true;
                            }
                            gachaList.Add(result);
                        }
                        gachaUserSpinInfo.SpinAwards.Add(gachaList);
                    }
                }
                if (hasSkillPrize)
                {
                    // Fire-and-forget: the events below do not wait for the refresh.
                    RefreshSkillListAfterSettleAsync(hasCharacterPrize).Forget();
                }
                WalletEvent.Trigger(WalletEventType.WalletUpdate);
                GachaEvent.Trigger(GachaEventType.OnPrizeUpdate);
                // SpinResult is raised after the wallet and prize events, and the pool patch runs
                // after all three.
                GachaEvent.Trigger(GachaEventType.SpinResult, gachaUserSpinInfo);
                ApplyPoolsUpdate(gachaUserSpinInfo.PoolsUpdate);
            }
            else
            {
                // 轉蛋結果頁上出錯時，把按鈕狀態交回結果頁管控
                NowPosition spinErrorPos = CacheData.Inst.GetNowPosition();
                if (spinErrorPos == NowPosition.GachaResultAppearance ||
                    spinErrorPos == NowPosition.GachaResultSkillAppearance)
                {
                    GachaEvent.Trigger(GachaEventType.ResultFinish);
                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom);
                }
                Debug.LogWarning(string.Format("[GachaUserSpinComment] e:{0} ErrString:{1}",
                    gachaUserSpinInfo.e, gachaUserSpinInfo.ErrString));
                ShowSpinErrorAsync(GetSpinErrorMessage(gachaUserSpinInfo.e)).Forget();
            }
        }

        private static async Cysharp.Threading.Tasks.UniTaskVoid RefreshSkillListAfterSettleAsync(bool hasCharacter)
        {
            // The 3000 ms delay passes true as ignoreTimeScale, so it counts real time even if
            // game time is paused or scaled.
            await Cysharp.Threading.Tasks.UniTask.Delay(SkillRefreshDelayMs, true);
            if (hasCharacter)
            {
                // 有抽到角色：以技能刷新來源重查角色清單
                ClientSend.Inst.GetCharacterList(null, SkillRefreshSource);
            }
            else
            {
                // 純技能掉落：重查擁有技能清單
                PrizeGrantHelper.RequestOwnedSkillList();
            }
        }

        /// <summary>
        /// Maps an error code to popup text. 410207 uses key "163", any other nonzero code uses its
        /// own digits as the key, and 0 skips the lookup. Example: e 612 looks up "612"; if that
        /// yields empty, or if e is 0, the common key "978" is used.
        /// </summary>
        private static string GetSpinErrorMessage(int e)
        {
            // 貨幣不足走專屬錯誤碼，改以本地化文案顯示；其餘錯誤碼沿用原本的 msg 顯示方式

            // 錯誤碼-> localizationKey(612|490...等) -> localizationGot(要出現的訊息文字)
            string localizationKey = e == ErrorBalanceNotEnough ? LocalizationKeyBalanceNotEnough : $"{e}";
            string localizationGot = e != 0
                ? MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(localizationKey) : string.Empty;

            if (string.IsNullOrEmpty(localizationGot))
            {
                // 查無本地化文案時退回通用錯誤，確保彈窗仍帶有文字可閱讀
                localizationGot = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyCommonError);
            }
            return localizationGot;
        }

        private static async Cysharp.Threading.Tasks.UniTaskVoid ShowSpinErrorAsync(string msg)
        {
            var canvasMessageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            await canvasMessageBox.ShowOKWindowResult("", msg);
        }

        /// <summary>
        /// 將伺服器回報的池內容變動套用至本地池資料；
        /// 無角色名單的區塊略過、不覆寫。
        /// </summary>
        private static void ApplyPoolsUpdate(System.Collections.Generic.List<GachaPoolUpdateInfo> poolsUpdate)
        {
            // Stops when there is nothing to apply or no cached first player with pools, so no
            // event is raised.
            if (poolsUpdate == null || poolsUpdate.Count == 0)
            {
                return;
            }

            var players = CacheData.Inst.GachaInformationInfo?.Player;
            if (players == null || players.Count == 0)
            {
                return;
            }

            var localPools = players[0].Pools;
            if (localPools == null || localPools.Count == 0)
            {
                return;
            }

            bool changed = false;
            foreach (var update in poolsUpdate)
            {
                if (update == null || update.CharacterIDs == null)
                {
                    continue;
                }

                // Only the first local pool with a matching ID is updated, and the update's list
                // replaces that pool's CharacterIDs as the same object. Example: an update with ID
                // 3 and [10, 11] replaces pool 3's list, while an update whose ID matches no local
                // pool changes nothing.
                foreach (var pool in localPools)
                {
                    if (pool.ID == update.ID)
                    {
                        pool.CharacterIDs = update.CharacterIDs;
                        changed = true;
                        break;
                    }
                }
            }

            // OnPoolsUpdate fires once, and only when at least one pool was replaced.
            if (changed)
            {
                GachaEvent.Trigger(GachaEventType.OnPoolsUpdate);
            }
        }

    }
}
