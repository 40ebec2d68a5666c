/*
 * Loads the buff table from JSON text and answers lookups by BUFF_ID. SaveData records success or
 * failure in TableCheck, deserializes the "Buff" list and rebuilds a list in source order and an
 * ID dictionary, which FindDataByID and GetAllBuffs read. FindAttributes maps a buff's attribute
 * strings to numeric IDs through a dictionary the constructor fills. The remaining classes are the
 * row shapes and constant strings for buff types and attributes.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class BuffTable : Singleton.Singleton<BuffTable>
    {
        // Buff 屬性 ID — 需與 Buff 表格「屬性」欄位中規格字串一一對應
        private const int ATTRIBUTE_DESTROY_LOCK_BOARD   = 901;  // 破壞鎖定盤面
        private const int ATTRIBUTE_DESTROY_OBSTACLE_CARD = 902; // 破壞生成障礙牌

        // O(1) buffId -> Setting 查詢
        private Dictionary<int, BuffClass> _buffDict;
        // 快取：避免呼叫端 GetAllBuffs() 每次複製一份 List
        private List<BuffClass> _allBuffs;

        // O(1) 屬性名稱 -> ID（新增屬性時在建構子登錄）
        private readonly Dictionary<string, int> _attributesDic;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Buff _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Buff _ True");

            var root = TableJson.DeserializeList<BuffParse>(data, "Buff");

            int count = root.Count;
            _allBuffs = new List<BuffClass>(count);
            _buffDict = new Dictionary<int, BuffClass>(count);

            foreach (var d in root)
            {
                // Null rows, and rows without a Setting, are kept out of both collections; a
                // repeated BUFF_ID appears twice in the list, but the dictionary keeps only the
                // later one.
                if (d?.Setting == null) continue;
                BuffClass setting = d.Setting;
                _allBuffs.Add(setting);
                _buffDict[setting.BUFF_ID] = setting;
            }
        }

        public BuffClass FindDataByID(int id)
        {
            if (_buffDict != null && _buffDict.TryGetValue(id, out var result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// 取得所有 Buff 資料（唯讀來源，呼叫端請勿修改內容）
        /// </summary>
        public List<BuffClass> GetAllBuffs()
        {
            // Returns the cached list itself, not a copy, and a fresh empty list if nothing has
            // been loaded.
            return _allBuffs ?? new List<BuffClass>();
        }

        /// <summary>
        /// Returns the ID of the first attribute string, in BUFF_ATTRIBUTES order, that the
        /// constructor registered, or 0 when the buff is unknown or no string matches. For example,
        /// attributes ["持續傷害", "破壞生成障礙牌"] give 902.
        /// </summary>
        public int FindAttributes(int id)
        {
            int attribute = 0;
            if (_buffDict != null &&
                _buffDict.TryGetValue(id, out var buff))
            {
                foreach (string na in buff.BUFF_ATTRIBUTES)
                {
                    // 字串 -> ID 以字典查詢
                    if (_attributesDic.TryGetValue(na, out int parsed))
                    {
                        attribute = parsed;
                        break;
                    }
                }
            }
            return attribute;
        }

        /// <summary>
        /// Fills the readonly attribute dictionary before any load can happen; only the two strings
        /// added here resolve to IDs, and Add would throw if the same string were added twice.
        /// </summary>
        public BuffTable()
        {
            var attrDic = new Dictionary<string, int>();
            attrDic.Add("破壞鎖定盤面", ATTRIBUTE_DESTROY_LOCK_BOARD);
            attrDic.Add("破壞生成障礙牌", ATTRIBUTE_DESTROY_OBSTACLE_CARD);
            _attributesDic = attrDic;
        }
    }

    [Serializable]
    public class BuffParse
    {
        public BuffClass Setting;
    }

    [Serializable]
    public class BuffClass
    {
        public string BUFF_TYPE;
        public string BUFF_ICON;
        public int BUFF_ID;
        public int BUFF_NAME;
        public int SINGLE_OR_CONTINUOUS;
        public int TIP;
        public string BUFF_EFFECTS;
        public int EFFECT_PRIORITY;
        public List<string> BUFF_ATTRIBUTES = new List<string>();
        public string ACTION;

        public int ACTION_PRIORITY;
        public int BUFF_SCALE;
        public int BUFF_LOCATION;
        public string BUFF_SOUND;
        public List<string> BUFF_FLAG = new List<string>();
        public List<List<string>> EFFECTS_LAYERS;
    }

    /// <summary>
    /// Constant buff type names: positive, negative and asexual attack or defense, a talent variant
    /// of each, and scene.
    /// </summary>
    public class BuffType
    {
        public const string Positive_Attack = "正性攻擊";
        public const string Positive_Defense = "正性防禦";
        public const string Negative_Attack = "負性攻擊";
        public const string Negative_Defense = "負性防禦";
        public const string Asexual_Attacks = "無性攻擊";
        public const string Asexual_Defense = "無性防禦";
        public const string Talent_Positive_Attack = "天賦正性攻擊";
        public const string Talent_Positive_Defense = "天賦正性防禦";
        public const string Talent_Negative_Attack = "天賦負性攻擊";
        public const string Talent_Negative_Defense = "天賦負性防禦";
        public const string Talent_Asexual_Attack = "天賦無性攻擊";
        public const string Talent_Asexual_Defense = "天賦無性防禦";
        public const string Scene = "場景";
    }

    /// <summary>
    /// Constant attribute names; neither of the two strings that FindAttributes resolves is among
    /// them, so none of these map to an ID there.
    /// </summary>
    public class BuffAttributes
    {
        public const string Being_CounterAttack = "被反傷";
        public const string CounterAttack = "反傷";
        public const string Continuous_Damage = "持續傷害";
        public const string Daze = "暈眩";
        public const string Continuous_Treatment = "持續治療";
        public const string Sleep = "睡眠";
        public const string Frozen = "冰凍";
        public const string Unable_To_RotateBeads = "無法轉珠";
        public const string Silence = "沈默";
        public const string Poisoning = "中毒";
        public const string Burn = "燃燒";
        public const string Other = "其他";
        public const string Talent_Stacking = "天賦疊層";
        public const string Sound_Insulation = "隔音";
        public const string Fight_Back = "回擊";
    }
}
