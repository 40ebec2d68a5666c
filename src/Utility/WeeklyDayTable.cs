/*
 * Loads the weekly reward table from a JSON array. It keeps the valid rows, a lookup from ID to
 * Setting, and the sum of every row's AMOUNT_1. Until SaveData has run, FindDataByID returns null
 * and GetDataCount returns 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class WeeklyDayTable : Singleton<WeeklyDayTable>
    {
        private Dictionary<int, WeeklyClass> _weeklyDict;
        private List<WeeklyParse> _allWeekly;
        private int _totalCount;

        /// <summary>
        /// 全部的週獎勵資料，表頭為陣列結構。
        /// </summary>
        public List<WeeklyParse> PrizeParses
        {
            get
            {
                return this._allWeekly;
            }

            set
            {
                this._allWeekly = value;
            }
        }

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                // Empty data records False and leaves any previously loaded data untouched.
                Singleton<TableCheck>.Inst.CheckTableList.Add("WeeklyDay _ False");
                return;
            }

            // True is recorded before parsing; a failed parse adds its own TableCheck entry
            // through TableJson.
            Singleton<TableCheck>.Inst.CheckTableList.Add("WeeklyDay _ True");
            List<WeeklyParse> list = TableJson.DeserializeList<WeeklyParse>(data, "WeeklyDay");
            int capacity = list.Count;
            // The earlier collections are replaced, not merged.
            this._allWeekly = new List<WeeklyParse>(capacity);
            this._weeklyDict = new Dictionary<int, WeeklyClass>(capacity);
            this._totalCount = 0;

            foreach (WeeklyParse parse in list)
            {
                // Rows without a Setting are left out of the list, the lookup and the total.
                if (parse == null || parse.Setting == null) continue;
                this._allWeekly.Add(parse);
                // For duplicate IDs the later row wins the lookup, but both stay in the list and
                // both are summed. For example, two rows with ID 3 and AMOUNT_1 values 5 and 7
                // keep the second row and add 12.
                this._weeklyDict[parse.ID] = parse.Setting;
                // Only AMOUNT_1 is summed; AMOUNT_2 is ignored.
                this._totalCount += parse.Setting.AMOUNT_1;
            }
        }

        public WeeklyClass FindDataByID(int id)
        {
            if (this._weeklyDict != null
                && this._weeklyDict.TryGetValue(id, out var data))
            {
                return data;
            }

            return null;
        }
        /// <summary>
        /// Returns the summed AMOUNT_1, not the number of rows: amounts 1, 2 and 3 give 6.
        /// </summary>
        public int GetDataCount()
        {
            return this._totalCount;
        }


    }

    /// <summary>
    /// 週獎勵的單筆資料，表頭為陣列結構。
    /// </summary>
    [Serializable]
    public class WeeklyParse
    {
        public int ID;
        public WeeklyClass Setting;
    }
    [Serializable]
    public class WeeklyClass
    {
        public string ITEM_NAME_1;
        public int AMOUNT_1;
        public string ITEM_NAME_2;
        public int AMOUNT_2;
    }
}
