using Utility;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Utility {
    /// <summary>
    /// One row of the main chapter table. Newtonsoft.Json fills it by field name, so each public
    /// field name must match its JSON key exactly; under default settings a renamed field is simply
    /// left null. Stage character data comes in two spellings: ITEM_ID_1 to ITEM_ID_10 and the
    /// two-digit ITEM_ID_01 to ITEM_ID_09. Read it through GetItemID so either spelling works.
    /// Scene fields use two digits only, 01 to 30.
    /// </summary>
    [System.Serializable]
public class ChapterMainsClass
    {
        /// <summary>
        /// 主線章節編號(關卡)
        /// </summary>
        public string CHAPTER_MAIN_KEY;
        /// <summary>
        /// 對應CHAPTER_TYPE
        /// </summary>
        public string TYPE;
        /// <summary>
        /// 關卡BGM
        /// </summary>
        public string BGM;
        /// <summary>
        /// 關卡名稱
        /// </summary>
        public string NAME;
        /// <summary>
        /// 關卡類型
        /// </summary>
        public string CONTENT;
        /// <summary>
        /// 章節背景圖
        /// </summary>
        public string BACKGROUND_IMAGE;
        /// <summary>
        /// 章節圖示
        /// </summary>
        public string CHAPTER_IMAGE;
        /// <summary>
        /// 前置關卡
        /// </summary>
        public List<string> PREREQUISITE;
        /// <summary>
        /// 章節獎勵
        /// </summary>
        public List<List<string>> CHAPTER_REWARD;
        /// <summary>
        /// 啟用狀態(0:關閉;1:啟用)
        /// </summary>
        [JsonConverter(typeof(RawStringConverter))]
        public string ENABLED;
        /// <summary>
        /// 關卡1登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_1;
        /// <summary>
        /// 關卡2登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_2;
        /// <summary>
        /// 關卡3登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_3;
        /// <summary>
        /// 關卡4登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_4;
        /// <summary>
        /// 關卡5登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_5;
        /// <summary>
        /// 關卡6登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_6;
        /// <summary>
        /// 關卡7登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_7;
        /// <summary>
        /// 關卡8登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_8;
        /// <summary>
        /// 關卡9登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_9;
        /// <summary>
        /// 關卡10登場角色設定
        /// </summary>
        public List<List<string>> ITEM_ID_10;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡1)
        /// </summary>
        public List<List<string>> ITEM_ID_01;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡2)
        /// </summary>
        public List<List<string>> ITEM_ID_02;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡3)
        /// </summary>
        public List<List<string>> ITEM_ID_03;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡4)
        /// </summary>
        public List<List<string>> ITEM_ID_04;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡5)
        /// </summary>
        public List<List<string>> ITEM_ID_05;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡6)
        /// </summary>
        public List<List<string>> ITEM_ID_06;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡7)
        /// </summary>
        public List<List<string>> ITEM_ID_07;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡8)
        /// </summary>
        public List<List<string>> ITEM_ID_08;
        /// <summary>
        /// 兼容舊資料欄位名稱(關卡9)
        /// </summary>
        public List<List<string>> ITEM_ID_09;
        /// <summary>
        /// 主線劇情編號(關卡1)
        /// </summary>
        public List<string> SCENE_ID_01;
        /// <summary>
        /// 主線劇情名稱(關卡1)
        /// </summary>
        public string SCENE_NAME_01;
        /// <summary>
        /// 主線劇情條件(關卡1)
        /// </summary>
        public string STORY_CONDITION_01;
        /// <summary>
        /// 主線劇情編號(關卡2)
        /// </summary>
        public List<string> SCENE_ID_02;
        /// <summary>
        /// 主線劇情名稱(關卡2)
        /// </summary>
        public string SCENE_NAME_02;
        /// <summary>
        /// 主線劇情條件(關卡2)
        /// </summary>
        public string STORY_CONDITION_02;
        /// <summary>
        /// 主線劇情編號(關卡3)
        /// </summary>
        public List<string> SCENE_ID_03;
        /// <summary>
        /// 主線劇情名稱(關卡3)
        /// </summary>
        public string SCENE_NAME_03;
        /// <summary>
        /// 主線劇情條件(關卡3)
        /// </summary>
        public string STORY_CONDITION_03;
        /// <summary>
        /// 主線劇情編號(關卡4)
        /// </summary>
        public List<string> SCENE_ID_04;
        /// <summary>
        /// 主線劇情名稱(關卡4)
        /// </summary>
        public string SCENE_NAME_04;
        /// <summary>
        /// 主線劇情條件(關卡4)
        /// </summary>
        public string STORY_CONDITION_04;
        /// <summary>
        /// 主線劇情編號(關卡5)
        /// </summary>
        public List<string> SCENE_ID_05;
        /// <summary>
        /// 主線劇情名稱(關卡5)
        /// </summary>
        public string SCENE_NAME_05;
        /// <summary>
        /// 主線劇情條件(關卡5)
        /// </summary>
        public string STORY_CONDITION_05;
        /// <summary>
        /// 主線劇情編號(關卡6)
        /// </summary>
        public List<string> SCENE_ID_06;
        /// <summary>
        /// 主線劇情名稱(關卡6)
        /// </summary>
        public string SCENE_NAME_06;
        /// <summary>
        /// 主線劇情條件(關卡6)
        /// </summary>
        public string STORY_CONDITION_06;
        /// <summary>
        /// 主線劇情編號(關卡7)
        /// </summary>
        public List<string> SCENE_ID_07;
        /// <summary>
        /// 主線劇情名稱(關卡7)
        /// </summary>
        public string SCENE_NAME_07;
        /// <summary>
        /// 主線劇情條件(關卡7)
        /// </summary>
        public string STORY_CONDITION_07;
        /// <summary>
        /// 主線劇情編號(關卡8)
        /// </summary>
        public List<string> SCENE_ID_08;
        /// <summary>
        /// 主線劇情名稱(關卡8)
        /// </summary>
        public string SCENE_NAME_08;
        /// <summary>
        /// 主線劇情條件(關卡8)
        /// </summary>
        public string STORY_CONDITION_08;
        /// <summary>
        /// 主線劇情編號(關卡9)
        /// </summary>
        public List<string> SCENE_ID_09;
        /// <summary>
        /// 主線劇情名稱(關卡9)
        /// </summary>
        public string SCENE_NAME_09;
        /// <summary>
        /// 主線劇情條件(關卡9)
        /// </summary>
        public string STORY_CONDITION_09;
        /// <summary>
        /// 主線劇情編號(關卡10)
        /// </summary>
        public List<string> SCENE_ID_10;
        /// <summary>
        /// 主線劇情名稱(關卡10)
        /// </summary>
        public string SCENE_NAME_10;
        /// <summary>
        /// 主線劇情條件(關卡10)
        /// </summary>
        public string STORY_CONDITION_10;
        /// <summary>
        /// 主線劇情編號(關卡11)
        /// </summary>
        public List<string> SCENE_ID_11;
        /// <summary>
        /// 主線劇情名稱(關卡11)
        /// </summary>
        public string SCENE_NAME_11;
        /// <summary>
        /// 主線劇情條件(關卡11)
        /// </summary>
        public string STORY_CONDITION_11;
        /// <summary>
        /// 主線劇情編號(關卡12)
        /// </summary>
        public List<string> SCENE_ID_12;
        /// <summary>
        /// 主線劇情名稱(關卡12)
        /// </summary>
        public string SCENE_NAME_12;
        /// <summary>
        /// 主線劇情條件(關卡12)
        /// </summary>
        public string STORY_CONDITION_12;
        /// <summary>
        /// 主線劇情編號(關卡13)
        /// </summary>
        public List<string> SCENE_ID_13;
        /// <summary>
        /// 主線劇情名稱(關卡13)
        /// </summary>
        public string SCENE_NAME_13;
        /// <summary>
        /// 主線劇情條件(關卡13)
        /// </summary>
        public string STORY_CONDITION_13;
        /// <summary>
        /// 主線劇情編號(關卡14)
        /// </summary>
        public List<string> SCENE_ID_14;
        /// <summary>
        /// 主線劇情名稱(關卡14)
        /// </summary>
        public string SCENE_NAME_14;
        /// <summary>
        /// 主線劇情條件(關卡14)
        /// </summary>
        public string STORY_CONDITION_14;
        /// <summary>
        /// 主線劇情編號(關卡15)
        /// </summary>
        public List<string> SCENE_ID_15;
        /// <summary>
        /// 主線劇情名稱(關卡15)
        /// </summary>
        public string SCENE_NAME_15;
        /// <summary>
        /// 主線劇情條件(關卡15)
        /// </summary>
        public string STORY_CONDITION_15;
        /// <summary>
        /// 主線劇情編號(關卡16)
        /// </summary>
        public List<string> SCENE_ID_16;
        /// <summary>
        /// 主線劇情名稱(關卡16)
        /// </summary>
        public string SCENE_NAME_16;
        /// <summary>
        /// 主線劇情條件(關卡16)
        /// </summary>
        public string STORY_CONDITION_16;
        /// <summary>
        /// 主線劇情編號(關卡17)
        /// </summary>
        public List<string> SCENE_ID_17;
        /// <summary>
        /// 主線劇情名稱(關卡17)
        /// </summary>
        public string SCENE_NAME_17;
        /// <summary>
        /// 主線劇情條件(關卡17)
        /// </summary>
        public string STORY_CONDITION_17;
        /// <summary>
        /// 主線劇情編號(關卡18)
        /// </summary>
        public List<string> SCENE_ID_18;
        /// <summary>
        /// 主線劇情名稱(關卡18)
        /// </summary>
        public string SCENE_NAME_18;
        /// <summary>
        /// 主線劇情條件(關卡18)
        /// </summary>
        public string STORY_CONDITION_18;
        /// <summary>
        /// 主線劇情編號(關卡19)
        /// </summary>
        public List<string> SCENE_ID_19;
        /// <summary>
        /// 主線劇情名稱(關卡19)
        /// </summary>
        public string SCENE_NAME_19;
        /// <summary>
        /// 主線劇情條件(關卡19)
        /// </summary>
        public string STORY_CONDITION_19;
        /// <summary>
        /// 主線劇情編號(關卡20)
        /// </summary>
        public List<string> SCENE_ID_20;
        /// <summary>
        /// 主線劇情名稱(關卡20)
        /// </summary>
        public string SCENE_NAME_20;
        /// <summary>
        /// 主線劇情條件(關卡20)
        /// </summary>
        public string STORY_CONDITION_20;
        /// <summary>
        /// 主線劇情編號(關卡21)
        /// </summary>
        public List<string> SCENE_ID_21;
        /// <summary>
        /// 主線劇情名稱(關卡21)
        /// </summary>
        public string SCENE_NAME_21;
        /// <summary>
        /// 主線劇情條件(關卡21)
        /// </summary>
        public string STORY_CONDITION_21;
        /// <summary>
        /// 主線劇情編號(關卡22)
        /// </summary>
        public List<string> SCENE_ID_22;
        /// <summary>
        /// 主線劇情名稱(關卡22)
        /// </summary>
        public string SCENE_NAME_22;
        /// <summary>
        /// 主線劇情條件(關卡22)
        /// </summary>
        public string STORY_CONDITION_22;
        /// <summary>
        /// 主線劇情編號(關卡23)
        /// </summary>
        public List<string> SCENE_ID_23;
        /// <summary>
        /// 主線劇情名稱(關卡23)
        /// </summary>
        public string SCENE_NAME_23;
        /// <summary>
        /// 主線劇情條件(關卡23)
        /// </summary>
        public string STORY_CONDITION_23;
        /// <summary>
        /// 主線劇情編號(關卡24)
        /// </summary>
        public List<string> SCENE_ID_24;
        /// <summary>
        /// 主線劇情名稱(關卡24)
        /// </summary>
        public string SCENE_NAME_24;
        /// <summary>
        /// 主線劇情條件(關卡24)
        /// </summary>
        public string STORY_CONDITION_24;
        /// <summary>
        /// 主線劇情編號(關卡25)
        /// </summary>
        public List<string> SCENE_ID_25;
        /// <summary>
        /// 主線劇情名稱(關卡25)
        /// </summary>
        public string SCENE_NAME_25;
        /// <summary>
        /// 主線劇情條件(關卡25)
        /// </summary>
        public string STORY_CONDITION_25;
        /// <summary>
        /// 主線劇情編號(關卡26)
        /// </summary>
        public List<string> SCENE_ID_26;
        /// <summary>
        /// 主線劇情名稱(關卡26)
        /// </summary>
        public string SCENE_NAME_26;
        /// <summary>
        /// 主線劇情條件(關卡26)
        /// </summary>
        public string STORY_CONDITION_26;
        /// <summary>
        /// 主線劇情編號(關卡27)
        /// </summary>
        public List<string> SCENE_ID_27;
        /// <summary>
        /// 主線劇情名稱(關卡27)
        /// </summary>
        public string SCENE_NAME_27;
        /// <summary>
        /// 主線劇情條件(關卡27)
        /// </summary>
        public string STORY_CONDITION_27;
        /// <summary>
        /// 主線劇情編號(關卡28)
        /// </summary>
        public List<string> SCENE_ID_28;
        /// <summary>
        /// 主線劇情名稱(關卡28)
        /// </summary>
        public string SCENE_NAME_28;
        /// <summary>
        /// 主線劇情條件(關卡28)
        /// </summary>
        public string STORY_CONDITION_28;
        /// <summary>
        /// 主線劇情編號(關卡29)
        /// </summary>
        public List<string> SCENE_ID_29;
        /// <summary>
        /// 主線劇情名稱(關卡29)
        /// </summary>
        public string SCENE_NAME_29;
        /// <summary>
        /// 主線劇情條件(關卡29)
        /// </summary>
        public string STORY_CONDITION_29;
        /// <summary>
        /// 主線劇情編號(關卡30)
        /// </summary>
        public List<string> SCENE_ID_30;
        /// <summary>
        /// 主線劇情名稱(關卡30)
        /// </summary>
        public string SCENE_NAME_30;
        /// <summary>
        /// 主線劇情條件(關卡30)
        /// </summary>
        public string STORY_CONDITION_30;

        /// <summary>
        /// ENABLED 是否啟用（Raw 模式或 "1"/"0" 數字）
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsEnabled
        {
            // Reads ENABLED leniently: only a numeric zero disables a chapter. Examples: null
            // gives true, "1" true, "0" false, "0.0" false, "-1" true, "abc" true.
            get
            {
                // A missing or blank ENABLED defaults to enabled, so rows without the column stay
                // available.
                if (string.IsNullOrWhiteSpace(ENABLED))
                    return true;
                // Float style with the invariant culture parses "1.0", "1e0" and " 0 " the same
                // way on every device, whatever the player's locale. Any nonzero value, negatives
                // included, counts as enabled.
                if (double.TryParse(ENABLED.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double val))
                    return val != 0;
                // Text that is not a number counts as enabled, not disabled.
                return true;
            }
        }

        /// <summary>
        /// 依照關卡序號取得對應的 ITEM_ID 欄位
        /// </summary>
        public List<List<string>> GetItemID(int slot)
        {
            // Maps a one-based stage number to its character setup. The single-digit field wins,
            // and the two-digit field is read only when the single-digit one is null. So an empty
            // list under ITEM_ID_1 still hides ITEM_ID_01. Example: JSON with only "ITEM_ID_03"
            // makes GetItemID(3) return that list.
            switch (slot)
            {
                case 1:
                    return ITEM_ID_1 ?? ITEM_ID_01;
                case 2:
                    return ITEM_ID_2 ?? ITEM_ID_02;
                case 3:
                    return ITEM_ID_3 ?? ITEM_ID_03;
                case 4:
                    return ITEM_ID_4 ?? ITEM_ID_04;
                case 5:
                    return ITEM_ID_5 ?? ITEM_ID_05;
                case 6:
                    return ITEM_ID_6 ?? ITEM_ID_06;
                case 7:
                    return ITEM_ID_7 ?? ITEM_ID_07;
                case 8:
                    return ITEM_ID_8 ?? ITEM_ID_08;
                case 9:
                    return ITEM_ID_9 ?? ITEM_ID_09;
                case 10:
                    // Stage 10 has no two-digit twin, so it is read from ITEM_ID_10 alone.
                    return ITEM_ID_10;
                default:
                    // Zero, negatives and anything above 10 return null, the same as a stage with
                    // no data, so callers must null-check.
                    return null;
            }
        }
    }
    } // namespace Utility
