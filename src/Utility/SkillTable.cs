/*
 * Loads skill rows from a JSON table string and answers lookups on them. SaveData must run first.
 * It deserializes the rows, skips entries with no Setting, and fills four collections in one pass:
 * a load-order list, a first-wins index by SKILL_ID, a last-wins index by an id_level string key,
 * and a per-ID list of every row. Each Find method reads only those collections and returns null
 * or an empty list when SaveData has not run or nothing matches. The constant classes at the end
 * name int and string codes, and two of them add alias constants that share the same values.
 */
using System.Collections.Generic;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class SkillTable : Singleton<SkillTable>
    {
        /// <summary>
        /// Holds the first record loaded for each SKILL_ID. Later rows with the same ID, such as
        /// other levels, never replace it.
        /// </summary>
        private Dictionary<int, SkillClass> _skillDictByID;
        /// <summary>
        /// Keyed through GetSkillKey, so a repeated id and level pair keeps the last row loaded.
        /// </summary>
        private Dictionary<string, SkillClass> _skillDictByIDLevel;
        /// <summary>
        /// Holds every row for a SKILL_ID in load order; nothing here sorts the rows by
        /// SKILL_LEVEL.
        /// </summary>
        private Dictionary<int, List<SkillClass>> _skillListByID;
        private List<SkillClass> _allSkills;

        public void SaveData(string data)
        {
            // Empty input records a False marker with TableCheck and returns before the
            // collections are rebuilt. An earlier load therefore stays in place, and on a first
            // call the collections stay null.
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("Skill _ False");
                return;
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Skill _ True");

            var skillList = TableJson.DeserializeList<SkillParse>(data, "Skill");

            int perSize = skillList.Count;
            _allSkills = new List<SkillClass>(perSize);
            _skillDictByID = new Dictionary<int, SkillClass>(perSize);
            _skillDictByIDLevel = new Dictionary<string, SkillClass>(perSize);
            // perSize / 5 is only an initial capacity, and the dictionary grows as needed. With
            // fewer than five rows it simply starts at zero.
            _skillListByID = new Dictionary<int, List<SkillClass>>(perSize / 5);

            foreach (SkillParse skillParse in skillList)
            {
                // Rows without a Setting are skipped, so every collection holds only non-null
                // SkillClass objects.
                if (skillParse?.Setting == null) continue;

                var skill = skillParse.Setting;
                _allSkills.Add(skill);

                // 建立技能 ID 索引
                if (!_skillDictByID.ContainsKey(skill.SKILL_ID))
                {
                    _skillDictByID[skill.SKILL_ID] = skill;
                }

                // 建立技能 ID + 等級 索引
                string key = GetSkillKey(skill.SKILL_ID, skill.SKILL_LEVEL);
                _skillDictByIDLevel[key] = skill;

                // 建立技能 ID 和技能列表的索引
                if (!_skillListByID.ContainsKey(skill.SKILL_ID))
                {
                    _skillListByID[skill.SKILL_ID] = new List<SkillClass>();
                }

                _skillListByID[skill.SKILL_ID].Add(skill);
            }
        }

        //生成複合鍵值
        private string GetSkillKey(int id, int level)
        {
            // For id 1001 and level 3 this yields "1001_3". SaveData and both level lookups build
            // their keys here, so stored keys and lookup keys match.
            return $"{id}_{level}";
        }

        public SkillClass FindDataByID(int id)
        {
            if (_skillDictByID != null && _skillDictByID.TryGetValue(id, out SkillClass skill))
            {
                return skill;
            }

            return null;
        }

        public string FindMarkByIDLevel(int id, int level)
        {
            var key = GetSkillKey(id, level);
            if (_skillDictByIDLevel != null && _skillDictByIDLevel.TryGetValue(key, out SkillClass skill))
            {
                // A found row whose MARK is null also returns null, so callers cannot tell it
                // apart from a missing row.
                return skill.MARK;
            }

            return null;
        }

        //依ID+等級 取得技能資料 O(1)
        public SkillClass FindDataByIDLevel(int id, int level)
        {
            var key = GetSkillKey(id, level);
            if (_skillDictByIDLevel != null && _skillDictByIDLevel.TryGetValue(key, out SkillClass skill))
            {
                return skill;
            }

            return null;
        }

        //取得所有等級技能
        public List<SkillClass> FindDataByIDs(int id)
        {
            // Returns the list stored in the index itself, so a caller that adds or removes
            // entries changes later results. An unknown ID gets a new empty list that is not
            // stored.
            if (_skillListByID != null && _skillListByID.TryGetValue(id, out List<SkillClass> skillList))
            {
                return skillList;
            }

            return new List<SkillClass>();
        }

        /// <summary>取得角色可拋設的技能（每個 skill ID 只保留一筆，優先取 config 中存在的等級資料；無則用原始資料）</summary>
        public List<SkillClass> FindDataByCharacter(int characterID)
        {
            var result = new List<SkillClass>();
            if (_allSkills == null) return result;

            // The result keeps the order in which each matching SKILL_ID first appears in load
            // order.
            var seenSkillIDs = new HashSet<int>();
            foreach (var raw in _allSkills)
            {
                if (raw == null || raw.CHARACTER_ID != characterID) continue;
                // HashSet.Add returns false for an ID already taken, so only the first row per
                // SKILL_ID for this character is used.
                if (!seenSkillIDs.Add(raw.SKILL_ID)) continue;

                // The ID index holds the first row loaded for this SKILL_ID across all characters,
                // and that row replaces raw. Raw is kept only when the lookup fails.
                result.Add(_skillDictByID != null && _skillDictByID.TryGetValue(raw.SKILL_ID, out SkillClass skill) ? skill : raw);
            }

            return result;
        }
    }

    [System.Serializable]
    public class SkillParse
    {
        public int ID;
        public int Level;
        public SkillClass Setting;
    }

    [System.Serializable]
    public class SkillClass
    {
        public int CHARACTER_ID;
        public int ANTI_BREAK_VALUE;
        public int BASE_VALUE;
        public int CAST_TIME;
        /// <summary>
        /// Collection fields start as empty lists at construction, so they stay non-null unless
        /// deserialization assigns null to them.
        /// </summary>
        public List<List<int>> CHANNELING_SKILL = new List<List<int>>();
        public List<int> ENEMY_ENERGY_FLUCTUATIONS = new List<int>();
        public string MARK;
        public int INTERRUPTION_VALUE;
        public string RARITY;
        public List<int> SELF_ENERGY_FLUCTUATIONS = new List<int>();
        public List<int> SPECIAL_EFFECT = new List<int>();
        public int SKILL_ID;
        public int SKILL_LEVEL;
        public List<List<string>>  BUFF_TIP = new List<List<string>>();
        public int SKILL_RANK;
        public int SKILL_TYPE;
        public int FLIGHT_DURATION;
        public int ART_FLIGHT;
        public int CHANNELING_FLIGHT;
        public int ART_CHANNELING;
    }

    /// <summary>
    /// Each alias constant has the same value as its original, so a switch cannot list both an
    /// original and its alias as separate case labels.
    /// </summary>
    public class SkillType
    {
        /// <summary>攻擊 10</summary>
        public const int Attack = 10;
        /// <summary>回復 20</summary>
        public const int Recover = 20;
        /// <summary>護盾 21</summary>
        public const int Shield = 21;
        /// <summary>背後升起 22</summary>
        public const int Raise_Shield = 22;
        /// <summary>正面突起 23</summary>
        public const int StandUp_Shield = 23;
        /// <summary>背後替換 24</summary>
        public const int Recover_SwitchShields = 24;
        // Other names the callers use for the same types.
        public const int AttackSingle = Attack;
        public const int MaxHpHeal = Recover;
        public const int ShieldSingle = Shield;
        public const int PartyAtkBuff = Raise_Shield;
        public const int FlightStandBuff = StandUp_Shield;
        public const int FlightWaveBuff = Recover_SwitchShields;
    }

    public class SkillSpecialEffect
    {
        /// <summary>施放不可中斷 1</summary>
        public const int Casting_Not_Interrupted = 1;
        /// <summary>反向施放不可中斷 2</summary>
        public const int Reverse_Casting_Not_Interrupted = 2;
        /// <summary>主動終止施放 3</summary>
        public const int Actively_Terminate_Casting = 3;
        /// <summary>反向施放獲得故障buff(減CD) 4</summary>
        public const int Reverse_Casting_Buff_OneTime = 4;
        /// <summary>免疫自身本回合新增的負面狀態 5</summary>
        public const int Immunity_Additional_NegativeBuffs = 5;
        /// <summary>免疫所有BUFF命中率效果 6</summary>
        public const int Immune_BuffHit_RateEffect = 6;
        /// <summary>無敵表演 7</summary>
        public const int Invincibility_Display = 7;
        /// <summary>SkillInfoView's name for 7: shown as a constant hit with no count, as CanvasStudentSkill shows 7.</summary>
        public const int FullHealthStandConstantHit = Invincibility_Display;
    }

    public class SkillRarity
    {
        /// <summary>R卡</summary>
        public const string R = "R";
        /// <summary>SR卡</summary>
        public const string SR = "SR";
        /// <summary>SSR卡</summary>
        public const string SSR = "SSR";
    }
}
