/*
 * Parses monthly day reward rows from JSON and keeps the wrapper list. It builds a dictionary
 * keyed by the wrapper ID and sums AMOUNT_1 over all kept rows into a total that GetDataCount
 * returns. On null or empty input SaveData records False and resets nothing.
 */
using System.Collections.Generic;

namespace Utility
{
    public class MonthlyDayTable : Singleton.Singleton<MonthlyDayTable>
    {
        private Dictionary<int, MonthlyClass> _monthlyDict;
        private List<MonthlyParse> _allMonthly;
        private int _totalCount;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("MonthlyDay _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("MonthlyDay _ True");

            List<MonthlyParse> list = TableJson.DeserializeList<MonthlyParse>(data, "MonthlyDay");
            int estimatedCount = list.Count;
            _allMonthly = new List<MonthlyParse>(estimatedCount);
            _monthlyDict = new Dictionary<int, MonthlyClass>(estimatedCount);
            _totalCount = 0;

            foreach (MonthlyParse item in list)
            {
                if (item?.Setting != null)
                {
                    _allMonthly.Add(item);
                    // MonthlyClass has no ID of its own, so rows are keyed by the wrapper ID. With
                    // duplicate IDs the dictionary keeps the last row, but both amounts go into
                    // the total.
                    _monthlyDict[item.ID] = item.Setting;
                    // Example: rows with AMOUNT_1 of 3, 5 and 2 give a total of 10. AMOUNT_2 is
                    // never added.
                    _totalCount += item.Setting.AMOUNT_1;
                }
            }
        }

        public MonthlyClass FindDataByID(int id)
        {
            if (_monthlyDict != null && _monthlyDict.TryGetValue(id, out MonthlyClass data))
                return data;
            return null;
        }

        public int GetDataCount()
        {
            return _totalCount;
        }

        public List<MonthlyParse> PrizeParses
        {
            get { return _allMonthly; }
            // The setter replaces only the list. FindDataByID and GetDataCount still reflect the
            // last SaveData.
            set { _allMonthly = value; }
        }
    }

    [System.Serializable]
    public class MonthlyParse
    {
        public int ID;
        public MonthlyClass Setting;
    }

    [System.Serializable]
    public class MonthlyClass
    {
        public string ITEM_NAME_1;
        public int AMOUNT_1;
        public string ITEM_NAME_2;
        public int AMOUNT_2;
    }
}
