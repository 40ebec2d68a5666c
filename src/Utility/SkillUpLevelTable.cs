/*
 * Loads skill upgrade cost rows keyed by an SSR string and a RANK. It answers per-level cost,
 * total remaining currency and max-level checks. SaveData must run first. It skips entries without
 * a Setting and stores each row in a load-order list and in one dictionary, where a repeated SSR
 * and RANK pair keeps the last row. Each row's DATA list is indexed by level in the lookups.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    public class SkillUpLevelTable : Singleton<SkillUpLevelTable>
    {
        private Dictionary<string, SkillUpLevelClass> _skillUpLevelDict;
        private List<SkillUpLevelClass> _allSkillUpLevels;

        /// <summary>
        /// FindDataByID gives no cost entry for a requested level equal to this value. IsMax
        /// instead compares against each row's own MAX field.
        /// </summary>
        private const int MAX_SKILL_LEVEL = 10;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("SkillUpLevel _ False");
                return;
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("SkillUpLevel _ True");

            var skillUpLevelList = TableJson.DeserializeList<SkillUpLevelParse>(data, "SkillUpLevel");

            int perSize = skillUpLevelList.Count;
            _allSkillUpLevels = new List<SkillUpLevelClass>(perSize);
            _skillUpLevelDict = new Dictionary<string, SkillUpLevelClass>(perSize);

            foreach (SkillUpLevelParse skillUpLevelParse in skillUpLevelList)
            {
                if (skillUpLevelParse?.Setting == null) continue;

                var skillUpLevel = skillUpLevelParse.Setting;
                _allSkillUpLevels.Add(skillUpLevel);

                // 使用 SSR + Rank 作為 key
                string key = GetSkillUpLevelKey(skillUpLevel.SSR, skillUpLevel.RANK);
                _skillUpLevelDict[key] = skillUpLevel;
            }
        }

        // 生成複合鍵值
        private string GetSkillUpLevelKey(string ssr, int rank)
        {
            // For ssr "SSR" and rank 2 the key is "SSR_2"; every lookup builds its key the same
            // way.
            return $"{ssr}_{rank}";
        }

        // 根據 SSR、Rank 和 Level 取得數據
        public SkillUpLevelData FindDataByID(string ssr, int rank, int level)
        {
            // At level 10 there is no next upgrade, so null is returned before any lookup.
            if (level == MAX_SKILL_LEVEL)
            {
                return null;
            }

            string key = GetSkillUpLevelKey(ssr, rank);
            if (_skillUpLevelDict != null && _skillUpLevelDict.TryGetValue(key, out SkillUpLevelClass skillUpLevel))
            {
                // 如果是 10 級，則 DATA 中存放的位置是 9，因為 10 顯示時其實是要 +1 的動作
                int dataIndex = level == MAX_SKILL_LEVEL ? level - 1 : level;
                // Levels out of range, whether negative or at or past DATA.Count, return null
                // instead of throwing.
                if (dataIndex >= 0 && dataIndex < skillUpLevel.DATA.Count)
                {
                    return skillUpLevel.DATA[dataIndex];
                }
            }

            return null;
        }

        // 回傳升至滿等的總代幣
        public int FindTotalCurrency(string ssr, int rank, int level)
        {
            int result = 0;
            var key = GetSkillUpLevelKey(ssr, rank);
            if (_skillUpLevelDict != null && _skillUpLevelDict.TryGetValue(key, out SkillUpLevelClass skillUpLevel))
            {
                for (int i = 0; i < skillUpLevel.DATA.Count; i++)
                {
                    // Sums DATA[level] through to the end. For level 3 with ten entries, indices 3
                    // to 9 add seven SKILL_CURRENCY values. Level 0 sums them all, and a level at
                    // or past DATA.Count gives 0.
                    if (i > level - 1)
                    {
                        result += skillUpLevel.DATA[i].SKILL_CURRENCY;
                    }
                }
            }
            return result;
        }

        // 判斷是否達等級上限
        public bool IsMax(string ssr, int rank, int level)
        {
            string key = GetSkillUpLevelKey(ssr, rank);
            // Returns false when the row is missing, so an unknown SSR and rank never counts as
            // maxed.
            return _skillUpLevelDict != null && _skillUpLevelDict.TryGetValue(key, out SkillUpLevelClass skillUpLevel)
                && skillUpLevel.MAX == level;
        }

        // 取得所有資料
        public List<SkillUpLevelClass> GetAllSkillUpLevels()
        {
            // Returns the stored list itself, or a new empty list before SaveData has loaded data.
            return _allSkillUpLevels ?? new List<SkillUpLevelClass>();
        }
    }

    [System.Serializable]
    public class SkillUpLevelParse
    {
        public SkillUpLevelClass Setting;
    }

    [System.Serializable]
    public class SkillUpLevelClass
    {
        public List<SkillUpLevelData> DATA;   // 各級別的限制資料
        public int MAX;                       // 最大等級
        public int RANK;                     
        public string SSR;                   
        public int CHARACTER_EXP;            // 角色經驗
    }

    [System.Serializable]
    public class SkillUpLevelData
    {
        public int GOLD;               // 升級所需金幣數量
        public int SKILL_CURRENCY;     // 升級所需技能代幣數量
    }
}
