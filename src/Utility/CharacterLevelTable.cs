/*
 * Loads the character level table from JSON and indexes it three ways: by a combined
 * character-and-level key, by character ID as a list sorted by level, and by character ID to its
 * level cap. SaveData must run before any lookup. Until then the indexes are null, and every
 * finder returns null, an empty list or 0. FindDataByIDAndEXP walks the sorted list for one
 * character through ResolveCurrentAndNextLevel. It pairs the level an experience total has reached
 * with the level after it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;
namespace Utility {
    public class CharacterLevelTable : Singleton<CharacterLevelTable>
{
    /// <summary>
    /// Keyed by GetLevelKey, so character 12 at level 3 is stored under "12_3". A repeated pair
    /// overwrites the earlier row here, but both rows stay in the other collections.
    /// </summary>
    private Dictionary<string, CharacterLevelClass> _levelDictByIDLevel;
    private Dictionary<int, List<CharacterLevelClass>> _levelListByID;
    private Dictionary<int, int> _maxLevelByID;
    private List<CharacterLevelClass> _allLevels;

    public void SaveData(string data)
    {
        // Empty input records a false check entry and leaves any previously built indexes in
        // place.
        if (string.IsNullOrEmpty(data))
        {
            Singleton<TableCheck>.Inst.CheckTableList.Add("CharacterLevel _ False");
            return;
        }

        // The true entry is recorded before parsing, so it is present even when no row survives
        // the null filter below.
        Singleton<TableCheck>.Inst.CheckTableList.Add("CharacterLevel _ True");
        List<CharacterLevelParse> parseList = TableJson.DeserializeList<CharacterLevelParse>(data, "CharacterLevel");

        int estimatedCount = parseList.Count;
        _allLevels = new List<CharacterLevelClass>(estimatedCount);
        _levelDictByIDLevel = new Dictionary<string, CharacterLevelClass>(estimatedCount);
        _levelListByID = new Dictionary<int, List<CharacterLevelClass>>();
        _maxLevelByID = new Dictionary<int, int>();

        foreach (var record in parseList)
        {
            // Rows whose wrapper or Setting is null are skipped and appear in no index.
            if (record?.Setting == null) continue;

            var levelClass = record.Setting;
            _allLevels.Add(levelClass);

            string key = GetLevelKey(levelClass.CHARACTERS_ID, levelClass.LEVEL);
            _levelDictByIDLevel[key] = levelClass;

            // 依角色 ID 分組
            if (!_levelListByID.ContainsKey(levelClass.CHARACTERS_ID))
            {
                _levelListByID[levelClass.CHARACTERS_ID] = new List<CharacterLevelClass>();
            }
            _levelListByID[levelClass.CHARACTERS_ID].Add(levelClass);

            // 取得最大等級的資料
            if (levelClass.EXP == -1 && levelClass.GOLDCOIN == -1)
            {
                // A row with both EXP and GOLDCOIN set to -1 marks the cap. If a character has
                // several such rows, the last one in parse order wins, because this runs before
                // sorting.
                _maxLevelByID[levelClass.CHARACTERS_ID] = levelClass.LEVEL;
            }
        }

        // 對每個角色的等級列表按等級排序
        foreach (var kvp in _levelListByID)
        {
            // Sorting by LEVEL gives ascending level order whatever the input order was.
            // ResolveCurrentAndNextLevel relies on this when it scans thresholds from the lowest
            // level up.
            kvp.Value.Sort((a, b) => a.LEVEL.CompareTo(b.LEVEL));
        }
    }

    private string GetLevelKey(int id, int level) => $"{id}_{level}";

    /// <summary>
    /// 依角色 ID 和等級取得等級資料
    /// </summary>
    public CharacterLevelClass FindDataByID(int id, int level)
    {
        string key = GetLevelKey(id, level);
        return _levelDictByIDLevel != null && _levelDictByIDLevel.TryGetValue(key, out CharacterLevelClass result)
            ? result
            : null;
    }

    /// <summary>
    /// 根據角色 ID 和經驗值取得當前等級和下一個等級的資料
    /// 返回 List<CharacterLevelClass>，[0] 為當前等級資料，[1] 為下一級資料（若已滿級為 null）
    /// </summary>
    public List<CharacterLevelClass> FindDataByIDAndEXP(int id, int exp)
    {
        // An unknown ID or an unloaded table yields a fresh empty list rather than null.
        if (_levelListByID == null || !_levelListByID.TryGetValue(id, out List<CharacterLevelClass> characterLevels))
        {
            return new List<CharacterLevelClass>();
        }

        ResolveCurrentAndNextLevel(characterLevels, exp,
            out CharacterLevelClass currentLevel, out CharacterLevelClass nextLevel);

        if (currentLevel == null && nextLevel == null)
        {
            return new List<CharacterLevelClass>();
        }

        // 返回 [當前等級, 下一等級]
        var result = new List<CharacterLevelClass>();
        // A non-empty result always has two entries, and index 1 is null once the current level is
        // the last row.
        result.Add(currentLevel);
        result.Add(nextLevel);
        return result;
    }

    /// <summary>
    /// 第一個 exp 達標的等級即為當前等級，其下一個即為升級目標；
    /// 若第一個就未達標則為角色初始等級；全部達標視為滿級。
    /// 等級表可能最後一段經驗值相同(已滿級)，故逐筆比較而非回傳相鄰兩筆固定組合。
    /// </summary>
    private void ResolveCurrentAndNextLevel(List<CharacterLevelClass> characterLevels, int exp,
        out CharacterLevelClass currentLevel, out CharacterLevelClass nextLevel)
    {
        currentLevel = null;
        nextLevel = null;

        // Scanning stops at the first threshold not reached, so the current level is the last
        // consecutive row whose EXP is met. Example with EXP 0, 100, 250 and exp 150: rows 0 and 1
        // match and row 2 breaks, so current is the second row and next is the third.
        for (int i = 0; i < characterLevels.Count; i++)
        {
            if (exp >= characterLevels[i].EXP)
            {
                currentLevel = characterLevels[i];
                nextLevel = i + 1 < characterLevels.Count ? characterLevels[i + 1] : null;
            }
            else if (currentLevel == null && i == 0)
            {
                // exp 小於最低門檻，視為起始等級
                currentLevel = characterLevels[0];
                nextLevel = characterLevels.Count > 1 ? characterLevels[1] : null;
                break;
            }
            else
            {
                break;
            }
        }

        // 若沒有任何等級可以滿足，返回最後一個等級
        if (currentLevel == null && characterLevels.Count > 0)
        {
            currentLevel = characterLevels[characterLevels.Count - 1];
        }
    }

    /// <summary>
    /// 取得角色的所有等級資料
    /// </summary>
    public List<CharacterLevelClass> FindAllDataByID(int id)
    {
        return _levelListByID != null && _levelListByID.TryGetValue(id, out List<CharacterLevelClass> result)
            ? result
            : new List<CharacterLevelClass>();
    }

    /// <summary>
    /// 取得角色的最大等級
    /// </summary>
    public int FindMaxLevel(int id)
    {
        // Returns 0 when the character has no row flagged as the cap.
        return (_maxLevelByID != null && _maxLevelByID.TryGetValue(id, out int maxLevel)) ? maxLevel : 0;
    }
}

    [Serializable]
    public class CharacterLevelParse
    {
        public CharacterLevelClass Setting;
    }

    [Serializable]
    public class CharacterLevelClass
    {
        public int CHARACTERS_ID;
        public int ATTACK;
        public int EXP;
        public int HP;
        public int HEALING;
        public int LEVEL;
        public int GOLDCOIN;
        public List<int> CHARACTERS_PASSIVE;
    }
    } // namespace Utility
