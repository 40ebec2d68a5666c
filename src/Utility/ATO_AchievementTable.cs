/*
 * Loads the achievement table from JSON text into a list in display order. SaveData records
 * success or failure in TableCheck, deserializes the "Achievement" list, keeps each row's Setting
 * and sorts the result by ACHIEVEMENT_SORT_ORDER. GetAllData returns that list, or a new empty
 * list if nothing has been loaded.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class AchievementTable : Singleton.Singleton<AchievementTable>
    {
        // 成就資料列表
        private List<AchievementClass> _allAchievements;

        #region 解析用資料遂行

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Achievement _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Achievement _ True");

            var root = TableJson.DeserializeList<AchievementParse>(data, "Achievement");
            var count = root.Count;
            _allAchievements = new List<AchievementClass>(count);

            // 取出所有成就设定资料
            foreach (var parse in root)
            {
                // Rows that are null or have no Setting are skipped, so the list can be shorter
                // than the parsed count.
                if (parse?.Setting != null)
                {
                    _allAchievements.Add(parse.Setting);
                }
            }

            // 依据成就顺序更新列表
            _allAchievements.Sort((a, b) => a.ACHIEVEMENT_SORT_ORDER.CompareTo(b.ACHIEVEMENT_SORT_ORDER));
        }

        // 获取所有成就资料（排序后的清单）
        public List<AchievementClass> GetAllData()
        {
            // Returns the stored list itself, so changes a caller makes show up in later calls.
            return _allAchievements ?? new List<AchievementClass>();
        }

        #endregion
    }

    // 解析用资料类别
    [System.Serializable]
    public class AchievementParse
    {
        public int ID;
        public int Level;
        public AchievementClass Setting;
    }

    // 实际使用的资料类别
    [System.Serializable]
    public class AchievementClass
    {
        // 成就ID
        public int ACHIEVEMENT_ID;

        // 达成数量
        public List<int> ACHIEVED_QUANTITY;

        // 成就显示顺序，数字越小越优先
        public int ACHIEVEMENT_SORT_ORDER;

        // 达成条件
        public string CONDITION;

        // 名称
        public int NANE_ID;

        // 连桥介面
        public string NAVIGATION_INTERFACE;

        public int QUANTITY;

        // 奖励ID
        public string REWARD_ID;

        // 是否为触发成就
        public int TRIGGER_ACHIEVEMENT;
    }
}
