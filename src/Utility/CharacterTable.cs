/*
 * Loads the character table from JSON. It builds lookups from character ID, from each skin ID and
 * from each skill ID back to the owning character. SaveData must run first. Before that every
 * finder returns null or 0, and GetAllCharacters returns null. The skin and skill maps let callers
 * resolve an owned ID to a CHARACTERS_ID, with 0 when nothing owns it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;
namespace Utility {
    public class CharacterTable : Singleton<CharacterTable>
{
    private Dictionary<int, CharacterClass> _characterDictByID;
    private Dictionary<int, CharacterClass> _characterDictBySkinID;
    private Dictionary<int, CharacterClass> _characterDictBySkillID;
    private List<CharacterClass> _allCharacters;

    public void SaveData(string data)
    {
        // Empty input records a false check entry and keeps whatever the earlier load built.
        if (string.IsNullOrEmpty(data))
        {
            Singleton<TableCheck>.Inst.CheckTableList.Add("Character _ False");
            return;
        }

        Singleton<TableCheck>.Inst.CheckTableList.Add("Character _ True");
        List<CharacterParse> parseList = TableJson.DeserializeList<CharacterParse>(data, "Character");

        int estimatedCount = parseList.Count;
        _allCharacters = new List<CharacterClass>(estimatedCount);
        _characterDictByID = new Dictionary<int, CharacterClass>(estimatedCount);
        // The multipliers only set the initial capacity; the maps grow past it if characters own
        // more skins or skills.
        _characterDictBySkinID = new Dictionary<int, CharacterClass>(estimatedCount * 3);
        _characterDictBySkillID = new Dictionary<int, CharacterClass>(estimatedCount * 5);

        foreach (var record in parseList)
        {
            if (record?.Setting == null) continue;

            var character = record.Setting;
            _allCharacters.Add(character);
            // A repeated CHARACTERS_ID replaces the earlier entry here, while both rows remain in
            // _allCharacters.
            _characterDictByID[character.CHARACTERS_ID] = character;

            // 建立皮膚映射
            if (character.ENABLED != CharacterEnabled.Hide && character.CHARACTERS_SKINS != null)
            {
                foreach (int skinID in character.CHARACTERS_SKINS)
                {
                    // If two characters list the same skin ID, the later row in parse order owns
                    // it; the skill map below behaves the same way.
                    _characterDictBySkinID[skinID] = character;
                }
            }

            // 建立技能映射
            if (character.CHARACTERS_SKILLS != null)
            {
                foreach (int skillID in character.CHARACTERS_SKILLS)
                {
                    _characterDictBySkillID[skillID] = character;
                }
            }
        }
    }

    /// <summary>
    /// Returns the internal list, so changes a caller makes to it alter the table's contents.
    /// </summary>
    public List<CharacterClass> GetAllCharacters() => _allCharacters;

    public CharacterClass FindDataByID(int id)
    {
        return _characterDictByID != null && _characterDictByID.TryGetValue(id, out CharacterClass result)
            ? result
            : null;
    }

    public int FindSkinByID(int skinID)
    {
        return (_characterDictBySkinID != null && _characterDictBySkinID.TryGetValue(skinID, out CharacterClass character))
            ? character.CHARACTERS_ID
            : 0;
    }

    public int FindSkillByID(int skillID)
    {
        return (_characterDictBySkillID != null && _characterDictBySkillID.TryGetValue(skillID, out CharacterClass character))
            ? character.CHARACTERS_ID
            : 0;
    }

    /// <summary>
    /// Reads CHARACTERS_DAILY_EXPMAX straight from the row. An unknown ID also returns 0, the same
    /// value as a row that sets 0.
    /// </summary>
    public int ExpLimit(int id)
    {
        return (_characterDictByID != null && _characterDictByID.TryGetValue(id, out CharacterClass character))
            ? character.CHARACTERS_DAILY_EXPMAX
            : 0;
    }
}


    [Serializable]
    public class CharacterParse
    {
        public CharacterClass Setting;
    }

    [Serializable]
    public class CharacterClass
    {
        public int CHARACTERS_ID;
        public int CHARACTERS_NAME_ID;
        public List<int> TAG;
        public List<int> CHARACTERS_DEFAULT_SKILLS;
        public int PAGE_1_NAME;
        public List<int> CHARACTERS_SKILLS;
        public List<int> CHARACTERS_SKINS;
        public List<int> TRY_SKILL_1;
        public List<int> TRY_SKILL_2;
        public List<int> TRY_SKILL_3;
        public string TRY_NAME_1;
        public string TRY_NAME_2;
        public string TRY_NAME_3;
        public string ENABLED;
        public int CHARACTERS_DAILY_EXPMAX;
        public int LINKED_OBJECT;
        public List<int> GET_CHARACTER_CV_DESCRIPTION;

        public int Level;
        public int Score;
        public bool Have;
        public bool IsFavorites;
        public int Index;
    }

    public class CharacterEnabled
    {
        public const string Enable = "啟用";
        public const string Not_Enabled = "未啟用";
        public const string Hide = "隱藏";
    }
    } // namespace Utility
