/*
 * Works out how a skin can be obtained, checking sources in a fixed order: a current listing in
 * the main store, then one in the club store together with the tab to open, then the skin table's
 * navigation target if it is open now, and otherwise none with the table's source tip id. One
 * timestamp is taken up front and used for every check. ClubShopTabOf picks the club store tab
 * from the listing's price unit, using the item type when the price unit is not recognized.
 */
using Utility;
using Utility.Singleton;

namespace Lobby
{
    public static class SkinAcquireResolver
    {
        public static SkinAcquireInfo Resolve(int skinId)
        {
            var now = SeasonTime.NowMs();

            // 1. 對外商品優先：商店介面
            if (Singleton<StoreTable>.Inst != null)
            {
                if (Singleton<StoreTable>.Inst.FindSkinOnSale(skinId, now, "商店介面") != null)
                    return new SkinAcquireInfo { Type = SkinAcquireType.Shop };
                var clubStore = Singleton<StoreTable>.Inst.FindSkinOnSale(skinId, now, "社團商店介面");
                if (clubStore != null)
                    return new SkinAcquireInfo { Type = SkinAcquireType.ClubShop, ClubShopTab = ClubShopTabOf(clubStore) };
            }
            // Missing table or unknown id gives a null row, which leads to the final case with a
            // tip id of 0.
            var row = Singleton<SkinTable>.Inst?.FindDataByID(skinId.ToString());
            // 2. 導航（社交獎勵 / 活動獎勵；空或無效時往下走）
            var nav = row?.NAVIGATION_INTERFACE;
            if (!string.IsNullOrWhiteSpace(nav) && ThemeSeasonNavigation.IsOpen(nav, now))
                return new SkinAcquireInfo { Type = SkinAcquireType.Navigation, Navigation = nav.Trim() };

            return new SkinAcquireInfo { Type = SkinAcquireType.None, SourceTipId = row?.SOURCE_TIP_ID ?? 0 };
        }

        /// <summary>社團商店外觀來源分頁：以 PRICE_UNIT 為準（社團競速獎章→競速頁籤、社團獎章→獎章頁籤），
        /// 兩欄不一致或 PRICE_UNIT 不認得時 log 警告，取 PRICE_UNIT（不認得則退回 ITEM_TYPE）。</summary>
        private static SocietiesShopTab ClubShopTabOf(StoreClass row)
        {
            // Computed first as the fallback for an unrecognized price unit and as the value
            // compared for the mismatch warning.
            var byItemType = row.ITEM_TYPE == "競速獎章買資源" ? SocietiesShopTab.Race : SocietiesShopTab.Club;
            SocietiesShopTab byPriceUnit;
            switch (row.PRICE_UNIT)
            {
                case "社團競速獎章": byPriceUnit = SocietiesShopTab.Race; break;
                case "社團獎章": byPriceUnit = SocietiesShopTab.Club; break;
                default:
                    UnityEngine.Debug.LogWarning($"[SkinAcquireResolver] 社團商店 STORE_ID {row.STORE_ID} PRICE_UNIT 不認得：{row.PRICE_UNIT}，改用 ITEM_TYPE 分頁");
                    return byItemType;
            }

            if (byPriceUnit != byItemType)
                UnityEngine.Debug.LogWarning($"[SkinAcquireResolver] 社團商店 STORE_ID {row.STORE_ID} PRICE_UNIT（{row.PRICE_UNIT}）與 ITEM_TYPE（{row.ITEM_TYPE}）分頁不一致，以 PRICE_UNIT 為準");
            return byPriceUnit;
        }
    }
}
