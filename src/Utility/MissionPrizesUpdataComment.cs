/*
 * Applies prizes granted by the server to local balances and refreshes the client data that
 * depends on them. PrizeGrantHelper either overwrites balances with authoritative after amounts or
 * adds deltas. It requests refreshed owned lists by prize type and batches any skill list request
 * into one call after the loop. It can also show the get-item popup. ResyncWallet asks the server
 * for four wallet balances again. PrizesUpdateComment handles pushed updates: CharacterID awards
 * mark a new character, and every other award is added to ItemTool with a wallet update. All of
 * these treat a GetItem result of -1 as no known balance.
 */
using Newtonsoft.Json.Linq;
using Lobby;
using UnityEngine;
using Utility;
using System;


using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// Stateless helpers shared by mail, prize and newbie reward handlers.
    /// </summary>
    public static class PrizeGrantHelper
    {
        /// <summary>
        /// 刷新角色／造型／卡片列表時送出的來源字串。
        /// </summary>
        private const string RefreshSource = "MailGetCharacter";

        /// <summary>刷新技能列表時送出的來源字串。</summary>
        private const string SkillRefreshSource = "PrizeGetSkill";

        /// <summary>帳號級 targetID 的預設值。</summary>
        private const string DefaultTargetID = "0";

        /// <summary>
        /// 兩種 GammaCoin 的 TargetID。
        /// </summary>
        private const string GammaCoinPaidTargetID = "1";   // 直購金幣
        private const string GammaCoinFreeTargetID = "2";   // 免費金幣

        /// <summary>
        /// 以 Server 下發的權威 after 額度覆蓋本地餘額。
        /// </summary>
        public static void SetAfterAmount(string prizeType, string targetID, long afterAmount)
        {
            // Only GoldCoin and SkinTicket get a missing TargetID replaced with "0". Other types
            // keep whatever TargetID they were given.
            if (prizeType == "GoldCoin" || prizeType == "SkinTicket")
            {
                // 未帶 TargetID 時以 "0" 補上。
                if (string.IsNullOrEmpty(targetID))
                {
                    targetID = DefaultTargetID;
                }
            }
            // The value replaces the balance rather than being added to it.
            ItemTool.Inst.SetItem(prizeType, targetID, afterAmount);
        }

        /// <summary>
        /// 向 Server 重新查詢各種錢包餘額。
        /// </summary>
        public static void ResyncWallet()
        {
            // Sends one SelfPrizeType request with an empty context for both GammaCoin targets,
            // plus GoldCoin and SkinTicket under target "0". The balances are updated when that
            // reply is handled.
            ClientSend send = ClientSend.Inst;
            List<PrizesTypeItemInput> items = new List<PrizesTypeItemInput>();
            items.Add(new PrizesTypeItemInput { PrizeType = "GammaCoin", TargetID = GammaCoinPaidTargetID });
            items.Add(new PrizesTypeItemInput { PrizeType = "GammaCoin", TargetID = GammaCoinFreeTargetID });
            items.Add(new PrizesTypeItemInput { PrizeType = "GoldCoin", TargetID = DefaultTargetID });
            items.Add(new PrizesTypeItemInput { PrizeType = "SkinTicket", TargetID = DefaultTargetID });
            send.SelfPrizeType(items, "");
        }

        /// <summary>
        /// 將後端發放的獎勵套用至 ItemTool，並發送 WalletUpdate。
        /// </summary>
        /// <param name="prizes">Server 下發的獎勵列表（可為 null）。</param>
        /// <param name="beforeShow">顯示獲得畫面前的回呼。</param>
        /// <param name="show">是否顯示獲得畫面（預設 true）。</param>
        public static void ApplyAndShow(List<MailPrizesInfo> prizes, Action beforeShow = null, bool show = true)
        {
            // A null list changes nothing: no balance update, no wallet event, no popup.
            if (prizes == null) return;

            // 同一鍵取最大的 AfterAmount。
            var edgeByKey = new Dictionary<(string, string), long>();
            // For each PrizeType/TargetID pair, the largest positive AfterAmount is kept. Zero or
            // negative values are ignored, so those prizes fall back to adding. Example: two
            // GoldCoin/"0" entries with after values 120 and 150 keep 150.
            for (int i = 0; i < prizes.Count; i++)
            {
                long a = prizes[i].AfterAmount;
                if (a <= 0) continue;
                var key = (prizes[i].PrizeType, prizes[i].TargetID);
                if (!edgeByKey.TryGetValue(key, out long cur) || a > cur)
                {
                    edgeByKey[key] = a;
                }
            }

            List<GetItemInfo> getItemInfos = new List<GetItemInfo>();
            bool skillDirty = false;
            for (int i = 0; i < prizes.Count; i++)
            {
                GetItemInfo info = new GetItemInfo();

                // 道具表中有資料者 PrizeID 設為 0
                bool isSkin = ItemTable.Inst.FindDataByType(prizes[i].PrizeType, prizes[i].TargetID) != null;
                info.PrizeID = isSkin ? 0 : prizes[i].PrizeID;
                info.PrizeType = prizes[i].PrizeType;
                info.TargetID = prizes[i].TargetID;
                info.Amount = prizes[i].Amount;
                getItemInfos.Add(info);

                int plus_amount = prizes[i].Amount;
                string type = prizes[i].PrizeType;
                string targetID = prizes[i].TargetID;

                // When an after value exists, every prize with that key sets the same maximum, so
                // repeats do not double count. Without one, Amount is added. Example: a balance of
                // 100 plus 30 gives 130, and an unknown balance (-1) plus 30 gives 30.
                if (edgeByKey.TryGetValue((type, targetID), out long afterAmount))
                {
                    // 有權威 after 便直接覆蓋。
                    SetAfterAmount(type, targetID, afterAmount);
                }
                else
                {
                    // 沒有 after 欄位時退回原本的加算。
                    long item = ItemTool.Inst.GetItem(type, targetID);
                    if (item != -1)
                    {
                        ItemTool.Inst.SetItem(type, targetID, item + plus_amount);
                    }
                    else
                    {
                        ItemTool.Inst.SetItem(type, targetID, plus_amount);
                    }
                }
                // WalletUpdate fires once per prize, inside the loop.
                WalletEvent.Trigger(WalletEventType.WalletUpdate);
                // Here playGetCharacter takes its default of true, so a CharacterID prize also
                // opens the get-character screen.
                if (RefreshOwnedList(type, targetID))
                {
                    skillDirty = true;
                }
            }
            if (skillDirty)
            {
                RequestOwnedSkillList();
            }
            // When show is false or there are no prizes, no popup appears and beforeShow never
            // runs. When it does run, it runs just before the get-item event, inside the
            // CloneGetItem callback.
            if (show && getItemInfos.Count > 0)
            {
                BaseCreate.Inst.CloneGetItem(() =>
                {
                    beforeShow?.Invoke();
                    ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfos);
                });
            }
        }

        /// <summary>
        /// 依獎勵類型刷新對應的擁有列表；回傳是否需要刷新技能列表。
        /// </summary>
        /// <param name="playGetCharacter">CharacterID 類型用：是否播放獲得角色畫面。</param>
        public static bool RefreshOwnedList(string type, string targetID, bool playGetCharacter = true)
        {
            // Only SkillCurrency returns true. Callers gather that flag and send one skill list
            // request after their loop. Unlisted types refresh nothing.
            switch (type)
            {
                case "CharacterID":
                    // Both the character list and the icon list are requested again with
                    // RefreshSource as the context.
                    ClientSend.Inst.GetCharacterList(targetID, RefreshSource);
                    ClientSend.Inst.IconList(targetID, RefreshSource);
                    if (playGetCharacter)
                    {
                        // The screen needs a numeric ID. A non-numeric targetID only logs an
                        // error, and the lists are still requested.
                        if (int.TryParse(targetID, out var characterID))
                        {
                            UICreationService.Inst.OpenGetCharacter(characterID);
                        }
                        else
                        {
                            Debug.LogError($"[PrizeGrantHelper] CharacterID targetID 非數字: {targetID}");
                        }
                        return false;
                    }
                    return false;
                case "SkinID":
                case "CardID":
                    // SkinID and CardID prizes both request the full skin and card lists, with a
                    // null target.
                    ClientSend.Inst.GetCharacterSkin(null, RefreshSource);
                    ClientSend.Inst.GetCharacterCard(null, RefreshSource);
                    return false;
                case "Emoji":
                case "CharacterEmoji":
                    ClientSend.Inst.EmojiList("");
                    return false;
                case "SkillCurrency":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the cached character list and sends one GetCharacterSkill request for all of its
        /// non-null characters. If the cache, the list or the collected IDs are missing or empty,
        /// nothing is sent.
        /// </summary>
        public static void RequestOwnedSkillList()
        {
            var characters = CacheData.Inst?.CharacterListInfo?.Characters;
            if (characters == null || characters.Count == 0)
            {
                return;
            }

            var characterIDs = new List<int>(characters.Count);
            for (int i = 0; i < characters.Count; i++)
            {
                if (characters[i] != null)
                {
                    characterIDs.Add(characters[i].CharacterID);
                }
            }
            if (characterIDs.Count > 0)
            {
                ClientSend.Inst.GetCharacterSkill(characterIDs, SkillRefreshSource);
            }
        }
    }

    /// <summary>
    /// 處理 Server 推送的獎勵更新。
    /// </summary>
    public class PrizesUpdateComment : IPacketHandler
    {
        /// <summary>
        /// Applies a pushed prize update. On any error nothing is applied.
        /// </summary>
        public void Process(JObject data)
        {
            PrizesUpdateInfo sc = JsonUtility.FromJson<PrizesUpdateInfo>(data.ToString());

            // e != 0 或 ErrString 非空時直接返回。
            if (sc.e != 0 || !string.IsNullOrEmpty(sc.ErrString)) return;

            foreach (PrizesUpdateAwardsInfo awards in sc.Awards)
            {
                // A CharacterID award does not touch ItemTool or send WalletUpdate. It only marks
                // the parsed character as new, and a non-numeric TargetID is logged.
                if (awards.PrizeType == "CharacterID")
                {
                    if (int.TryParse(awards.TargetID, out var characterID))
                    {
                        NewCharacterTool.Inst.UpdateData(characterID, "NewCharacter");
                    }
                    else
                    {
                        Debug.LogError($"[PrizesUpdateComment] CharacterID TargetID 非數字: {awards.TargetID}");
                    }
                }
                else
                {
                    // The Amount is added to the known balance, or becomes the balance when
                    // GetItem returns -1. WalletUpdate then fires once per non-character award.
                    long item = ItemTool.Inst.GetItem(awards.PrizeType, awards.TargetID);
                    if (item != -1)
                    {
                        ItemTool.Inst.SetItem(awards.PrizeType, awards.TargetID, item + awards.Amount);
                    }
                    else
                    {
                        ItemTool.Inst.SetItem(awards.PrizeType, awards.TargetID, awards.Amount);
                    }
                    WalletEvent.Trigger(WalletEventType.WalletUpdate);
                }
            }
        }
    }

    /// <summary>
    /// JsonUtility maps these fields by name. ErrString starts as "", so a missing key means no
    /// error.
    /// </summary>
    [Serializable]
    public class PrizesUpdateInfo
    {
        public int e;
        public List<PrizesUpdateAwardsInfo> Awards;
        public string ErrString = "";
    }

    /// <summary>
    /// PrizeType and TargetID start as "" rather than null.
    /// </summary>
    [Serializable]
    public class PrizesUpdateAwardsInfo
    {
        public int    Amount;
        public string PrizeType = "";
        public string TargetID  = "";
    }
}
