/*
 * Loads the account level table from JSON text and answers lookups on it. SaveData must run first:
 * it records success or failure in TableCheck, deserializes the "AccountUpLv" list and rebuilds a
 * list in source order, an ID dictionary and the highest ID. FindDataByID and IsMaxLevel read the
 * dictionary and that maximum, while FindEnableSystemScore and FindScoreIcon scan the list.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class AccountUpLvTable : Singleton.Singleton<AccountUpLvTable>
    {
        // 等級資料字典 Key: 等級, Value: 對應資料
        private Dictionary<int, AccountUpLvParse> _accountLevelDict;
        // 查詢快取：避免每次呼叫 AccountUpLvParses 都複製一份 List
        private List<AccountUpLvParse> _allLevels;
        // 記錄最大等級 O(1) 查詢
        private int _maxLevel;

        // 詢問表格設定
        public List<AccountUpLvParse> AccountUpLvParses => _allLevels;

        public void SaveData(string data)
        {
            // Null or empty input only records the failure entry and returns, so previously loaded
            // data stays in place.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("AccountUpLv _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("AccountUpLv _ True");

            var root = TableJson.DeserializeList<AccountUpLvParse>(data, "AccountUpLv");

            int count = root.Count;
            // The collections are replaced rather than cleared, so a second load discards the old
            // table; a duplicated ID keeps both rows in the list but only the later one in the
            // dictionary.
            _allLevels = new List<AccountUpLvParse>(count);
            _accountLevelDict = new Dictionary<int, AccountUpLvParse>(count);
            _maxLevel = 0;

            foreach (var d in root)
            {
                _allLevels.Add(d);
                _accountLevelDict[d.ID] = d;
                // _maxLevel starts at 0, so an empty table, or one whose IDs are all zero or
                // negative, leaves it at 0.
                if (d.ID > _maxLevel) _maxLevel = d.ID;
            }
        }

        /// <summary>
        /// 獲取資料
        /// </summary>
        public AccountUpLvParse FindDataByID(int id)
        {
            if (_accountLevelDict != null && _accountLevelDict.TryGetValue(id, out var result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// 判斷是否已達最大等級 O(1)
        /// </summary>
        public bool IsMaxLevel(int level) => level == _maxLevel;

        /// <summary>
        /// 根據系統，尋找已啟用該資訊的分數
        /// </summary>
        public AccountUpLvSet FindEnableSystemScore(string target)
        {
            AccountUpLvSet result = null;

            // Returns the Setting of the first row, in list order, whose ENABLE_SYSTEM contains
            // target, or null if no row matches.
            foreach (var entry in _allLevels)
            {
                if (entry.Setting.ENABLE_SYSTEM.Contains(target))
                {
                    result = entry.Setting;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// 依分數從等級表中找出對應的 ScoreIcon：
        /// 找到「SCORE_SUM <= score 中最大者」對應的 SCORE_ICON，無對應條件時回傳空字串
        /// </summary>
        public string FindScoreIcon(int score)
        {
            if (_allLevels == null || _allLevels.Count == 0) return "";

            AccountUpLvParse best = null;
            foreach (var entry in _allLevels)
            {
                // Keeps the row with the largest SCORE_SUM that does not exceed score, and ties
                // keep the earlier row. For example, sums 0, 100 and 300 with a score of 250 pick
                // the icon of the 100 row.
                if (entry.Setting.SCORE_SUM <= score)
                {
                    if (best == null || entry.Setting.SCORE_SUM > best.Setting.SCORE_SUM)
                    {
                        best = entry;
                    }
                }
            }

            return best == null ? "" : best.Setting.SCORE_ICON;
        }
    }

    [Serializable]
    public class AccountUpLvParse
    {
        public int ID;
        public AccountUpLvSet Setting;
    }

    [Serializable]
    public class AccountUpLvSet
    {
        public List<string> ENABLE_SYSTEM;
        public int SCORE_LV;
        public int SCORE_SUM;
        public int PRIZE_ID;
        public string SCORE_ICON;
    }
}
