/*
 * Serializable containers for the shop list response, each shelf item and the buy response. The
 * list result carries coin balances, slot counts, the Race shop flag and the items. Each item
 * carries the price, purchase-limit and display fields that SocietiesShopDefine reads, and the buy
 * result returns the updated coin and awards. Strings and lists start non-null, so a freshly
 * constructed object can be read without null checks.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// S2C_GROUP_SHOP_LIST 結果。
    /// </summary>
    [Serializable]
    public class SocietiesShopListInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public long SkinCoin;
        public long ServerNow;
        public long RotateTime;
        public int FixedSlot;
        public int RotateSlot;
        public long RaceGroupMedal;
        public bool CanUseRaceGroupShop;
        public List<SocietiesShopItemInfo> List = new List<SocietiesShopItemInfo>();
    }

    [Serializable]
    public class SocietiesShopItemInfo
    {
        public long ShelfID;
        /// <summary>
        /// 0 is treated as a fixed slot by SocietiesShopDefine.Filter.
        /// </summary>
        public int SlotType;
        public string PrizeType = "";
        public string TargetID = "";
        public int Amount;
        public string CoinType = "";
        public long Price;
        public int NeedLevel;
        public bool Bought;
        /// <summary>
        /// A value of 0 or less means unlimited in every limit helper.
        /// </summary>
        public int LimitTotal;
        /// <summary>
        /// The default -1 means the remaining count is unknown. The helpers then fall back to
        /// Bought or to the caller's boughtCount.
        /// </summary>
        public int LimitCount = -1;
        public int LimitMax;
        public int PrizeID;
        public string NameText = "";
        public string IconKey = "";
        public string UnitText = "";
        public string ItemType = "";
    }

    /// <summary>
    /// S2C_GROUP_SHOP_BUY 結果；失敗以 e/ErrString 表示。
    /// </summary>
    [Serializable]
    public class SocietiesShopBuyInfo
    {
        public int e;
        public string ErrString = "";
        public string s = "";
        public long ShelfID;
        public int Amount;
        public long Price;
        public long SkinCoin;
        public int BoughtCount;
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
        public string PrizeType = "";
        public string TargetID = "";
    }
}
