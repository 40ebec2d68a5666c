/*
 * Handles the server reply to a store checkout and grants what was bought. Process turns the
 * JObject into text and parses it with JsonUtility into StoreuserCheckoutInfo. On success it runs
 * GrantAwards, claims any ticket awards through SelfPrizeType, resyncs the wallet and raises store
 * events. When a third-party token is present, it also reports a processing result or error. On
 * failure it hides the block overlay, shows a localized message chosen by error code and raises
 * the checkout and error events. GrantAwards is public and static so other callers can use the
 * same grant steps.
 */
using UnityEngine;
using Newtonsoft.Json.Linq;
using Lobby;
using System.Collections.Generic;
using System.Linq;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// This is the reply shape for a card redeem. JsonUtility fills only fields whose names match
    /// the JSON keys exactly.
    /// </summary>
    [System.Serializable]
    public class StoreuserCaradredeemInfo
    {
        public int e;
        public string s;
        public bool IsOk;
        public bool WeeklyCardRedeemed;
        public bool MonthlyCardRedeemed;
        public List<StoreuserCheckoutAwards> Awards;
        public string ErrString = "";
    }

    [System.Serializable]
    public class StoreuserCheckoutInfo
    {
        public int e;
        public string s;
        public bool IsOk;
        public string PrizeUnit;
        public int CoinAfter;
        public string ThirdPartyProvider;
        public string ThirdPartyToken;
        /// <summary>
        /// The empty-string default keeps the success test working when the reply carries no
        /// ErrString key.
        /// </summary>
        public string ErrString = "";
        public List<StoreuserCheckoutAwards> Awards;
    }

    [System.Serializable]
    public class StoreuserCheckoutAwards
    {
        public string PrizeCategory;
        public string PrizeType;
        public string TargetID;
        public int Amount;
        /// <summary>
        /// GrantAwards reads Args.OrderID and After.AfterAmount without null checks, so both
        /// objects must be present on each award that reaches the default branch.
        /// </summary>
        public CheckoutArgs Args;
        public CheckoutAfter After;
    }

    [System.Serializable]
    public class CheckoutArgs
    {
        public string OrderID;
    }

    [System.Serializable]
    public class CheckoutAfter
    {
        public int AfterAmount;
    }

    [System.Serializable]
    public class ProcessPurchaseAppleData
    {
        public string Payload = "";
        public string Store = "";
        public string TransactionID = "";
    }

    [System.Serializable]
    public class ProcessPurchaseGoogleData
    {
        public string Payload = "";
    }

    [System.Serializable]
    public class PayloadData
    {
        /// <summary>
        /// The payload text is held as a string field named json.
        /// </summary>
        public string json = "";
    }

    [System.Serializable]
    public class PayloadGoogle
    {
        public long purchaseTime;
        public int purchaseState;
        public int quantity;
        public bool acknowledged;
        public string orderId = "";
        public string packageName = "";
        public string productId = "";
        public string purchaseToken = "";
    }

    public class StoreuserCheckoutComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // The JObject goes back to text because JsonUtility parses only strings.
            string jsonString = data.ToString();
            StoreuserCheckoutInfo objectInfo = JsonUtility.FromJson<StoreuserCheckoutInfo>(jsonString);

            // Success needs both e equal to 0 and an empty ErrString; a reply with e 0 and an
            // error text is handled as a failure.
            if (objectInfo.e == 0 && string.IsNullOrEmpty(objectInfo.ErrString))
            {
                if (objectInfo.Awards != null)
                {
                    // The tickets come back without duplicates and are sent only when at least one
                    // exists.
                    List<PrizesTypeItemInput> tickets = GrantAwards(objectInfo.Awards);
                    if (tickets.Count > 0)
                        Singleton<ClientSend>.Inst.SelfPrizeType(tickets);
                    PrizeGrantHelper.ResyncWallet();
                }

                // This event is raised on every success, with or without awards, before the
                // third-party branch.
                StoreEvent.Trigger(StoreType.StoreuserCheckout);

                if (!string.IsNullOrEmpty(objectInfo.ThirdPartyToken))
                {
                    if (objectInfo.Awards != null)
                    {
                        // When awards were granted, the provider purchase is reported with a
                        // processing result.
                        StoreEvent.Trigger(StoreType.SendPurchaseProcessingResult);
                    }
                    else
                    {
                        // e=0 但 awards 為 null：build 端未真正發貨（防禦性處理）
                        Debug.LogError("[StoreuserCheckoutComment] e=0 但 Awards 為 null，視為未發貨不 Confirm provider=" + objectInfo.ThirdPartyProvider);
                        StoreEvent.Trigger(StoreType.SendPurchaseProcessingError);
                    }
                    return;
                }
            }
            else
            {
                // The block overlay is hidden before the error message is shown.
                BlockEvent.Trigger(BlockEventType.HideBlock);
                switch (objectInfo.e)
                {
                    // Codes 304, 309, 412201, 412203 and 412205 all show message 162, the same
                    // text the default case uses.
                    case 304:
                    case 309:
                    case 412201:
                    case 412203:
                    case 412205:
                        StoreErrorMessageAsync(162).Forget();
                        break;
                    case 412204:
                        StoreErrorMessageAsync(153).Forget();
                        break;
                    case 412202:
                        StoreErrorMessageAsync(163).Forget();
                        break;
                    // Code 412412 maps to message 100; 412204 and 412202 map to 153 and 163.
                    case 412412:
                        StoreErrorMessageAsync(100).Forget();
                        break;
                    default:
                        Debug.LogError($"[StoreuserCheckoutComment] 未處理的錯誤碼 e={objectInfo.e} ErrString={objectInfo.ErrString}");
                        StoreErrorMessageAsync(162).Forget();
                        break;
                }

                // 錯誤狀態都觸發 StoreuserCheckout，確保 PurchaseManager 取消冷卻（不 Confirm，讓 provider 在回合合法時重送）
                StoreEvent.Trigger(StoreType.StoreuserCheckout);
                StoreEvent.Trigger(StoreType.SendPurchaseProcessingError);
            }
        }

        // ==== 【抽取出的通用函數，供測試與正式封包共用】 ====
        public static List<PrizesTypeItemInput> GrantAwards(List<StoreuserCheckoutAwards> awards)
        {
            // tickets collects SkillCrystal awards to claim later, and getItemInfos collects
            // awards with an OrderID for the item popup.
            var tickets = new List<PrizesTypeItemInput>();
            var getItemInfos = new List<GetItemInfo>();
            bool skillCurrencyUpdated = false;
            for (int i = 0; i < awards.Count; i++)
            {
                switch (awards[i].PrizeType)
                {
                    case "CharacterID":
                        // 角色類型獎勵：觸發角色領取UI（handler 內同步更新 wallet 與 DB）
                        Singleton<ClientSend>.Inst.GetCharacterList(awards[i].TargetID, "StoreGetCharacter");
                        Singleton<ClientSend>.Inst.IconList(awards[i].TargetID, "StoreGetCharacter");
                        Singleton<ClientSend>.Inst.GetCharacterSkin(awards[i].TargetID, "MailGetCharacter");
                        Singleton<ClientSend>.Inst.GetCharacterCard(awards[i].TargetID, "MailGetCharacter");
                        // A numeric TargetID such as "12" opens the get-character UI. A
                        // non-numeric one is only logged, and the four requests above have already
                        // been sent.
                        if (int.TryParse(awards[i].TargetID, out int characterId))
                        {
                            Singleton<UICreationService>.Inst.OpenGetCharacter(characterId);
                        }
                        else
                        {
                            Debug.LogError($"[StoreuserCheckoutComment] CharacterID TargetID 非數字: {awards[i].TargetID}");
                        }
                        break;
                    case "SkinID":
                    case "CardID":
                        // Skin and card awards trigger a full refresh with a null target and open
                        // no UI.
                        Singleton<ClientSend>.Inst.GetCharacterList(null, "StartCharacter");
                        Singleton<ClientSend>.Inst.GetCharacterSkin(null, "StartCharacter");
                        Singleton<ClientSend>.Inst.GetCharacterCard(null, "StartCharacter");
                        Singleton<ClientSend>.Inst.IconList(null, "StartCharacter");
                        break;
                    case "SkillCrystal":
                        // 技能水晶：需 self_prize 領取（後端已不再 grant，client 必須主動領取）
                        var skillCrystalItem = new PrizesTypeItemInput();
                        skillCrystalItem.PrizeType = awards[i].PrizeType;
                        skillCrystalItem.TargetID = awards[i].TargetID;
                        tickets.Add(skillCrystalItem);
                        break;
                    case "Emoji":
                    case "CharacterEmoji":
                        // OrderId 路徑下後端會真實發放並回 Emoji/CharacterEmoji，但本次付費
                        // 觸發的 emoji_group_list 在該封包尚未到達時已查過 local，會漏掉新項目。
                        // 若不補刷，emoji_slot_list 推下來時 client 驗證 emoji 是否已解鎖會失敗 → 後端 idle 1 分鐘被踢。
                        // 這裡主動再抓一次 list，讓 local 先有新 emoji，後續 save/swap 不會被視為未解鎖。
                        Singleton<ClientSend>.Inst.EmojiList("");
                        break;
                    default:
                        // StoreuserCheckout 共用封包：後端依貨幣類型分流
                        //   鑽石/金幣/計時券/月卡懸浮 → wallet SET（走 CheckoutAfter）
                        //   角色 → wallet ADD（走 GetItemInfo + DOTween，由 OrderId 判斷）
                        if (!string.IsNullOrEmpty(awards[i].Args.OrderID))
                        {
                            var info = new GetItemInfo();
                            info.PrizeID = 0;
                            info.PrizeType = awards[i].PrizeType;
                            info.TargetID = awards[i].TargetID;
                            info.Amount = awards[i].Amount;
                            getItemInfos.Add(info);
                        }
                        string currKey = awards[i].PrizeType;
                        string currTarget = awards[i].TargetID;
                        if (currKey == "SkillCurrency")
                        {
                            skillCurrencyUpdated = true;
                        }
                        PrizeGrantHelper.SetAfterAmount(currKey, currTarget, awards[i].After.AfterAmount);
                        // WalletUpdate fires once per award in this branch, so three currency
                        // awards raise it three times.
                        WalletEvent.Trigger(WalletEventType.WalletUpdate);
                        break;
                }
            }
            // Character skills are requested once for every cached character, however many
            // SkillCurrency awards arrived.
            if (skillCurrencyUpdated)
            {
                var characterIds = new List<int>();
                foreach (var character in Singleton<CacheData>.Inst.CharacterListInfo.Characters)
                {
                    characterIds.Add(character.CharacterID);
                }
                Singleton<ClientSend>.Inst.GetCharacterSkill(characterIds, "StoreSkillUpdate");
            }

            // CloneGetItem runs even when getItemInfos is empty, and GetItemEvent is raised inside
            // its callback.
            Singleton<BaseCreate>.Inst.CloneGetItem(() =>
            {
                ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfos);
            });

            // Tickets are deduplicated by the PrizeType and TargetID pair, keeping the first of
            // each pair; two SkillCrystal awards with TargetID "3" become one ticket.
            List<PrizesTypeItemInput> allPrizeType = tickets
                .Select(item => new { item.PrizeType, item.TargetID })
                .Distinct()
                .Select(group => tickets.First(t =>
                    t.PrizeType == group.PrizeType && t.TargetID == group.TargetID))
                .ToList();

            return allPrizeType;
        }

        private async Cysharp.Threading.Tasks.UniTaskVoid StoreErrorMessageAsync(int messageID)
        {
            var localizationMgr = MonoSingleton<LocalizationMGR>.Inst;
            // The message id is used as the localization key in its decimal form, for example 162
            // becomes "162".
            string word = localizationMgr.GetLocalizedString($"{messageID}");

            var result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowStoreOKWindowResult("", word);
            if (result == MessageBox.BoxResult.Confirm)
            {
                // Confirming message 163 opens the gold store; confirming any other message opens
                // the diamond store.
                if (messageID == 163)
                {
                    Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyGold);
                }
                else
                {
                    Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyDiamond);
                }
            }
        }
    }
}
