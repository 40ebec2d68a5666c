/*
 * Builds the store's page lists and the platform product-code list from a store event's first
 * player record. SetProductlist reads that player's four product lists and runs the helper
 * searches over them. The searches filter by exact ItemTarget or by ItemType substring and sort by
 * ItemSort. They return four pages in order: special offers, skins, resources, and the '真錢買鑽石'
 * items followed by the '鑽石買金幣' items. The player record is also kept for GetBuyTypeList's card
 * fields, and CacheData's daily random skills are refilled from it. Items are shared references,
 * so isMax, card fields and FirstBuyBasePrizeID written here land on the objects inside the
 * player's own lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lobby;
using Newtonsoft.Json;
using System.Linq;
using Utility.Singleton;
using Task = System.Threading.Tasks.Task;

namespace Utility
{
    public class StoreDatabase : Singleton<StoreDatabase>
    {
        /// <summary>
        /// Only "google" and "apple" produce product codes in SortProductCodeList; the empty
        /// default or any other value yields an empty code list.
        /// </summary>
        public string ProviderType = ""; //判斷商店平台
        /// <summary>
        /// Set by SetProductlist from Players[0]; GetBuyTypeList reads it for the weekly and
        /// monthly card buy types, so SetProductlist must have run before those are requested.
        /// </summary>
        private StoreInformationInfo _storeUserInformationInfo; //玩家資訊

        /// <summary>
        /// Cached ascending comparison on ItemSort shared by every sort here; List.Sort is not
        /// stable, so products with equal ItemSort may come back in any order.
        /// </summary>
        private static readonly Comparison<ProductsInfo> _sortByItemSort = (a, b) => a.ItemSort.CompareTo(b.ItemSort);

        /// <summary>
        /// Returns a new list whose items are the same objects as in productList; ItemType is
        /// matched by substring, so an item whose type contains buyType inside a longer string also
        /// matches.
        /// </summary>
        public List<ProductsInfo> GetBuyTypeList(List<ProductsInfo> productList, string buyType)
        {
            List<ProductsInfo> tmp = new List<ProductsInfo>(productList.Count);

            for (int i = 0; i < productList.Count; i++)
            {
                if (productList[i].ItemType.Contains(buyType))
                {
                    tmp.Add(productList[i]);
                }
            }

            tmp.Sort(_sortByItemSort);
            
            // 將最大購買次數的商品移至最後
            var li = new List<ProductsInfo>();

            // 取得已達購買上限的商品
            for (int i = 0; i < tmp.Count; i++)
            {
                // PurchaseCount 0 means no limit; otherwise an item counts as sold out once
                // PurchaseMadeCount reaches it, e.g. limit 1 with 1 made.
                if (tmp[i].PurchaseCount != 0 && tmp[i].PurchaseCount <= tmp[i].PurchaseMadeCount)
                {
                    li.Add(tmp[i]);
                }
            }

            // 將購買後的商品移至最後
            for (int i = 0; i < li.Count; i++)
            {
                // Removing and re-appending in li's order keeps the sold-out items in ItemSort
                // order at the tail: sorted A (sold out), B, C becomes B, C, A.
                tmp.Remove(li[i]);
                tmp.Add(li[i]);
            }

            if (tmp.Count > 0)
            {
                // Only the first entry of a weekly or monthly card list receives the player's card
                // state, written onto the shared product object; later entries keep whatever
                // values they already had.
                if (buyType == "真錢買周卡" ||
                    buyType == "真錢買月卡")
                {
                    tmp[0].MonthlyCardRedeemDay = _storeUserInformationInfo.MonthlyCardRedeemDay;
                    tmp[0].MonthlyCardRedeemed = _storeUserInformationInfo.MonthlyCardRedeemed;
                    tmp[0].MonthlyCardTimeup = _storeUserInformationInfo.MonthlyCardTimeup;
                    tmp[0].WeeklyCardRedeemDay = _storeUserInformationInfo.WeeklyCardRedeemDay;
                    tmp[0].WeeklyCardRedeemed = _storeUserInformationInfo.WeeklyCardRedeemed;
                    tmp[0].WeeklyCardTimeup = _storeUserInformationInfo.WeeklyCardTimeup;
                }
            }



            return tmp;
        }

        /// <summary>
        /// Players must hold at least one entry, since index 0 is read unconditionally; both
        /// callbacks run synchronously before this returns, and a null callback is skipped.
        /// </summary>
        public void SetProductlist(StoreEvent events,
            Action<List<List<ProductsInfo>>> productsCallBack, Action<List<string>> productCodeListCallBack)
        {
            _storeUserInformationInfo = events.Players[0];

            // A fresh list replaces the cached skills on every call, so the cache mirrors only the
            // latest event instead of accumulating.
            CacheData.Inst.DailyRandomSkills = new List<DailyRandomSkill>();
            CacheData.Inst.DailyRandomSkills.AddRange(_storeUserInformationInfo.DailyRandomSkills);

            // 用來存放最終整理ProductsInfo的陣列
            List<List<ProductsInfo>> productsInfosList = new List<List<ProductsInfo>>();

            #region 加入特價商品

            List<ProductsInfo> gammaCoinGoodsInfos = new List<ProductsInfo>();
            List<ProductsInfo> goldCoinGoodsInfos = new List<ProductsInfo>();
            List<ProductsInfo> moneyGoodsInfos = new List<ProductsInfo>();
            List<ProductsInfo> skinTicketGoodsInfos = new List<ProductsInfo>();

            gammaCoinGoodsInfos = events.Players[0].GammaCoinProducts;
            goldCoinGoodsInfos = events.Players[0].GoldCoinProducts;
            moneyGoodsInfos = events.Players[0].MoneyProducts;
            skinTicketGoodsInfos = events.Players[0].SkinTicketProducts;


            // Page 0: every Special_Offers item from all four lists, sorted together by ItemSort.
            var discountCommodity = SearchDiscountCommodity(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos);
            productsInfosList.Add(discountCommodity);

            // Not added as a page; only its real-money items feed the product-code list below.
            var discountCommodityMoney = SearchDiscountCommodityMoney(gammaCoinGoodsInfos, goldCoinGoodsInfos,
                moneyGoodsInfos, skinTicketGoodsInfos);

            #endregion

            #region 加入換裝商品

            // Page 1: big skins then small skins; each half is sorted on its own, so the joined
            // list is not sorted as a whole.
            var skin = SearchSkin(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos, skinTicketGoodsInfos, StoreItemTarget.Skin_Big); //大型裝備
            skin.AddRange(SearchSkin(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos, skinTicketGoodsInfos,
                StoreItemTarget.Skin_Small)); //小型裝備
            productsInfosList.Add(skin);

            #endregion

            #region 加入資源

            // Page 2: five resource groups appended in order; each SearchResources call also flags
            // its highest-priced items with isMax.
            var resource = SearchResources(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos, StoreItemTarget.Resources_1); //資源1
            resource.AddRange(SearchResources(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos, StoreItemTarget.Resources_2)); //資源2
            resource.AddRange(SearchResources(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos, StoreItemTarget.Resources_3)); //資源3
            resource.AddRange(SearchResources(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos, StoreItemTarget.Resources_4)); //資源4
            resource.AddRange(SearchResources(gammaCoinGoodsInfos, goldCoinGoodsInfos, moneyGoodsInfos,
                skinTicketGoodsInfos, StoreItemTarget.Resources_5)); //資源5

            productsInfosList.Add(resource);

            #endregion

            #region 加入金幣商品

            // Page 3 starts with the real-money crystal items, in which ApplyFirstBuyDouble may
            // swap in first-buy-double items of equal price.
            var gammaCrystals = GetBuyTypeList(moneyGoodsInfos, "真錢買鑽石"); //真錢買鑽石
            ApplyFirstBuyDouble(gammaCrystals, GetBuyTypeList(moneyGoodsInfos, "真錢首購加倍"));
            var gammaCoins = GetBuyTypeList(gammaCoinGoodsInfos, "鑽石買金幣"); //鑽石買金幣
          

            // isMax is worked out separately for each half, so each half can flag its own
            // top-priced item.
            SetProductsInfosMax(gammaCrystals);
            SetProductsInfosMax(gammaCoins);
            var list = new List<ProductsInfo>();
            list.AddRange(gammaCrystals);
            list.AddRange(gammaCoins);
            productsInfosList.Add(list);
            #endregion

            // Codes follow the order real-money special offers, then crystal items after the
            // first-buy swap, so a swapped-in item's code stands in place of its base item's.
            var productCodeList = new List<string>();
            productCodeList.AddRange(SortProductCodeList(discountCommodityMoney));
            productCodeList.AddRange(SortProductCodeList(gammaCrystals));

            productsCallBack?.Invoke(productsInfosList);

            productCodeListCallBack?.Invoke(productCodeList);
        }

        #region SD_Method

        /// <summary>
        /// 搜尋禮包商品
        /// </summary>
        /// <param name="GammaCoinList">鑽石商品清單</param>
        /// <param name="GoldCoinList">金幣商品清單</param>
        /// <param name="MoneyList">真錢商品清單</param>
        /// <param name="SkinTicketList">換裝商品清單</param>
        /// <returns>回傳禮包商品清單</returns>
        private List<ProductsInfo> SearchCardList(List<ProductsInfo> GammaCoinList, List<ProductsInfo> GoldCoinList,
            List<ProductsInfo> MoneyList, List<ProductsInfo> SkinTicketList, string type)
        {
            List<ProductsInfo> list = new List<ProductsInfo>();

            //返回鑽石商品
            List<ProductsInfo> gammaCoinOffers = GetBuyTypeList(GammaCoinList, type);

            //返回真錢商品
            List<ProductsInfo> moneyOffers = GetBuyTypeList(MoneyList, type);

            

            // Real-money matches win outright; the gamma-coin matches are used only when there are
            // none.
            if (moneyOffers.Count > 0)
            {
                list.AddRange(moneyOffers);
            }
            else
            {
                list.AddRange(gammaCoinOffers);
            }
            
            return list;
        }

        /// <summary>
        /// 搜尋特價商品
        /// </summary>
        /// <param name="GammaCoinList">鑽石商品清單</param>
        /// <param name="GoldCoinList">金幣商品清單</param>
        /// <param name="MoneyList">真錢商品清單</param>
        /// <param name="SkinTicketList">換裝商品清單</param>
        /// <returns>回傳特價商品清單</returns>
        private List<ProductsInfo> SearchDiscountCommodity(List<ProductsInfo> GammaCoinList,
            List<ProductsInfo> GoldCoinList, List<ProductsInfo> MoneyList, List<ProductsInfo> SkinTicketList)
        {
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            string itemTarget = StoreItemTarget.Special_Offers;

            #region 返回鑽石特價商品

            List<ProductsInfo> tmpList = GetProductsInfoTarget(GammaCoinList, itemTarget);

            productsInfos.AddRange(tmpList);

            #endregion

            #region 返回金幣特價商品

            tmpList = GetProductsInfoTarget(GoldCoinList, itemTarget);

            productsInfos.AddRange(tmpList);

            #endregion

            #region 返回真錢特價商品

            tmpList = GetProductsInfoTarget(MoneyList, itemTarget);

            productsInfos.AddRange(tmpList);

            #endregion

            #region 返回換裝特價商品

            tmpList = GetProductsInfoTarget(SkinTicketList, itemTarget);

            productsInfos.AddRange(tmpList);

            #endregion

            // Unlike GetBuyTypeList, sold-out items are not moved to the end here.
            if (productsInfos.Count > 0)
            {
                productsInfos.Sort(_sortByItemSort);
            }

            return productsInfos;
        }

        /// <summary>
        /// 取得特定商品清單
        /// </summary>
        /// <param name="GammaCoinList"></param>
        /// <param name="itemTarget"></param>
        /// <returns></returns>
        private List<ProductsInfo> GetProductsInfoTarget(List<ProductsInfo> GammaCoinList, string itemTarget)
        {
            // Exact string match on ItemTarget, unlike the substring match in GetBuyTypeList; the
            // source list must not be null.
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            foreach (var item in GammaCoinList)
            {
                if (item.ItemTarget == itemTarget)
                {
                    productsInfos.Add(item);
                }
            }

            return productsInfos;
        }

        /// <summary>
        /// 搜尋特價金幣商品
        /// </summary>
        /// <param name="GammaCoinList">鑽石商品清單</param>
        /// <param name="GoldCoinList">金幣商品清單</param>
        /// <param name="MoneyList">真錢商品清單</param>
        /// <param name="SkinTicketList">換裝商品清單</param>
        /// <returns>回傳特價商品清單</returns>
        private List<ProductsInfo> SearchDiscountCommodityMoney(List<ProductsInfo> GammaCoinList,
            List<ProductsInfo> GoldCoinList, List<ProductsInfo> MoneyList, List<ProductsInfo> SkinTicketList)
        {
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            string itemTarget = StoreItemTarget.Special_Offers;

            productsInfos.AddRange(GetProductsInfoTargetMoney(GammaCoinList, itemTarget));
            productsInfos.AddRange(GetProductsInfoTargetMoney(GoldCoinList, itemTarget));
            productsInfos.AddRange(GetProductsInfoTargetMoney(MoneyList, itemTarget));
            productsInfos.AddRange(GetProductsInfoTargetMoney(SkinTicketList, itemTarget));

            if (productsInfos.Count > 0)
            {
                productsInfos.Sort(_sortByItemSort);
            }

            return productsInfos;
        }

        /// <summary>
        /// 取得特定金幣商品清單
        /// </summary>
        /// <param name="GammaCoinList"></param>
        /// <param name="itemTarget"></param>
        /// <returns></returns>
        private List<ProductsInfo> GetProductsInfoTargetMoney(List<ProductsInfo> GammaCoinList, string itemTarget)
        {
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            foreach (var item in GammaCoinList)
            {
                // Keeps only items whose PriceUnit is '真錢', since this result goes only into the
                // platform product-code list.
                if (item.ItemTarget == itemTarget && item.PriceUnit == "真錢")
                {
                    productsInfos.Add(item);
                }
            }

            return productsInfos;
        }

        /// <summary>
        /// 搜尋換裝商品
        /// </summary>
        /// <param name="GammaCoinList">鑽石商品清單</param>
        /// <param name="GoldCoinList">金幣商品清單</param>
        /// <param name="MoneyList">真錢商品清單</param>
        /// <param name="SkinTicketList">換裝商品清單</param>
        /// <returns>回傳換裝商品清單</returns>
        private List<ProductsInfo> SearchSkin(List<ProductsInfo> GammaCoinList, List<ProductsInfo> GoldCoinList,
            List<ProductsInfo> MoneyList, List<ProductsInfo> SkinTicketList, string itemTarget)
        {
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            List<ProductsInfo> tmpList;
            // 返回鑽石商品
            tmpList = GetProductsInfoTarget(GammaCoinList, itemTarget);

            productsInfos.AddRange(tmpList);

            // 返回金幣商品
            tmpList = GetProductsInfoTarget(GoldCoinList, itemTarget);

            productsInfos.AddRange(tmpList);

            // 返回真錢商品
            tmpList = GetProductsInfoTarget(MoneyList, itemTarget);

            productsInfos.AddRange(tmpList);

            // 返回換裝商品
            tmpList = GetProductsInfoTarget(SkinTicketList, itemTarget);

            productsInfos.AddRange(tmpList);

            if (productsInfos.Count > 0)
            {
                productsInfos.Sort(_sortByItemSort);
            }

            return productsInfos;
        }

        /// <summary>
        /// 搜尋資源商品
        /// </summary>
        /// <param name="GammaCoinList">鑽石商品清單</param>
        /// <param name="GoldCoinList">金幣商品清單</param>
        /// <param name="MoneyList">真錢商品清單</param>
        /// <param name="SkinTicketList">換裝商品清單</param>
        /// <returns>回傳資源商品清單</returns>
        private List<ProductsInfo> SearchResources(List<ProductsInfo> GammaCoinList, List<ProductsInfo> GoldCoinList,
            List<ProductsInfo> MoneyList, List<ProductsInfo> SkinTicketList, string itemTarget)
        {
            List<ProductsInfo> productsInfos = new List<ProductsInfo>();

            // Each list is filtered and flagged before merging, so each list marks its own top
            // price: gamma items at 100 and 300 plus gold items at 50 flag the 300 and the 50.
            var gammaCoinOffers = GetProductsInfoTarget(GammaCoinList, itemTarget);
            var goldCoinOffers = GetProductsInfoTarget(GoldCoinList, itemTarget);
            var moneyOffers = GetProductsInfoTarget(MoneyList, itemTarget);
            var skinTicketOffers = GetProductsInfoTarget(SkinTicketList, itemTarget);

            #region 欄位排版

            //標記各清單中最高價的商品為大欄位
            SetProductsInfosMax(gammaCoinOffers);
            SetProductsInfosMax(goldCoinOffers);
            SetProductsInfosMax(moneyOffers);
            SetProductsInfosMax(skinTicketOffers);

            #endregion

            productsInfos.AddRange(gammaCoinOffers);
            productsInfos.AddRange(goldCoinOffers);
            productsInfos.AddRange(moneyOffers);
            productsInfos.AddRange(skinTicketOffers);

            if (productsInfos.Count > 0)
            {
                productsInfos.Sort(_sortByItemSort);
            }

            return productsInfos;
        }

        /// <summary>
        /// For each crystal item, the first first-buy item with the same ItemPrice that is not sold
        /// out replaces it in place and records the replaced PrizeID. Example: a crystal priced 150
        /// with PrizeID 7 and a double item priced 150 with limit 1 and 0 made becomes that double
        /// item with FirstBuyBasePrizeID 7; with 1 made, the crystal stays.
        /// </summary>
        private void ApplyFirstBuyDouble(List<ProductsInfo> moneyBuyGammaCoinList, List<ProductsInfo> firstBuyDoubleList)
        {
            for (int i = 0; i < moneyBuyGammaCoinList.Count; i++)
            {
                for (int j = 0; j < firstBuyDoubleList.Count; j++)
                {
                    var doubleItem = firstBuyDoubleList[j];
                    if (doubleItem.ItemPrice == moneyBuyGammaCoinList[i].ItemPrice)
                    {
                        if (doubleItem.PurchaseCount == 0 || doubleItem.PurchaseCount > doubleItem.PurchaseMadeCount)
                        {
                            doubleItem.FirstBuyBasePrizeID =  moneyBuyGammaCoinList[i].PrizeID;
                            moneyBuyGammaCoinList[i] = doubleItem;
                            // Stops at the first match for this crystal; the same double item can
                            // still replace other crystals of equal price on later iterations.
                            break;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Flags every item at the list's highest ItemPrice, ties included: prices 30, 150, 150
        /// flag both 150s. isMax is only set here, never cleared.
        /// </summary>
        private void SetProductsInfosMax(List<ProductsInfo> productsInfos)
        {
            int max = 0;

            for (int i = 0; i < productsInfos.Count; i++)
            {
                if (productsInfos[i].ItemPrice > max)
                {
                    max = productsInfos[i].ItemPrice;
                }
            }

            // An empty list, or one whose prices are all 0 or less, flags nothing.
            if (max == 0)
            {
                return;
            }

            for (int i = 0; i < productsInfos.Count; i++)
            {
                if (productsInfos[i].ItemPrice == max)
                {
                    productsInfos[i].isMax = true;
                }
            }
        }

        /// <summary>
        /// 廠商代碼串
        /// </summary>
        private List<string> SortProductCodeList(List<ProductsInfo> products)
        {
            // Yields one code per product in list order for "google" or "apple", and nothing for
            // any other ProviderType.
            List<string> codes = new List<string>();
            for (int j = 0; j < products.Count; j++)
            {
                if (ProviderType == "google")
                {
                    codes.Add(products[j].AndroidProductCode);
                    continue;
                }

                if (ProviderType == "apple")
                {
                    var uCode = "";
                    
                    // The iOS code depends on the build environment; an environment outside these
                    // three cases adds an empty string.
                    switch (Utility.Singleton.Singleton<StaticData>.Inst.Environment)
                    {
                        case Environment.Prd:
                            uCode = products[j].IosProductPrd;
                            break;
                        case Environment.Dev:
                            uCode = products[j].IosProductDev;
                            break;
                        case Environment.Qa:
                            uCode = products[j].IosProductQa;
                            break;
                    }
                    
                    codes.Add(uCode);
                    continue;
                }
            }

            return codes;
        }

        #endregion
    }
}
