/*
 * Decides whether every critical data table loaded correctly, from a list of text entries of the
 * form name, then " _ ", then status. An entry makes CheckTable return false only when the text
 * after its last separator is exactly "False" and its name is in the critical set.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility {
    public class TableCheck : Singleton<TableCheck>
    {
        private const string StatusSeparator = " _ ";
        private const string FalseStatus = "False";

        /// <summary>
        /// 影響開場 / 大廳正常運作的必要資料表。
        /// 解析結果為 False 的必要表會讓 <c>CheckTable()</c> 回傳 false。
        /// </summary>
        private static readonly HashSet<string> CriticalTables = new HashSet<string>
        {
            "Skills", "Skill",
            "Characters", "Character",
            "Items", "Item",
            "Prizes", "Prize",
            "Stores", "Store",
            "Buffs", "Buff",
        };

        public List<string> CheckTableList = new List<string>();

        /// <summary>判斷表名稱是否為開場 / 大廳正常運作的必要表。</summary>
        public static bool IsCriticalTable(string tableName)
        {
            return !string.IsNullOrEmpty(tableName) && CriticalTables.Contains(tableName);
        }

        /// <summary>
        /// 判斷開場 / 大廳正常運作所需的資料表是否齊全正常。
        /// 非必要資料表 (<c>IsCriticalTable</c> 為 false) 的錯誤不會影響此回傳值。
        /// </summary>
        public bool CheckTable()
        {
            bool allPass = true;
            foreach (string entry in CheckTableList)
            {
                if (string.IsNullOrEmpty(entry)) continue;

                // 取最後一個狀態分隔符之後的部分作為判斷依據。
                int idx = entry.LastIndexOf(StatusSeparator, System.StringComparison.Ordinal);
                if (idx < 0) continue;  // 沒有狀態分隔符的條目不當成錯誤
                // Example: for "Skills _ False", idx is 6 and the status is "False", so the check
                // goes on to the name; "Skills _ false" passes because the comparison is exact.
                if (entry.Substring(idx + StatusSeparator.Length) != FalseStatus) continue;  // 非 'False' 值保持通過

                // When an entry has several separators, the name keeps the earlier ones: "Item _ A
                // _ False" yields "Item _ A", which is not critical.
                string tableName = entry.Substring(0, idx);
                if (IsCriticalTable(tableName))
                    allPass = false;
            }
            return allPass;
        }

        public void ResetTableCheck()
        {
            // A new list is assigned instead of clearing the old one, so any caller still holding
            // the old list keeps its entries.
            CheckTableList = new List<string>();
        }
    }
}
