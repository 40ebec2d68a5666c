/*
 * Turns StoreTable entries for the club shop location into shop rows and merges them with rows
 * supplied by the server. Build keeps entries that are on sale and inside their sale period at the
 * server time, sorts them by ITEM_SORT, and converts each through ItemTable or PrizeTable. Entries
 * that cannot be resolved are dropped. Merge keeps the table order, uses the server object when
 * one has the same ShelfID and fills its empty fields from the table row, then appends server rows
 * that have no table entry. Find looks up a single entry without the sale filters.
 */
using System;
using System.Collections.Generic;
using Public.Tools;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace Lobby
{
    /// <summary>社團商店靜態商品來源。商品仍維持 StoreTable 的可賣清單與 ITEM_SORT。</summary>
    public static class SocietiesShopTableSource
    {
        public static List<SocietiesShopItemInfo> Build()
        {
            List<SocietiesShopItemInfo> rows = new List<SocietiesShopItemInfo>();
            List<StoreClass> stores = Rows();
            for (int i = 0; i < stores.Count; i++)
            {
                SocietiesShopItemInfo info = Convert(stores[i]);
                // Convert returns null when an entry has no ITEM_NAME and its PRIZE_ID is zero or
                // not in PrizeTable; such entries are left out.
                if (info != null) rows.Add(info);
            }
            return rows;
        }

        public static SocietiesShopItemInfo Find(long shelfID)
        {
            List<StoreClass> stores = Singleton<StoreTable>.Inst?.FindByLocation("社團商店介面");
            if (stores == null) return null;
            for (int i = 0; i < stores.Count; i++)
            {
                // Only the first entry with a matching STORE_ID is converted. Sale status and sale
                // period are not checked here.
                if (stores[i] != null && stores[i].STORE_ID == shelfID) return Convert(stores[i]);
            }
            return null;
        }

        public static List<SocietiesShopItemInfo> Merge(List<SocietiesShopItemInfo> tableRows, List<SocietiesShopItemInfo> serverRows)
        {
            List<SocietiesShopItemInfo> result = new List<SocietiesShopItemInfo>();
            // Collects table ShelfIDs so the second loop does not append server rows that were
            // already merged.
            HashSet<long> shelfIDs = new HashSet<long>();
            if (tableRows != null)
            {
                for (int i = 0; i < tableRows.Count; i++)
                {
                    SocietiesShopItemInfo tableInfo = tableRows[i];
                    if (tableInfo == null) continue;

                    // When a server row matches, that server object is kept and changed in place,
                    // and the table row is discarded.
                    SocietiesShopItemInfo serverInfo = SocietiesShopDefine.Find(serverRows, tableInfo.ShelfID);
                    if (serverInfo != null)
                    {
                        if (string.IsNullOrEmpty(serverInfo.NameText)) serverInfo.NameText = tableInfo.NameText;
                        if (string.IsNullOrEmpty(serverInfo.IconKey)) serverInfo.IconKey = tableInfo.IconKey;
                        if (string.IsNullOrEmpty(serverInfo.UnitText)) serverInfo.UnitText = tableInfo.UnitText;
                        if (serverInfo.PrizeID == 0) serverInfo.PrizeID = tableInfo.PrizeID;
                        if (string.IsNullOrEmpty(serverInfo.ItemType)) serverInfo.ItemType = tableInfo.ItemType;
                        // LimitTotal is always overwritten. For example, LimitMax 5 gives 5, and
                        // LimitMax 0 with a table LimitTotal of 3 gives 3.
                        serverInfo.LimitTotal = serverInfo.LimitMax > 0 ? serverInfo.LimitMax : tableInfo.LimitTotal;
                        result.Add(serverInfo);
                    }
                    else
                    {
                        result.Add(tableInfo);
                    }
                    // The ID is recorded whether the server row or the table row was kept.
                    shelfIDs.Add(tableInfo.ShelfID);
                }
            }

            if (serverRows != null)
            {
                for (int i = 0; i < serverRows.Count; i++)
                {
                    SocietiesShopItemInfo info = serverRows[i];
                    // shelfIDs holds only table IDs, so two server rows with the same new ShelfID
                    // are both appended.
                    if (info != null && !shelfIDs.Contains(info.ShelfID))
                    {
                        // Find skips the sale filters, so a server-only row can still take its
                        // limit and ItemType from an entry that is off sale or outside its period.
                        SocietiesShopItemInfo tableInfo = Find(info.ShelfID);
                        // A server LimitMax above zero takes priority; otherwise the table limit
                        // applies if a table entry exists.
                        if (info.LimitMax > 0) info.LimitTotal = info.LimitMax;
                        if (tableInfo != null)
                        {
                            if (info.LimitMax <= 0) info.LimitTotal = tableInfo.LimitTotal;
                            if (string.IsNullOrEmpty(info.ItemType)) info.ItemType = tableInfo.ItemType;
                        }
                        result.Add(info);
                    }
                }
            }
            return result;
        }

        private static List<StoreClass> Rows()
        {
            List<StoreClass> rows = new List<StoreClass>();
            if (Singleton<StoreTable>.Inst == null) return rows;

            List<StoreClass> src = Singleton<StoreTable>.Inst.FindByLocation("社團商店介面");
            // Uses the server timestamp service. If it is missing or returns zero or less, the
            // device's UTC clock in Unix milliseconds is used instead.
            long now = MonoSingleton<global::GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0L;
            if (now <= 0L) now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            for (int i = 0; i < src.Count; i++)
            {
                StoreClass s = src[i];
                if (s == null) continue;
                if (!s.IsOnSale) continue;
                if (!s.IsInSalePeriod(now)) continue;
                rows.Add(s);
            }

            // Ascending ITEM_SORT. List.Sort is not stable, so entries with equal ITEM_SORT may
            // come out in any order.
            rows.Sort((a, b) => a.ITEM_SORT.CompareTo(b.ITEM_SORT));
            return rows;
        }

        private static SocietiesShopItemInfo Convert(StoreClass row)
        {
            // Table rows always start with SlotType 1, NeedLevel 0 and not bought. Name and icon
            // are filled in by the branches below.
            SocietiesShopItemInfo info = new SocietiesShopItemInfo
            {
                ShelfID = row.STORE_ID,
                SlotType = 1,
                Amount = row.AmountOf(),
                Price = row.ITEM_PRICE,
                UnitText = row.PRICE_UNIT,
                ItemType = row.ITEM_TYPE ?? string.Empty,
                NeedLevel = 0,
                Bought = false,
                LimitTotal = row.LimitCount,
            };

            if (!string.IsNullOrEmpty(row.ITEM_NAME))
            {
                // StoreTable 新制用 ITEM_NAME → ItemTable.NAME 查道具。
                ItemClass item = Singleton<ItemTable>.Inst?.FindDataByName(row.ITEM_NAME);
                // An ITEM_NAME that is not found in ItemTable still yields a row, named by the raw
                // ITEM_NAME and without an icon or prize data.
                if (item == null)
                {
                    info.NameText = row.ITEM_NAME;
                    return info;
                }
                info.PrizeType = item.PRIZE_TYPE;
                info.TargetID = item.TARGET_ID;
                info.IconKey = item.ICON;
                info.NameText = Localized(item.MESSAGE_ID, row.ITEM_NAME);
                return info;
            }
            else if (row.PRIZE_ID != 0)
            {
                PrizeInfo prize = Singleton<PrizeTable>.Inst?.FindDataByID(row.PRIZE_ID);
                // Unlike the item branch, a missing prize drops the row.
                if (prize == null) return null;
                info.PrizeID = row.PRIZE_ID;
                info.IconKey = prize.ICON_ID;
                // Falls back to "#" plus the prize ID, e.g. "#1234", when NAME_ID has no localized
                // text.
                info.NameText = Localized(prize.NAME_ID.ToString(), $"#{row.PRIZE_ID}");
                return info;
            }
            return null;
        }

        private static string Localized(string messageID, string fallback)
        {
            // Returns the fallback when the message ID is empty or its localized text is empty.
            if (string.IsNullOrEmpty(messageID)) return fallback;
            string s = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(messageID);
            return !string.IsNullOrEmpty(s) ? s : fallback;
        }
    }
}
