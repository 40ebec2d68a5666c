/*
 * Handles the store purchase reply. On success, each award is granted locally, its total is set
 * from the server's after-amount and the wallet is refreshed. Characters get their own show, and
 * other accepted awards are gathered for the item-gained panel. Both outcomes fire a store finish
 * or fail event and forward the info to the season, team-vs or dice-map shop when the source s
 * matches. Failures also hide the transaction block and show a localized message chosen by e.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class StorePurchaseComment : IPacketHandler
    {
        /// <summary>通行證購買來源</summary>
        private const string PurchaseKeyPassTicket = "PassTicket";
        /// <summary>Pass Ticket show 8439</summary>
        private const string LocKeyPassUnlockedTitle = "8439";

        public void Process(JObject data)
        {
            StorePurchaseInfo info = JsonUtility.FromJson<StorePurchaseInfo>(data.ToString());
            // The source s decides which extra shop also gets OnPurchase. Each flag compares s
            // with a different literal, so at most one is set.
            bool isSeasonPurchase = info.s == "ThemeSeasonShop";
            //紅白活動商店購買：略過獲得面板
            bool isTeamVsShopPurchase = info.s == "TeamVsExtra";
            //骰子環島商店/地圖包購買
            bool isDiceMapPurchase = info.s == "DiceMapPack";
            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                if (info.Awards != null)
                {
                    List<GetItemInfo> getItemInfos = new List<GetItemInfo>();            //道具獲得
                    bool skillBag = false;
                    for (int i = 0; i < info.Awards.Count; i++)
                    {
                        // Season-shop awards are accepted when Amount is positive, and every other
                        // source needs a non-empty Args.OrderID. Acceptance only decides the panel
                        // list, since the grant below runs either way.
                        bool accepted = isSeasonPurchase ? info.Awards[i].Amount > 0 : !string.IsNullOrEmpty(info.Awards[i].Args.OrderID);
                        // Character awards never enter the panel list because they open their own
                        // show below.
                        if (accepted && info.Awards[i].PrizeType != "CharacterID")
                        {
                            GetItemInfo item = new GetItemInfo();
                            item.PrizeID = 0;
                            item.PrizeType = info.Awards[i].PrizeType;
                            item.TargetID = info.Awards[i].TargetID;
                            item.Amount = info.Awards[i].Amount;
                            getItemInfos.Add(item);
                        }

                        int amount = info.Awards[i].Amount;
                        string prizeType = info.Awards[i].PrizeType;
                        string target = info.Awards[i].TargetID;
                        // GetItem runs first, then SetAfterAmount overwrites the total with the
                        // server's After.AfterAmount.
                        ItemTool.Inst.GetItem(prizeType, target);
                        //以伺服器回傳的 After.AfterAmount 為準
                        PrizeGrantHelper.SetAfterAmount(prizeType, target, info.Awards[i].After.AfterAmount);
                        WalletEvent.Trigger(WalletEventType.WalletUpdate);
                        // A character's TargetID is parsed as an int for the show. For other
                        // types, a positive amount with RefreshOwnedList returning true flags one
                        // skill-list request after the loop.
                        if (prizeType == "CharacterID")
                        {
                            Singleton<UICreationService>.Inst.OpenGetCharacter(int.Parse(target));//獲得角色的表演
                        }
                        else if (amount > 0 && PrizeGrantHelper.RefreshOwnedList(prizeType, target, false))
                        {
                            skillBag = true;
                        }
                    }
                    // Requested once however many awards set the flag.
                    if (skillBag)
                        PrizeGrantHelper.RequestOwnedSkillList();
                    // The wallet resync runs once, after all awards.
                    PrizeGrantHelper.ResyncWallet();

                    // Only the PassTicket source passes a title key to the panel; any other source
                    // passes null.
                    string titleKey = info.s == PurchaseKeyPassTicket ? LocKeyPassUnlockedTitle : null;
                    // Team-vs purchases skip the gained panel but are still granted above.
                    if (!isTeamVsShopPurchase)
                    {
                        BaseCreate.Inst.CloneGetItem(() => {                            //道具獲得(表演)
                            ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfos, false, false, false, titleKey);
                        });
                    }
                }
                else
                {
                    Debug.LogWarning($"[StorePurchaseComment] e=0 但 Awards 為 null s={info.s} StoreID={info.StoreID}");
                }
                // Fires even when Awards is null, passing the null list along with info.
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseFinish,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, null, info.Awards, null, null, info);
                if (isSeasonPurchase)
                    ThemeSeasonNet.ShopService.OnPurchase(info);
                if (isTeamVsShopPurchase)
                    TeamVsShop.OnPurchase(info);
                if (isDiceMapPurchase)
                    DiceMapShop.OnPurchase(info);
            }
            else
            {
                // The transaction block is hidden before the fail event and the error dialog.
                BlockEvent.Trigger(BlockEventType.HideTransactionBlock);
                Lobby.StoreEvent.Trigger(Lobby.StoreType.StorePurchaseFail,
                    null, null, null, 0, 0, 0, 0, 0L,
                    null, null, null, null, null, null, null, info);
                if (isSeasonPurchase)
                    ThemeSeasonNet.ShopService.OnPurchase(info);
                if (isTeamVsShopPurchase)
                    TeamVsShop.OnPurchase(info);
                if (isDiceMapPurchase)
                    DiceMapShop.OnPurchase(info);
                // Each listed e picks a localization message id. Unlisted codes are logged as
                // errors and fall back to 162.
                switch (info.e)
                {
                    case 922:
                        ErrorMessageAsync(163).Forget();
                        break;
                    case 1003:
                        ErrorMessageAsync(164).Forget();
                        break;
                    default:
                        Debug.LogError($"[StorePurchaseComment] 未處理的錯誤碼 e={info.e} ErrString={info.ErrString}");
                        ErrorMessageAsync(162).Forget();//交易失敗
                        break;
                }
            }
        }

        /// <summary>錯誤訊息：依 messageID 讀取</summary>
        private async Cysharp.Threading.Tasks.UniTaskVoid ErrorMessageAsync(int messageID = 0)
        {
            // The id itself is the localization key, so 163 looks up "163".
            string message = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", messageID));
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", message);
        }
    }
    /// <summary>
    /// Deserialized purchase reply; StoreID is an int here, while the pending-checkout reply uses
    /// long.
    /// </summary>
    [System.Serializable] public class StorePurchaseInfo
    {
        public int e;
        public string s;
        public bool IsOk;
        public int StoreID;
        public List<StoreuserCheckoutAwards> Awards;
        public string ErrString = "";
    }
}
