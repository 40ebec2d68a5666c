/*
 * Loads skin rows from a JSON table string and looks them up by skin ID alone or by character and
 * skin ID together. SaveData must run first. It skips entries with no Setting and overwrites both
 * indexes on duplicates, so the last row loaded wins. The public lookups take IDs as strings and
 * parse them, returning null when parsing fails or nothing matches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Utility.Singleton;

namespace Utility
{
    public class SkinTable : Singleton<SkinTable>
    {
        /// <summary>
        /// Keyed by SKIN_ID alone, so two characters sharing a SKIN_ID resolve to whichever row
        /// loaded last. The composite index tells such rows apart.
        /// </summary>
        private Dictionary<int, SkinClass> _skinDictByID;
        private Dictionary<string, SkinClass> _skinDictByCharacterAndSkinID;
        private List<SkinClass> _allSkins;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("Skin _ False");
                return;
            }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Skin _ True");

            var skinList = TableJson.DeserializeList<SkinParse>(data, "Skin");

            int perSize = skinList.Count;
            _allSkins = new List<SkinClass>(perSize);
            _skinDictByID = new Dictionary<int, SkinClass>(perSize);
            _skinDictByCharacterAndSkinID = new Dictionary<string, SkinClass>(perSize);

            foreach (SkinParse skinParse in skinList)
            {
                if (skinParse?.Setting == null) continue;

                var skin = skinParse.Setting;
                _allSkins.Add(skin);

                // 建立造型 ID 索引（整數鍵）
                _skinDictByID[skin.SKIN_ID] = skin;

                // 建立 `角色ID-造型ID` 的複合鍵索引
                string compositeKey = GetCompositeKey(skin.CHARACTER_ID, skin.SKIN_ID);
                _skinDictByCharacterAndSkinID[compositeKey] = skin;
            }
        }

        // 生成 `角色ID-造型ID` 的複合鍵值
        private string GetCompositeKey(int characterID, int skinID)
        {
            // Character 1 with skin 1001 gives "1_1001".
            return $"{characterID}_{skinID}";
        }

        public int FindCharacterIDBySkinID(string skinID)
        {
            SkinClass skinClass = FindDataByID(skinID);
            // A result of 0 covers a missing row, an unparsable ID and a row whose CHARACTER_ID
            // really is 0, so callers cannot tell these apart.
            return skinClass?.CHARACTER_ID ?? 0; // 如果找不到，返回 0
        }

        public SkinClass FindDataByID(string skinID)
        {
            // Parsing happens first, so a non-numeric ID returns null without touching the index.
            if (int.TryParse(skinID, out int key) && _skinDictByID != null && _skinDictByID.TryGetValue(key, out SkinClass skin))
            {
                return skin;
            }
            return null; // 如果找不到或格式錯誤，返回 null
        }

        public SkinClass FindDataByCharacterID(string characterID, string skinID)
        {
            // 嘗試將 ID 轉換為 int，若失敗則直接返回 null
            if (int.TryParse(characterID, out int charID) && int.TryParse(skinID, out int skinIDInt))
            {
                string compositeKey = GetCompositeKey(charID, skinIDInt);
                if (_skinDictByCharacterAndSkinID != null && _skinDictByCharacterAndSkinID.TryGetValue(compositeKey, out SkinClass skin))
                {
                    return skin;
                }
            }
            return null; // 返回 null 表示未找到或 ID 格式錯誤
        }

        public List<SkinClass> GetAllSkins()
        {
            // Returns the stored list in load order, or a new empty list before SaveData has
            // loaded data.
            return _allSkins ?? new List<SkinClass>();
        }
    }

    [System.Serializable]
    public class SkinParse
    {
        public SkinClass Setting;
    }

    [System.Serializable]
    public class SkinClass
    {
        public int CHARACTER_ID;               // 角色ID
        public int SKIN_ID;                    // 造型ID(角色-武器ID ex:1-1001)
        public int SKIN_LANGUAGE_ID;           // 語音ID (目前不用)
        public string NAVIGATION_INTERFACE;    // 跳轉介面
        /// <summary>
        /// This field is read through EmptyAsZeroIntConverter instead of the default integer
        /// conversion.
        /// </summary>
        [JsonConverter(typeof(EmptyAsZeroIntConverter))]
        public int SOURCE_TIP_ID;              // 來源提示
        public string SOUND_WIN;               // 音效_世界
        public string SOUND_LOSE;              // 音效_菜單
    }
}
