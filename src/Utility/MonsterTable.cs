/*
 * Parses monster rows from JSON into a list and a dictionary keyed by MONSTER_ID, and looks
 * monsters up by ID. On null or empty input SaveData records False and leaves earlier data in
 * place. The file also declares data shapes for critical hit values and for leveled skill lists
 * with dialogue.
 */
using System.Collections.Generic;

namespace Utility
{
    public class MonsterTable : Singleton.Singleton<MonsterTable>
    {
        private Dictionary<int, MonsterClass> _monsterDict;
        private List<MonsterClass> _allMonsters;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Monster _ False");
                return;
            }
            Singleton.Singleton<TableCheck>.Inst.CheckTableList.Add("Monster _ True");

            List<MonsterParse> list = TableJson.DeserializeList<MonsterParse>(data, "Monster");
            int estimatedCount = list.Count;
            _allMonsters = new List<MonsterClass>(estimatedCount);
            _monsterDict = new Dictionary<int, MonsterClass>(estimatedCount);

            foreach (MonsterParse item in list)
            {
                if (item?.Setting != null)
                {
                    MonsterClass entry = item.Setting;
                    _allMonsters.Add(entry);
                    // With a duplicate MONSTER_ID, the dictionary keeps the last row while the
                    // list keeps both.
                    _monsterDict[entry.MONSTER_ID] = entry;
                }
            }
        }

        public MonsterClass FindDataByID(int id)
        {
            // Returns null before the first successful load or for an unknown ID.
            if (_monsterDict != null && _monsterDict.TryGetValue(id, out MonsterClass data))
                return data;
            return null;
        }
    }

    [System.Serializable]
    public class MonsterParse
    {
        /// <summary>
        /// This wrapper has no ID field, so monsters are keyed only by MONSTER_ID from the setting.
        /// </summary>
        public MonsterClass Setting;
    }

    [System.Serializable]
    public class MonsterClass
    {
        public int MONSTER_ID;
        public string MONSTER_NAME;
        public int SKIN_ID;
        public int MONSTER_HP;
        public int MONSTER_ATTACK;
        public int MONSTER_HEAL;
        /// <summary>
        /// These list fields have no initializer, so they stay null when the JSON leaves them out.
        /// </summary>
        public List<int> MONSTER_BASE_VALUE_RATE;
        public List<int> MONSTER_SKILLS_LV;
        public List<int>MONSTER_SKILLS;
        public List<int> MONSTER_PASSIVE;
        public string MONSTER_CARD;
    }

    [System.Serializable]
    public class MonsterCriticalClass
    {
        public int DAMAGE;
        public int PROBABILITY;
    }

    [System.Serializable]
    public class MonsterSkillClass
    {
        public int LEVEL;
        public List<MonsterSkillClassInfo> SKILLS;
    }

    [System.Serializable]
    public class MonsterSkillClassInfo
    {
        public string DIALOGUE;
        public int ID;
    }
}
