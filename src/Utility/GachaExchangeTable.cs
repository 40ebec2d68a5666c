/*
 * Holds exchange-shop rows and rebuilds two caches on each SaveData: a flat list sorted by
 * CHARACTER_ID and a dictionary of per-character lists sorted by EXCHANGE_SORT. Both caches share
 * the same GachaExchangeClass objects, so a change made through one shows through the other. Until
 * SaveData has run with data, readers get null or empty results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class GachaExchangeTable : Singleton<GachaExchangeTable>
    {
        // 快取 Grouped 結果，避免每次動態計算
        private Dictionary<int, List<GachaExchangeClass>> _groupedData;
        private List<GachaExchangeClass> _allData;

        public void SaveData(string data)
        {
            // Empty input logs "_ False" and returns before the caches are touched, so data from
            // an earlier load stays.
            if (string.IsNullOrEmpty(data))  { Singleton<TableCheck>.Inst.CheckTableList.Add("GachaExchange _ False"); return; }

            Singleton<TableCheck>.Inst.CheckTableList.Add("GachaExchange _ True");
            List<GachaExchangeParse> parsedList = TableJson.DeserializeList<GachaExchangeParse>(data, "GachaExchange");

            int count = parsedList.Count;
            _allData = new List<GachaExchangeClass>(count);
            _groupedData = new Dictionary<int, List<GachaExchangeClass>>();

            foreach (var item in parsedList)
            {
                // Rows without a Setting are left out of both caches.
                if (item?.Setting == null) continue;

                GachaExchangeClass setting = item.Setting;
                _allData.Add(setting);

                if (!_groupedData.TryGetValue(setting.CHARACTER_ID, out List<GachaExchangeClass> group))
                {
                    group = new List<GachaExchangeClass>();
                    _groupedData[setting.CHARACTER_ID] = group;
                }
                group.Add(setting);
            }

            // 每個 group 依 EXCHANGE_SORT 排序
            foreach (var kv in _groupedData)
            {
                // List.Sort is not stable, so rows with equal EXCHANGE_SORT, or equal CHARACTER_ID
                // in the flat sort below, may end in any order.
                kv.Value.Sort((a, b) => a.EXCHANGE_SORT.CompareTo(b.EXCHANGE_SORT));
            }

            // _allData 依 CHARACTER_ID 排序
            _allData.Sort((a, b) => a.CHARACTER_ID.CompareTo(b.CHARACTER_ID));
        }

        /// <summary>
        /// Returns the cached list itself, not a copy; before any load it returns a new empty list.
        /// </summary>
        public List<GachaExchangeClass> GetAllData()
            => _allData ?? new List<GachaExchangeClass>();

        /// <summary>
        /// Builds a new list of character IDs in the dictionary's enumeration order, not sorted.
        /// </summary>
        public List<int> GetAllKey()
            => _groupedData != null ? new List<int>(_groupedData.Keys) : new List<int>();

        /// <summary>
        /// Returns the live cache, or null before any load.
        /// </summary>
        public Dictionary<int, List<GachaExchangeClass>> GetGrouped()
            => _groupedData;

        /// <summary>
        /// Returns the sorted group for one CHARACTER_ID, or null when that ID has no rows or
        /// nothing is loaded.
        /// </summary>
        public List<GachaExchangeClass> FindDataByID(int id)
        {
            if (_groupedData != null && _groupedData.TryGetValue(id, out var datas))
                return datas;

            return null;
        }
    }

    [Serializable]
    public class GachaExchangeMainButton
    {
        public int ID;
        public GachaExchangeClass Setting;
    }

    [Serializable]
    public class GachaExchangeParse
    {
        public string ID;
        public GachaExchangeClass Setting;
    }

    [Serializable]
    public class GachaExchangeClass
    {
        public int CHARACTER_ID;
        public int EXCHANGE_COUNT;
        public int EXCHANGE_ID;
        public int EXCHANGE_PRICE;
        public int EXCHANGE_SORT;
        public string EXCHANGE_UNIT;
        public string ITEM_NAME;
        public int PRIZE_ID;
        // 追加欄位
        public int GetCount = 0;
        public bool IsUpperLimit = false;
        public long ResetTime = 0;
        public string CATEGORY;
    }

    /// <summary>
    /// 兌換商店分類常數，由 GachaExchangeClass.CATEGORY 標示。
    /// </summary>
    public class ExchangeCategoryType
    {
        /// <summary>乙太工坊</summary>
        public const string Etherworks = "乙太工坊";
        /// <summary>SP1 商店</summary>
        public const string SP1 = "SP1";
        /// <summary>社團商店</summary>
        public const string SocietiesShop = "社團商店";
    }
}
