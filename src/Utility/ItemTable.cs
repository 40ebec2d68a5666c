/*
 * Loads the item table and indexes it for lookups by ITEM_NAME and by a "PRIZE_TYPE|TARGET_ID"
 * key. During SaveData it also fills prebuilt lists of shared emojis, character emojis and victory
 * poses. ICON values lose a trailing .png as they are read, and GetSharedEmojiSpineKey relies on
 * this when it appends "_Spine". Static helpers parse TARGET_ID strings of the form "A-B". For
 * character emojis the part after '-' is a character ID. For victory poses the two parts are an
 * action number and a character ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class ItemTable : Singleton<ItemTable>
    {
        private Dictionary<string, ItemClass> _itemDictByName;      // 用名稱做 key（快取提高查找效能）
        private Dictionary<string, ItemClass> _itemDictByTypeID;    // 用 (type + "|" + id) 快速查找
        private List<ItemClass> _allItems;      // 存下所有資料

        private const char EMOJI_ID_SEPARATOR = '-';
        public const int SHARED_EMOJI_MAX_INDEX = 4;
        public const string SHARED_EMOJI_KEY = "Shared_Emoji";
        private const string SHARED_EMOJI_SPINE_SUFFIX = "_Spine";
        private const string ICON_FILE_EXTENSION = ".png";
        private const int DEFAULT_VICTORY_POSE_SUFFIX = 1;

        /// <summary>
        /// Only the prize type and target ID are set, and Setting is null; the pair has the (type,
        /// id) form that FindDataByType takes.
        /// </summary>
        public ItemParse DiamondFree = new ItemParse() { PrizeType = "GammaCoin", TargetID = "2" };
        public ItemParse DiamondPaid = new ItemParse() { PrizeType = "GammaCoin", TargetID = "1" };

        // 專用 List，避免遍歷整個 _allItems
        private List<ItemClass> _emojiList = new List<ItemClass>();
        private List<ItemClass> _characterEmojiList = new List<ItemClass>();
        private List<ItemClass> _victoryPoseList = new List<ItemClass>();

        /// <summary>
        /// 去掉 ICON 欄位結尾的 .png 副檔名（不分大小寫），讓讀 ItemTable 的地方只拿到乾淨的 key。
        /// </summary>
        private static string TrimIconExtension(string icon)
        {
            // Example: "Star.PNG" becomes "Star". Null, empty, or a name without the extension
            // comes back unchanged.
            if (string.IsNullOrEmpty(icon) || !icon.EndsWith(ICON_FILE_EXTENSION, StringComparison.OrdinalIgnoreCase))
            {
                return icon;
            }
            return icon.Substring(0, icon.Length - ICON_FILE_EXTENSION.Length);
        }

        public void SaveData(string data)
        {
            // Empty input returns before any cache is reset, so an earlier load stays usable.
            if (string.IsNullOrEmpty(data))  { Singleton<TableCheck>.Inst.CheckTableList.Add("Item _ False"); return; }

            Singleton<TableCheck>.Inst.CheckTableList.Add("Item _ True");
            List<ItemParse> parsedList = TableJson.DeserializeList<ItemParse>(data, "Item");

            // 預先配置容量，避免 List 重新分配
            int count = parsedList.Count;
            _allItems = new List<ItemClass>(count);
            _itemDictByName = new Dictionary<string, ItemClass>(count);
            _itemDictByTypeID = new Dictionary<string, ItemClass>(count);
            // Every cache gets a new instance, so a reload never mixes old rows with new.
            _victoryPoseList = new List<ItemClass>();
            _emojiList = new List<ItemClass>();
            _characterEmojiList = new List<ItemClass>();

            foreach (var item in parsedList)
            {
                if (item?.Setting == null) continue;

                ItemClass setting = item.Setting;
                // The trimmed value is written back into the row, so every cache and caller sees
                // the key without .png.
                setting.ICON = TrimIconExtension(setting.ICON);
                _allItems.Add(setting);

                // 分類資源 — 只針對「消耗品」進行分類
                if (setting.ITEM_TYPE == ItemType.Consumables)
                {
                    // Emoji classification reads the wrapper's PrizeType and applies only to
                    // ItemType.Consumables rows. Victory poses below use the row's own PRIZE_TYPE
                    // with no item-type check.
                    if (item.PrizeType == "Emoji")
                    {
                        _emojiList.Add(item.Setting);
                    }
                    if (item.PrizeType == "CharacterEmoji")
                    {
                        _characterEmojiList.Add(item.Setting);
                    }
                }

                if (setting.PRIZE_TYPE == "VictoryPoseID")
                {
                    _victoryPoseList.Add(setting);
                }

                // by Name
                if (!string.IsNullOrEmpty(setting.ITEM_NAME))
                    _itemDictByName[setting.ITEM_NAME] = setting;

                // by ID+Type
                string typeIdKey = GetTypeIDKey(setting.PRIZE_TYPE, setting.TARGET_ID);
                // Keys look like "Emoji|3". A duplicate name or type/ID pair overwrites the
                // earlier entry, so both dictionaries return the last matching row. Rows without a
                // name are left out of the name index only.
                _itemDictByTypeID[typeIdKey] = setting;
            }
        }

        private string GetTypeIDKey(string type, string id)
        {
            return type + "|" + id;
        }

        public ItemClass FindDataByName(string name)
        {
            // Returns null before any load or when no row has exactly that name.
            if (_itemDictByName != null && _itemDictByName.TryGetValue(name, out var data))
                return data;

            return null;
        }

        public ItemClass FindDataByType(string type, string id)
        {
            string key = GetTypeIDKey(type, id);
            if (_itemDictByTypeID != null && _itemDictByTypeID.TryGetValue(key, out var data))
                return data;

            return null;
        }

        public List<ItemClass> FindEmojiDatas(int characterID)
        {
            List<ItemClass> result = new List<ItemClass>();
            // Matching compares the text after '-' with characterID.ToString(), so "2-15" matches
            // 15 but "2-015" does not.
            foreach (ItemClass _data in _characterEmojiList)
            {
                // TARGET_ID 以 '-' 分隔，後半段為角色 ID
                if(_data.TARGET_ID.Split(EMOJI_ID_SEPARATOR)[1] == characterID.ToString()) result.Add(_data);
            }
            return result;
        }

        public List<ItemClass> GetCharacterEmojis()
        {
            // Returns a copy, so callers can change the list without touching the cache; the items
            // themselves are shared.
            return new List<ItemClass>(_characterEmojiList);
        }

        public List<ItemClass> GetSharedEmojis()
        {
            return new List<ItemClass>(_emojiList);
        }

        // 共享表情的 Spine key：以 Emoji 道具的 ICON 加上 SHARED_EMOJI_SPINE_SUFFIX，
        // 且必須已在 Addressables 註冊；否則回傳空字串。角色專屬（含 '-'）一律回傳空字串。
        public static string GetSharedEmojiSpineKey(string targetID)
        {
            // Character-specific IDs contain '-' and never get a shared Spine key.
            if (string.IsNullOrEmpty(targetID)) return string.Empty;
            if (targetID.Contains(EMOJI_ID_SEPARATOR)) return string.Empty;

            // Goes through the singleton instance, so the result depends on that instance having
            // loaded. Example: ICON "Smile" yields "Smile_Spine" only if
            // AddressablesManager.ContainsKey accepts it.
            ItemClass item = Singleton<ItemTable>.Inst.FindDataByType("Emoji", targetID);
            if (item == null || string.IsNullOrEmpty(item.ICON)) return string.Empty;

            // ICON 在讀表時已去掉副檔名
            string legacyKey = $"{item.ICON}{SHARED_EMOJI_SPINE_SUFFIX}";
            if (!UnityEngine.AddressableAssets.AddressablesManager.ContainsKey(legacyKey)) return string.Empty;
            return legacyKey;
        }

        // 可播放的表情：角色專屬（含 '-'）、有註冊 Spine key 的共享表情，
        // 或編號在 1 ~ SHARED_EMOJI_MAX_INDEX 之間的共享表情。
        public static bool IsPlayableEmojiTarget(string targetID)
        {
            // Checks run in order: a '-' marks a character emoji and passes at once, then a
            // registered shared Spine key passes, then the numeric fallback. Example: "3" without
            // a Spine key passes because 1 ≤ 3 ≤ 4, while "7" or "abc" fails.
            if (string.IsNullOrEmpty(targetID)) return false;
            if (targetID.Contains(EMOJI_ID_SEPARATOR)) return true;
            if (!string.IsNullOrEmpty(GetSharedEmojiSpineKey(targetID))) return true;

            if (!int.TryParse(targetID, out var id)) return false;
            return id >= 1 && id <= SHARED_EMOJI_MAX_INDEX;
        }

        /// <summary>
        /// 角色專屬表情 TARGET_ID 以 '-' 分隔，從後半段取 CharacterID。
        /// 空值或格式異常回傳 0。
        /// </summary>
        public static int GetEmojiCharacterID(string targetID)
        {
            // Example: "2-15" gives 15, while "5", "1-2-3" or "2-x" give 0. Unlike the
            // victory-pose parser, the parts are not trimmed.
            if (string.IsNullOrEmpty(targetID)) return 0;
            string[] parts = targetID.Split('-');
            if (parts.Length != 2) return 0;
            return int.TryParse(parts[1], out var characterId) ? characterId : 0;
        }

        /// <summary>
        /// 依 PRIZE_TYPE 篩選一批 ItemClass。
        /// </summary>
        public List<ItemClass> FindItemsByPrizeType(string prizeType)
        {
            var result = new List<ItemClass>();
            // Scans every row on each call and returns an empty list before any load.
            if (_allItems == null) return result;

            foreach (ItemClass item in _allItems)
            {
                if (item.PRIZE_TYPE == prizeType) result.Add(item);
            }
            return result;
        }

        // 角色專屬勝利姿態：TARGET_ID = "{ActionNo}-{CharacterID}"。
        public List<ItemClass> FindVictoryPoses(int characterID)
        {
            var result = new List<ItemClass>();
            // Reads the prebuilt list rather than every item. A TARGET_ID that fails to parse
            // gives character 0 and so matches only characterID 0.
            foreach (ItemClass item in _victoryPoseList)
            {
                if (GetVictoryPoseCharacterID(item.TARGET_ID) == characterID) result.Add(item);
            }
            return result;
        }

        public static int GetVictoryPoseCharacterID(string targetID)
        {
            return TryParseVictoryPoseTarget(targetID, out _, out int characterID) ? characterID : 0;
        }

        public static int GetVictoryPoseActionNo(string targetID)
        {
            return TryParseVictoryPoseTarget(targetID, out int actionNo, out _) ? actionNo : 0;
        }

        /// <summary>
        /// ActionNo 除以 100 餘 1 的勝利姿態視為預設姿態；解析失敗回 false。
        /// </summary>
        public static bool IsDefaultVictoryPoseTarget(string targetID)
        {
            // Example: "101-5" and "201-5" are defaults because the action number modulo 100 is 1;
            // "102-5" is not.
            return TryParseVictoryPoseTarget(targetID, out int actionNo, out _)
                   && (actionNo % 100) == 1;
        }

        private static bool TryParseVictoryPoseTarget(string targetID, out int actionNo, out int characterID)
        {
            // Both outputs start at 0, and the public helpers turn any failure into 0 or false.
            // The input must split into exactly two parts; Trim lets " 101 - 5 " parse as action
            // 101 and character 5.
            actionNo = 0;
            characterID = 0;
            if (string.IsNullOrEmpty(targetID)) return false;

            string[] parts = targetID.Split('-');
            if (parts.Length != 2) return false;
            return int.TryParse(parts[0].Trim(), out actionNo) && int.TryParse(parts[1].Trim(), out characterID);
        }
    }

    [Serializable]
    public class ItemParse
    {
        /// <summary>
        /// This wrapper field, not Setting.PRIZE_TYPE, decides which emoji list a row joins.
        /// </summary>
        public string PrizeType;
        public string TargetID;
        public ItemClass Setting;
    }

    [Serializable]
    public class ItemClass
    {
        public string ICON = "";
        public string ITEM_NAME;
        public string ITEM_TYPE;
        /// <summary>
        /// ICON, PRIZE_TYPE and TARGET_ID start as empty strings; SaveData rewrites ICON without
        /// .png.
        /// </summary>
        public string PRIZE_TYPE = "";
        public string RARITY;
        public string TARGET_ID = "";
        public string MESSAGE_ID;
        public int TIP_ID;
        public int COMPENSATE_AMOUNT;
        public string COMPENSATE_ITEM = "";
        public string OPENING_ANIMATION;
        public string SELL_UNIT;
        public int SELL_PRICE;
    }

    // 物品分類：查 ItemTable 用的類別名稱
    public class ItemType
    {
        /// <summary>
        /// Matched by exact string against ITEM_TYPE; SaveData here uses only Consumables.
        /// </summary>
        public const string Currency = "貨幣";
        public const string SkillCurrency = "技能";
        public const string Consumables = "消耗品";
        public const string Other = "其他";
    }

    // RARITY 欄位的稀有度分級
    public class ItemRarity
    {
        public const string R = "R";
        public const string SR = "SR";
        public const string SSR = "SSR";
    }
}
