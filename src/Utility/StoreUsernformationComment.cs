/*
 * Handles the store information reply and declares the store's data types and string constants. On
 * success, Players is cached, MallRoom is told, and a filtered product list goes out either as a
 * pending store entry or as a reconnect refresh. On error, some SystemCondition codes show their
 * own message and MallRoom reports whether the store load is abandoned. Waiting ends, and the
 * generic load-failed dialog appears only when the load is abandoned and no such message was
 * shown. The card-redeem reply handler is also defined here.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class StoreUsernformationComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            StoreUserInformationInfo info = JsonUtility.FromJson<StoreUserInformationInfo>(data.ToString());

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                // CacheData keeps the unfiltered Players; the events below get the list returned
                // by StoreCharacterFilter.CreateFilteredCopy.
                CacheData.Inst.StoreInformationPlayers = info.Players;
                MallRoom.OnStoreInformation();

                // Built before the branch, so it is computed even on the path that returns without
                // using it.
                List<StoreInformationInfo> productsInfo = StoreCharacterFilter.CreateFilteredCopy(info.Players);

                // Outside the shop, a reply with no pending store entry ends here after caching.
                // That path pushes no list and does not end waiting.
                if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Shop)
                {
                    if (!CacheData.Inst.PendingStoreEnter)
                    {
                        return;
                    }
                    // The pending flag is cleared before the events fire, so one entry request
                    // pushes the list once.
                    CacheData.Inst.PendingStoreEnter = false;

                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0, null, true);
                    Lobby.StoreEvent.Trigger(Lobby.StoreType.SetProductlist,
                        null, null, null, 0, 0, 0, 0, 0L,
                        productsInfo);
                }
                else
                {
                    // Already on the shop, the flag is cleared anyway and the list goes out as
                    // OnReconnect instead of SetProductlist.
                    CacheData.Inst.PendingStoreEnter = false;

                    LobbyEvent.Trigger(LobbyEventType.ShowLobbyBottom, LobbyTarget.None, StoreTarget.None, null, null, null, 0, 0, null, true);
                    Lobby.StoreEvent.Trigger(Lobby.StoreType.OnReconnect,
                        null, null, null, 0, 0, 0, 0, 0L,
                        productsInfo);

                    // Of the success paths, only this one ends waiting.
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting);
                }
                return;
            }

            //錯誤
            bool suppressedByVersionError = false;
            // A dedicated message needs both the exact ErrString "SystemCondition Failed" and an e
            // from 8374 to 8379. The key is e itself, so e 8376 looks up "8376".
            if (info.ErrString == "SystemCondition Failed")
            {
                switch (info.e)
                {
                    case 8374:
                    case 8375:
                    case 8376:
                    case 8377:
                    case 8378:
                    case 8379:
                        // Fire-and-forget, so the code below runs without waiting for the dialog
                        // to close.
                        Message(LocalizationMGR.Inst.GetLocalizedString($"{info.e}")).Forget();
                        suppressedByVersionError = true;
                        break;
                }
            }

            // Logged for every error, whether or not a dedicated message was shown.
            Debug.LogWarning($"[StoreInformation] 回錯 e:{info.e} ErrString:{info.ErrString}");

            // Runs on every error path; its result gates the fallback dialog.
            bool connectionAbandoned = MallRoom.OnInformationFailed(MallTab.Store);

            // Waiting ends on every error path, before the optional dialog.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);

            // Needs both conditions, so one failure does not show a dedicated message and the
            // load-failed dialog together.
            if (connectionAbandoned && !suppressedByVersionError)
            {
                GachaRoomObsComment.ShowLoadFailed();
            }
        }

        /// <summary>錯誤訊息</summary>
        private async UniTaskVoid Message(string msg)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg);
        }
    }

    /// <summary>
    /// Store information reply; Players starts as an empty list before JsonUtility fills it.
    /// </summary>
    [System.Serializable]
    public class StoreUserInformationInfo
    {
        public int e;
        public string s;
        public List<StoreInformationInfo> Players = new List<StoreInformationInfo>();
        public int RoundID;
        public string ErrString = "";
    }

    /// <summary>
    /// One player's store state, holding balances, four product lists, weekly and monthly card
    /// state, and the daily random skills.
    /// </summary>
    [System.Serializable]
    public class StoreInformationInfo
    {
        public string Account = "";
        public int GammaCoin;
        public int GammaCoinFree;
        public int GoldCoin;
        public List<ProductsInfo> GammaCoinProducts = new List<ProductsInfo>();
        public List<ProductsInfo> GoldCoinProducts = new List<ProductsInfo>();
        public List<ProductsInfo> MoneyProducts = new List<ProductsInfo>();
        public List<ProductsInfo> SkinTicketProducts = new List<ProductsInfo>();
        public long WeeklyCardTimeup;
        public bool WeeklyCardRedeemed;
        public long MonthlyCardTimeup;
        public bool MonthlyCardRedeemed;
        public int WeeklyCardRedeemDay;
        public int MonthlyCardRedeemDay;
        public List<DailyRandomSkill> DailyRandomSkills;

        /// <summary>複製一份資料，各商品清單也各自複製</summary>
        public StoreInformationInfo CloneWithProductLists()
        {
            // MemberwiseClone copies fields shallowly, so without the new lists the clone would
            // share the four product lists with this instance. The ProductsInfo entries themselves
            // and DailyRandomSkills stay shared.
            StoreInformationInfo c = (StoreInformationInfo)MemberwiseClone();
            // A null list stays null in the clone instead of becoming empty; each non-null list
            // gets a new list holding the same entries.
            c.GammaCoinProducts = GammaCoinProducts != null ? new List<ProductsInfo>(GammaCoinProducts) : null;
            c.GoldCoinProducts = GoldCoinProducts != null ? new List<ProductsInfo>(GoldCoinProducts) : null;
            c.MoneyProducts = MoneyProducts != null ? new List<ProductsInfo>(MoneyProducts) : null;
            c.SkinTicketProducts = SkinTicketProducts != null ? new List<ProductsInfo>(SkinTicketProducts) : null;
            return c;
        }
    }

    /// <summary>
    /// Four product lists named like the four lists of StoreInformationInfo, each starting empty.
    /// </summary>
    [System.Serializable]
    public class StoreProductsInfo
    {
        public List<ProductsInfo> GammaCoin = new List<ProductsInfo>();
        public List<ProductsInfo> GoldCoin = new List<ProductsInfo>();
        public List<ProductsInfo> Money = new List<ProductsInfo>();
        public List<ProductsInfo> SkinTicket = new List<ProductsInfo>();
    }

    /// <summary>分類1-購買標的</summary>
    public class StoreItemTarget
    {
        /// <summary>特惠卡</summary>
        public static string Special_Offer_Card = "特惠卡";
        /// <summary>特惠商品</summary>
        public static string Special_Offers = "特惠商品";
        /// <summary>外觀(大)</summary>
        public static string Skin_Big = "外觀大";
        /// <summary>外觀(小)</summary>
        public static string Skin_Small = "外觀小";
        /// <summary>資源01</summary>
        public static string Resources_1 = "資源01";
        /// <summary>資源02</summary>
        public static string Resources_2 = "資源02";
        /// <summary>資源03</summary>
        public static string Resources_3 = "資源03";
        /// <summary>資源04</summary>
        public static string Resources_4 = "資源04";
        /// <summary>資源05</summary>
        public static string Resources_5 = "資源05";
        /// <summary>貨幣</summary>
        public static string Currency = "貨幣";
        /// <summary>買角色</summary>
        public static string BuyCharacter = "買角色";
    }
    /// <summary>分類2-購買商品type</summary>
    public class StoreItemType
    {
        /// <summary>首充</summary>
        public const string First_Recharge = "首充";
        /// <summary>真錢買月卡</summary>
        public const string MonthlyCard_RealMoney = "真錢買月卡";
        /// <summary>真錢買周卡</summary>
        public const string WeekCard_RealMoney = "真錢買周卡";
        /// <summary>真錢買禮包</summary>
        public const string Gift_RealMoney = "真錢買禮包";
        /// <summary>真錢買鑽石</summary>
        public const string Diamond_RealMoney = "真錢買鑽石";
        /// <summary>真錢首購加倍</summary>
        public const string FirstBuyDouble_RealMoney = "真錢首購加倍";
        /// <summary>真錢買每日碎片</summary>
        public const string DaySkillCurrency_RealMoney = "真錢買每日碎片";
        /// <summary>真錢買通行證</summary>
        public const string Pass_RealMoney = "真錢買通行證";
        /// <summary>鑽石買金幣</summary>
        public const string Diamonds_For_Gold = "鑽石買金幣";
        /// <summary>鑽石買資源</summary>
        public const string Diamonds_For_Resources = "鑽石買資源";
        /// <summary>鑽石買角色</summary>
        public const string Diamonds_For_Character = "鑽石買角色";
        /// <summary>鑽石買皮膚</summary>
        public const string Diamonds_For_Skin = "鑽石買皮膚";
        /// <summary>金幣買資源</summary>
        public const string Gold_For_Resources = "金幣買資源";
        /// <summary>金幣買每日碎片1</summary>
        public const string Gold_For_DaySkillCurrency_1 = "金幣買每日碎片1";
        /// <summary>金幣買每日碎片2</summary>
        public const string Gold_For_DaySkillCurrency_2 = "金幣買每日碎片2";
        /// <summary>金幣買每日碎片3</summary>
        public const string Gold_For_DaySkillCurrency_3 = "金幣買每日碎片3";
        /// <summary>金幣買每日碎片4</summary>
        public const string Gold_For_DaySkillCurrency_4 = "金幣買每日碎片4";
        /// <summary>金幣買每日碎片5</summary>
        public const string Gold_For_DaySkillCurrency_5 = "金幣買每日碎片5";
        /// <summary>金幣買每日碎片6</summary>
        public const string Gold_For_DaySkillCurrency_6 = "金幣買每日碎片6";

        /// <summary>季幣買資源</summary>
        public const string SeasonCoin_For_Resources = "季幣買資源";
    }
    /// <summary>分類3-購買單位</summary>
    public class PriceUnit
    {
        /// <summary>真錢</summary>
        public const string RealMoney = "真錢";
        /// <summary>鑽石</summary>
        public const string Diamond = "鑽石";
        /// <summary>金幣</summary>
        public const string Gold = "金幣";
        /// <summary>時裝券</summary>
        public const string Fashion_Roll = "時裝卷";
        /// <summary>季活動幣</summary>
        public const string SeasonCoin = "季活動幣";
        /// <summary>社團獎章</summary>
        public const string ClubMedal = "社團獎章";
        /// <summary>社團競速獎章</summary>
        public const string ClubRaceMedal = "社團競速獎章";
    }
    // 購買地點分類
    public class StorePurchaseLocation
    {
        //角色介面
        public const string Character_Interface = "角色介面";
        //皮膚介面
        public const string Skin_Interface = "皮膚介面";
        //社團商店介面
        public const string Club_Interface = "社團商店介面";
        //主介面
        public const string Main_Interface = "主介面";

        /// <summary>
        /// These strings must equal the server's PurchaseLocation text exactly.
        /// StorePurchaseListComment compares against the character and season-exchange values
        /// written as literals.
        /// </summary>
        public const string Shop_Interface = "商店介面";

        public const string Pass_Interface = "通行證介面";

        public const string Lobby_Interface = "大廳介面";

        //季兌換所介面
        public const string Season_Exchange_Interface = "季兌換所介面";

        //紅白活動介面
        public const string TeamVs_Interface = "紅白活動介面";

        //骰子環島介面
        public const string DiceMap_Interface = "骰子環島介面";
    }

    //商品
    [System.Serializable]
    public class ProductsInfo
    {
        public int StoreID;
        public string ItemTarget;
        public string ItemType;
        public int ItemSort;
        public int PurchaseCount;
        public int PurchaseMadeCount;
        public string ResetTimeType;
        public string PurchaseCondition;
        public string PriceUnit;
        public int ItemPriceShow;
        public int PriceOffIcon;
        public int ItemPrice;
        public int PrizeID;
        public int PrizeAmount;
        public string ItemName;
        public int ItemAmount;
        public long ResetTime;
        /// <summary>
        /// Android carries one product code, while iOS keeps three fields named Dev, Qa and Prd.
        /// </summary>
        public string AndroidProductCode;
        public string IosProductDev;
        public string IosProductQa;
        public string IosProductPrd;
        public string Picture;
        public string Mark;
        public long WeeklyCardTimeup;
        public bool WeeklyCardRedeemed;
        public long MonthlyCardTimeup;
        public bool MonthlyCardRedeemed;
        public int WeeklyCardRedeemDay;
        public int MonthlyCardRedeemDay;

        public bool isMax;
        public int FirstBuyBasePrizeID;

        public string StoreState = "";
    }

    /// <summary>
    /// 每日抽到的文石卡
    /// </summary>
    [System.Serializable]
    public class DailyRandomSkill
    {
        /// <summary>順序編號</summary>
        public int No;
        /// <summary>稀有度</summary>
        public string Rarity;
        /// <summary>文石卡ID</summary>
        public int SkillID;
        /// <summary>數量</summary>
        public int Amount;
        /// <summary>價格（金幣）</summary>
        public int Cost;
        /// <summary>已購買標記</summary>
        public bool Purchased;
    }

    /// <summary>
    /// These are const, so they can serve as switch case labels, unlike the static fields of
    /// StoreItemTarget.
    /// </summary>
    public class StoreStateType
    {
        //角色(不符合條件/不存在)
        public const string SpecNotItem = "SpecNotItem";
        //皮膚(未擁有角色)
        public const string NotHaveCharacter = "NotHaveCharacter";
        //已擁有
        public const string ItemIsHave = "ItemIsHave";
    }

    // ════════════════════════════════════════════════
    // 領取週月卡（每日點數）
    // ════════════════════════════════════════════════
    #region StoreuserCaradredeem（周卡／月卡每日領取）
    /// <summary>
    /// 領取週月卡點數。
    /// e==0 則以伺服器回傳的 After 寫入背包並顯示獲得。
    /// 失敗則提示 tip、不動錢。
    /// </summary>
    public class StoreuserCaradredeemComment : IPacketHandler
    {
        /// <summary>
        /// Localization key of the tip shown on every failure path.
        /// </summary>
        private const string LocKeyClaimFailed = "979";

        public void Process(JObject data)
        {
            // Reset first, so the redeem deadline clears whether the reply succeeds or fails.
            CacheData.Inst.CardRedeemDeadline = 0f;

            StoreuserCaradredeemInfo info = JsonUtility.FromJson<StoreuserCaradredeemInfo>(data.ToString());
            // A null parse, a non-zero e or a non-empty ErrString all take this path, which shows
            // a tip and changes no balances.
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                // The null-conditional access keeps this log from throwing when info itself is
                // null.
                Debug.LogWarning($"[StoreuserCaradredeem] 領取失敗 e:{info?.e} {info?.ErrString}");

                BaseCreate.Inst.CloneFastTip(() => {
                    FastTipEvent.Trigger(FastTipEventType.Tip, LocalizationMGR.Inst.GetLocalizedString(LocKeyClaimFailed));
                });
                return;
            }

            // With null Awards nothing is granted or shown, but the redeem event at the end still
            // fires.
            if (info.Awards == null)
            {
                Debug.LogWarning("[StoreuserCaradredeem] e=0 但 Awards 為 null，只套用已領狀態");
            }
            else
            {
                List<GetItemInfo> getItemInfos = new List<GetItemInfo>();
                for (int i = 0; i < info.Awards.Count; i++)
                {
                    // Only awards with an order id are shown in the panel; every award is still
                    // written to the wallet below.
                    if (!string.IsNullOrEmpty(info.Awards[i].Args.OrderID))
                    { 
                        GetItemInfo item = new GetItemInfo();
                        item.PrizeID = 0;
                        item.PrizeType = info.Awards[i].PrizeType;
                        item.TargetID = info.Awards[i].TargetID;
                        item.Amount = info.Awards[i].Amount;
                        getItemInfos.Add(item);
                    }

                    string type = info.Awards[i].PrizeType;
                    string key = info.Awards[i].TargetID;

                    // 以伺服器回傳的 After 作為總額寫入（SetItem），不是累加。
                    Utility.Singleton.Singleton<ItemTool>.Inst.SetItem(type, key, info.Awards[i].After.AfterAmount);
                    // Fires once per award, inside the loop.
                    WalletEvent.Trigger(WalletEventType.WalletUpdate);
                }

                // The panel opens even when no award had an order id, in which case it gets an
                // empty list.
                BaseCreate.Inst.CloneGetItem(() => {
                    ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfos);
                });
            }

            //通知商店：已領取
            Lobby.StoreEvent.Trigger(Lobby.StoreType.StoreuserCardRedeem,
                null, null, null, 0, 0, 0, 0, 0L,
                null, null, info);
        }
    }
    #endregion
}
