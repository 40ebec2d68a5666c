/*
 * Static helpers for the society shop view. They sort items into Club or Race tabs by ItemType and
 * into fixed or rotating slots, find items by ShelfID, and resolve name, icon key, skin ID and
 * rarity, falling back from backend fields to ItemTable, PrizeTable or a name table. They also
 * derive purchase-limit numbers (bought, remaining, sold out, maximum buy count), format prices
 * and coins, and expose UI strings that each fall back to a built-in text when LocalizationMGR
 * returns empty. Throughout the limit logic, LimitTotal <= 0 means unlimited, and a negative
 * LimitCount means the remaining count is unknown.
 */
using System;
using System.Collections.Generic;
using Utility;

namespace Lobby
{
    /// <summary>
    /// 社團商店常數與 View 純 helper；名稱／icon 做目前表資料 fallback。
    /// </summary>
    public static class SocietiesShopDefine
    {
        public const string RaceItemType = "競速獎章買資源";
        public const string ClubCoinIconKey = "system_item_club_medal";
        public const string RaceCoinIconKey = "system_item_club_race_medal";

        /// <summary>
        /// SlotFixed and SlotRotate are compared against SocietiesShopItemInfo.SlotType in Filter.
        /// </summary>
        public const int SlotFixed = 1;
        public const int SlotRotate = 2;
        public const int NoLimit = 0;
        /// <summary>
        /// Unknown is the sentinel that BoughtOf returns and the default boughtCount of LimitLabel
        /// and RemainOf.
        /// </summary>
        public const int Unknown = -1;

        // S2C_GROUP_SHOP_BUY：上架格已變更，與獎章不足分開處理。
        public const int ErrShelfChanged = 420513;
        public const int ErrBought = 420701;
        public const int ErrCoinLack = 420702;
        public const int ErrNotInClub = 420102;
        public const string LocKeyCoinLack = "8392";
        /// <summary>
        /// Upper bound applied by MaxBuyCountOf.
        /// </summary>
        public const int MaxBuyCount = 99;

        public static SocietiesShopTab TabOf(SocietiesShopItemInfo info)
        {
            // A null info falls into Club; only an exact ItemType match counts as Race.
            return info != null && info.ItemType == RaceItemType ? SocietiesShopTab.Race : SocietiesShopTab.Club;
        }

        public static string CoinIconKey(SocietiesShopTab tab)
        {
            return tab == SocietiesShopTab.Race ? RaceCoinIconKey : ClubCoinIconKey;
        }

        /// <summary>
        /// Exact matches on three PrizeType values. Cosmetics are capped at one per purchase in
        /// MaxBuyCountOf and get the owned badge in the item cell.
        /// </summary>
        public static bool IsCosmetic(SocietiesShopItemInfo info)
        {
            return info != null &&
                   (info.PrizeType == "SkinID" || info.PrizeType == "Emoji" || info.PrizeType == "CharacterEmoji");
        }

        /// <summary>
        /// Never returns null; skips null entries and keeps the input order.
        /// </summary>
        public static List<SocietiesShopItemInfo> FilterTab(List<SocietiesShopItemInfo> list, SocietiesShopTab tab)
        {
            var ret = new List<SocietiesShopItemInfo>();
            if (list == null)
            {
                return ret;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && TabOf(list[i]) == tab)
                {
                    ret.Add(list[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// 依 SlotType 篩商品；SlotType == 0（舊格式／未知）一律視為常駐分格。
        /// </summary>
        public static List<SocietiesShopItemInfo> Filter(List<SocietiesShopItemInfo> list, int slotType)
        {
            var ret = new List<SocietiesShopItemInfo>();
            if (list == null)
            {
                return ret;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null)
                {
                    continue;
                }

                // Any other nonzero SlotType, for example 3, is kept as is and only matches a
                // request for that same value.
                int effective = list[i].SlotType == 0 ? SlotFixed : list[i].SlotType;
                if (effective == slotType)
                {
                    ret.Add(list[i]);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the first entry with the ShelfID, or null when there is none or the list is
        /// null.
        /// </summary>
        public static SocietiesShopItemInfo Find(List<SocietiesShopItemInfo> list, long shelfID)
        {
            if (list == null)
            {
                return null;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].ShelfID == shelfID)
                {
                    return list[i];
                }
            }

            return null;
        }

        public static string DisplayName(SocietiesShopItemInfo info)
        {
            if (info == null)
            {
                return string.Empty;
            }

            // A backend-supplied NameText wins; otherwise the name comes from
            // SocietiesAwardInfo.ItemName by PrizeType and TargetID.
            if (!string.IsNullOrEmpty(info.NameText))
            {
                return info.NameText;
            }

            return ItemName(info.PrizeType, info.TargetID);
        }

        /// <summary>
        /// 優先使用後端 IconKey；缺失時才以 ItemTable fallback。
        /// </summary>
        public static string IconKeyOf(SocietiesShopItemInfo info)
        {
            if (info == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(info.IconKey))
            {
                return info.IconKey;
            }

            // A missing ItemTable instance or row yields an empty key.
            ItemClass item = Utility.Singleton.Singleton<ItemTable>.Inst?.FindDataByType(info.PrizeType, info.TargetID);
            return item == null ? string.Empty : item.ICON;
        }

        /// <summary>
        /// 先以 ResourceService 的 PrizeType/TargetID 判定 SkinID；取不到才回退 PrizeSetting。
        /// </summary>
        public static int SkinIDOf(SocietiesShopItemInfo info)
        {
            if (info == null)
            {
                return 0;
            }

            if (ResourceService.TryGetSkinID(info.PrizeType, info.TargetID, out int type))
            {
                return type;
            }

            // With no PrizeID or no PrizeTable loaded, the result is 0, the same as for a null
            // info.
            if (info.PrizeID == 0 || Utility.Singleton.Singleton<PrizeTable>.Inst == null)
            {
                return 0;
            }

            // A missing PrizeTable row passes a null PRIZE_SETTING to FindSingleSkinID.
            return ResourceService.FindSingleSkinID(Utility.Singleton.Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID)?.PRIZE_SETTING);
        }

        public static string IconKeyByName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName))
            {
                return string.Empty;
            }

            // Removes ASCII and full-width spaces and uppercases the name, so "技能交換證 sr" becomes
            // "技能交換證SR" before matching.
            string value = displayName.Replace(" ", string.Empty).Replace("　", string.Empty).ToUpperInvariant();
            // The first Contains match wins, so the SSR entry has to precede SR and R. "…SR" is a
            // substring of "…SSR", and "…R" of both.
            for (int i = 0; i < NameIconFallback.Length; i++)
            {
                if (value.Contains(NameIconFallback[i].Key))
                {
                    return NameIconFallback[i].Value;
                }
            }

            return string.Empty;
        }

        public static string UnitName(SocietiesShopItemInfo info)
        {
            return TabOf(info) == SocietiesShopTab.Race ? RaceCoinName : CoinName;
        }

        public static string ItemName(string prizeType, string targetID)
        {
            return SocietiesAwardInfo.ItemName(prizeType, targetID);
        }

        public static string AmountLabel(int amount)
        {
            // For example, 3 gives "x3"; zero or a negative amount gives empty text.
            return amount <= 0 ? string.Empty : string.Format("x{0}", amount);
        }

        public static string PriceText(long price)
        {
            // "N0" with the invariant culture adds thousands separators: 12345 gives "12,345".
            // PriceLabel has no separators ("x12345"), while TotalPriceLabel gives "x12,345".
            return price.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string PriceLabel(long price)
        {
            return "x" + price.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string TotalPriceLabel(long price)
        {
            return "x" + PriceText(price);
        }

        public static string RarityOf(SocietiesShopItemInfo info)
        {
            // Empty when info, ItemTable or the matching row is missing.
            return info == null || Utility.Singleton.Singleton<ItemTable>.Inst == null
                ? string.Empty
                : Utility.Singleton.Singleton<ItemTable>.Inst.FindDataByType(info.PrizeType, info.TargetID)?.RARITY ?? string.Empty;
        }

        public static string CoinText(long coin)
        {
            return coin.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Known only when the server sent a remaining count. For example, total 5 and count 2 give
        /// 3 bought. A count above the total would go negative and returns Unknown instead.
        /// </summary>
        public static int BoughtOf(SocietiesShopItemInfo info)
        {
            if (info == null || info.LimitTotal <= 0)
            {
                return Unknown;
            }

            if (info.LimitCount >= 0)
            {
                int derived = info.LimitTotal - info.LimitCount;
                return derived < 0 ? Unknown : derived;
            }

            return Unknown;
        }

        public static string LimitLabel(SocietiesShopItemInfo info, int boughtCount = Unknown)
        {
            if (info == null || info.LimitTotal <= 0)
            {
                return string.Empty;
            }

            // Unlimited items give an empty label, which the item cell uses to hide the limit text
            // and clock.
            return string.Format(LimitFormat, RemainOf(info, boughtCount));
        }

        /// <summary>
        /// Order of precedence: the server's LimitCount capped at LimitTotal; otherwise LimitTotal
        /// minus the caller's boughtCount, floored at 0; otherwise the full total. Example: total
        /// 3, count -1, bought 5 gives 0.
        /// </summary>
        public static int RemainOf(SocietiesShopItemInfo info, int boughtCount = Unknown)
        {
            if (info == null || info.LimitTotal <= 0)
            {
                return 0;
            }

            if (info.LimitCount >= 0)
            {
                return Math.Min(info.LimitCount, info.LimitTotal);
            }

            if (boughtCount >= 0)
            {
                return Math.Max(0, info.LimitTotal - boughtCount);
            }

            return info.LimitTotal;
        }

        public static bool IsCoinLack(SocietiesShopItemInfo info, long coin)
        {
            // Holding exactly the price is enough; only strictly less counts as lacking.
            return info != null && coin < info.Price;
        }

        public static bool IsSoldOut(SocietiesShopItemInfo info)
        {
            if (info == null)
            {
                return false;
            }

            if (info.LimitTotal <= 0)
            {
                return false;
            }

            if (info.LimitCount >= 0)
            {
                return info.LimitCount <= 0;
            }

            // When the remaining count is unknown, only a single-purchase item already marked
            // Bought counts as sold out.
            return info.Bought && info.LimitTotal == 1;
        }

        /// <summary>
        /// 以獎章／剩餘限購推導 1～99。
        /// </summary>
        public static int MaxBuyCountOf(SocietiesShopItemInfo info, long coin)
        {
            // The result is always at least 1. It is forced to 1 for null info, for cosmetics, and
            // when BuyCountOnline is false.
            if (info == null || !BuyCountOnline || IsCosmetic(info))
            {
                return 1;
            }

            // A non-positive Price sets no coin bound. Example: coin 250 and price 60 give byCoin
            // 4; total 3 with count 2 gives byLimit 2, so the result is 2. An unknown count under
            // a limit gives byLimit 1. Too little coin gives 0, which is raised to 1, so shortage
            // must still be checked with IsCoinLack.
            long byCoin = info.Price > 0 ? coin / info.Price : MaxBuyCount;
            long byLimit = info.LimitTotal <= 0 ? MaxBuyCount :
                info.LimitCount >= 0 ? info.LimitCount : 1;
            long value = Math.Min(MaxBuyCount, Math.Min(byCoin, byLimit));
            return value < 1 ? 1 : (int)value;
        }

        public static string Title => SocietiesBossDefine.Msg(702, "社團商店");

        public static string FixedHead => Localized("32001", "常駐商品");

        public static string RotateHead => Localized("32002", "每週輪替");

        public static string CoinName => Localized("1121", "社團獎章");

        public static string RaceCoinName => Localized("1127", "社團競速獎章");

        public static string RaceLockedText => Localized("32014", "加入社團後才能使用");

        public static string RaceLockedSubText => Localized("32024", "獎章保留，加入新社團後即可兌換。");

        public static string InfoRaceLabel => Localized("32022", "競速限定兌換");

        public static string InfoClubLabel => Localized("32023", "社團限定兌換");

        public static string RaceCoinLackText => Localized("32012", "社團競速獎章不足");

        public static string RaceLeftClubBuyText => Localized("32013", "離開社團後無法購買競速商店商品");

        public static string BoughtText => Localized("728", "已擁有");

        public static string SoldOutBadgeText => Localized("7111", "已售完");

        public static string EmptyText => Localized("32004", "商品整理中，敬請期待");

        public static string BuyConfirmFormat => Localized("32005", "確定花費 {0} {1} 購買「{2}」？");

        public static string SoldOutText => Localized("32006", "此商品已達限購次數");

        public static string ShelfChangedText => Localized("704", "商品已刷新");

        public static string BuyDoneText => SocietiesBossDefine.Msg(7127, "購買成功");

        public static string Hint => Localized("32007", "・社團商店使用 社團獎章 購買，商品皆為外觀，不影響戰力。\n・常駐商品長期販售；每週輪替商品於每週一 00:00 更新。\n・每款商品每個帳號限購 1 次。");

        public static string RaceHint => Localized("32010", "・競速商店使用 社團競速獎章 購買，獎章可從社團競速賽出賽、本輪里程碑與名次獎勵取得。\n・各商品有購買次數限制，於每週一 00:00 重置。\n・離開社團後無法購買，持有的社團競速獎章會保留。");

        /// <summary>
        /// Rebuilt from InfoTitle on every read.
        /// </summary>
        public static string InfoEntryText => "ⓘ " + InfoTitle + " ›";

        public static string InfoTitle => Localized("32025", "商店說明");

        public static string WeeklyResetText => Localized("32026", "每週一 00:00 重置限購");

        public static string OneTimeLimitText => Localized("32027", "每帳號限購 1 次，不重置");

        public static string TabLabelOf(SocietiesShopTab tab)
        {
            return tab == SocietiesShopTab.Race ? RaceTabText : Title;
        }

        public static string RaceTabText => Localized("32019", "競速商店");

        public static string ExchangeQtyText => Localized("32020", "兌換數量");

        public static string ExchangeOwnedLabel => Localized("31776", "持有");

        public static string TapCloseText => Localized("825", "點擊空白處關閉");

        public static string ExchangeNeedFormat => Localized("32021", "所需{0}");

        public static string ExchangeEachFormat => Localized("32015", "每份獲得 {0}");

        public static string ExchangeLimitFormat => Localized("32016", "剩餘限購 {0} 次");

        public static string ExchangeAfterFormat => Localized("32017", "兌換後 {0}");

        public static string ExchangeConfirmText => Localized("32018", "確定兌換");

        public static string HintOf(SocietiesShopTab tab)
        {
            return tab == SocietiesShopTab.Race ? RaceHint : Hint;
        }

        private static string LimitFormat => Localized("32008", "限購 {0}");

        /// <summary>
        /// Each property read queries LocalizationMGR again; a null or empty result returns the
        /// built-in fallback text.
        /// </summary>
        private static string Localized(string messageID, string fallback)
        {
            string value = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(messageID);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Searched in array order by IconKeyByName.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] NameIconFallback = new[]
        {
            new KeyValuePair<string, string>("技能交換證SSR", "system_item_club_skill_exchange_ssr"),
            new KeyValuePair<string, string>("技能交換證SR", "system_item_club_skill_exchange_sr"),
            new KeyValuePair<string, string>("技能交換證R", "system_item_club_skill_exchange_r"),
        };

        /// <summary>
        /// When false, MaxBuyCountOf always returns 1.
        /// </summary>
        public static readonly bool BuyCountOnline = true;
    }
}
