/*
 * Loads per-character version defaults, where each parsed Setting wraps a CHARACTER_VER list. It
 * flattens them into one list plus a map by character ID. GetDefaultVictoryPose combines this
 * table with ItemTable. It first tries the item named in DEFAULT_VICTORY_POSE, and otherwise falls
 * back to the character's default victory pose.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;
namespace Utility {
    public class CharactersVersionTable : Singleton<CharactersVersionTable>
{
    private Dictionary<int, CharactersVersionClass> _dictByID;
    private List<CharactersVersionClass> _all;

    public void SaveData(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            Singleton<TableCheck>.Inst.CheckTableList.Add("CharactersVersion _ False");
            return;
        }

        Singleton<TableCheck>.Inst.CheckTableList.Add("CharactersVersion _ True");
        List<CharactersVersionParse> parseList = TableJson.DeserializeList<CharactersVersionParse>(data, "CharactersVersion");

        _all = new List<CharactersVersionClass>();
        _dictByID = new Dictionary<int, CharactersVersionClass>();

        foreach (var record in parseList)
        {
            // A null wrapper, Setting or CHARACTER_VER list skips the record; an empty list adds
            // nothing.
            if (record?.Setting?.CHARACTER_VER == null) continue;

            // 一個 setting 可包覆多筆角色版本資料
            foreach (var charVer in record.Setting.CHARACTER_VER)
            {
                _all.Add(charVer);
                // When the same CHARACTERS_ID appears in several records, the later one wins in
                // the map while all of them stay in _all.
                _dictByID[charVer.CHARACTERS_ID] = charVer;
            }
        }
    }

    public List<CharactersVersionClass> GetAll() => _all;

    public CharactersVersionClass FindByID(int id)
    {
        return _dictByID != null && _dictByID.TryGetValue(id, out CharactersVersionClass result)
            ? result
            : null;
    }

    /// <summary>
    /// 依角色取得預設的勝利姿勢道具（DEFAULT_VICTORY_POSE 對應道具名稱）。
    /// 未填或不符時，回落到該角色勝利姿勢中的預設款。
    /// </summary>
    public ItemClass GetDefaultVictoryPose(int characterID)
    {
        CharactersVersionClass characterVersion = FindByID(characterID);

        if (characterVersion != null && !string.IsNullOrEmpty(characterVersion.DEFAULT_VICTORY_POSE))
        {
            ItemClass specifiedPose =
                Singleton<ItemTable>.Inst.FindDataByName(characterVersion.DEFAULT_VICTORY_POSE);

            // The named item is used only if it is a victory pose and its TARGET_ID belongs to the
            // requested character. A name that points at another character's pose falls through to
            // the fallback.
            if (specifiedPose != null && specifiedPose.PRIZE_TYPE == "VictoryPoseID" &&
                ItemTable.GetVictoryPoseCharacterID(specifiedPose.TARGET_ID) == characterID)
            {
                return specifiedPose;
            }
        }

        // 回落：該角色勝利姿勢中的預設款
        return Singleton<ItemTable>.Inst.FindVictoryPoses(characterID)
            .Find(x => ItemTable.IsDefaultVictoryPoseTarget(x.TARGET_ID));
    }
}


    [Serializable]
    public class CharactersVersionParse
    {
        public CharactersVersionSetting Setting;
    }

    [Serializable]
    public class CharactersVersionSetting
    {
        public List<CharactersVersionClass> CHARACTER_VER;
    }

    [Serializable]
    public class CharactersVersionClass
    {
        public int CHARACTERS_ID;
        public bool DEFAULT;
        public List<int> DEFAULT_ICON_IDS;
        public List<int> DEFAULT_SKIN_IDS;
        public List<int> DEFAULT_SKILL_IDS;
        public int PRIZE_ID;
        public List<string> DEFAULT_EMOJI;
        /// <summary>
        /// Lets the field accept either a plain string or an array of strings. The empty
        /// initializer stays when the JSON omits the field.
        /// </summary>
        [JsonConverter(typeof(FirstStringConverter))]
        public string DEFAULT_VICTORY_POSE = "";
    }
    } // namespace Utility
