/*
 * Loads the scene table and keeps scenes both in load order and in a map keyed by SCENE_ID.
 * GetRules turns a scene's WIN_TYPE pairs into at most three SceneRule values. Before SaveData
 * runs, lookups return null or empty lists.
 */
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    public class SceneTable : Singleton<SceneTable>
    {
        /// <summary>
        /// WIN_TYPE entries are read as [conditionID, value]; these constants fix that layout for
        /// GetRules.
        /// </summary>
        private const int WIN_TYPE_PAIR_SIZE = 2;
        private const int WIN_TYPE_INDEX_CONDITION = 0;
        private const int WIN_TYPE_INDEX_VALUE = 1;

        private Dictionary<int, SceneClass> _sceneDict;
        private List<SceneClass> _allScenes;

        public void SaveData(string data)
        {
            // Empty input records the failure marker and keeps any scenes loaded earlier.
            if (string.IsNullOrEmpty(data))
            {
                TableCheck.Inst.CheckTableList.Add("Scene _ False");
                return;
            }
            TableCheck.Inst.CheckTableList.Add("Scene _ True");

            // There is no try/catch here, so a deserialization exception propagates to the caller
            // before the old lists are replaced.
            List<SceneParse> parseList = TableJson.DeserializeList<SceneParse>(data, "Scene");
            int count = parseList.Count;
            _allScenes = new List<SceneClass>(count);
            _sceneDict = new Dictionary<int, SceneClass>(count);

            foreach (SceneParse p in parseList)
            {
                if (p?.Setting != null)
                {
                    SceneClass sc = p.Setting;
                    _allScenes.Add(sc);
                    // A repeated SCENE_ID overwrites the map entry, so FindDataByID returns the
                    // last such row while GetAllScenes still lists every one.
                    _sceneDict[sc.SCENE_ID] = sc;
                }
            }
        }

        public SceneClass FindDataByID(int id)
        {
            return _sceneDict != null && _sceneDict.TryGetValue(id, out var scene) ? scene : null;
        }

        public List<SceneClass> GetAllScenes()
        {
            // Returns the stored list itself when loaded, so changes a caller makes to it are seen
            // by later calls.
            return _allScenes ?? new List<SceneClass>();
        }

        /// <summary>
        /// 解析單一關卡的勝利條件；過濾不完整的 [conditionID, value] 對
        /// </summary>
        public List<SceneRule> GetRules(int sceneID)
        {
            List<SceneRule> rules = new List<SceneRule>(SceneClass.MAX_RULE_COUNT);

            SceneClass sceneData = FindDataByID(sceneID);
            if (sceneData == null || sceneData.WIN_TYPE == null)
            {
                return rules;
            }

            // Example: WIN_TYPE [[1, 30], [2], [4, 50, 9], [3, 5], [5, 1]] yields (1, 30), (4, 50)
            // and (3, 5). The short entry is skipped, the third number is ignored, and the last
            // pair is cut by the cap.
            foreach (List<int> rule in sceneData.WIN_TYPE)
            {
                // The cap counts only accepted rules, so skipped malformed entries do not use up a
                // slot.
                if (rules.Count >= SceneClass.MAX_RULE_COUNT)
                {
                    break;
                }

                if (rule != null && rule.Count >= WIN_TYPE_PAIR_SIZE)
                {
                    rules.Add(new SceneRule(rule[WIN_TYPE_INDEX_CONDITION], rule[WIN_TYPE_INDEX_VALUE]));
                }
            }

            return rules;
        }
    }

    public struct SceneRule
    {
        public int ConditionID;
        public int Value;
        
        public SceneRule(int conditionID, int value)
        {
            ConditionID = conditionID;
            Value = value;
        }
    }

    [System.Serializable]
    public class SceneParse
    {
        public SceneClass Setting;
    }

    [System.Serializable]
    public class SceneClass
    {
        /// <summary>
        /// Caps GetRules output and sizes its list up front.
        /// </summary>
        public const int MAX_RULE_COUNT = 3;
        
        public int SCENE_ID;
        public string BACKGROUND_ID;
        public string SCENE_NAME;
        public string SCENE_BGM;
        public string ANIMATION_STATE;
        public string GAMESTART_EFFECT;
        public string GAMESTART_OST;
        public string MONSTER_INFORMATION;
        public string TIME_SIGN;
        /// <summary>
        /// 關卡要求優先怪物 ID
        /// </summary>
        public int SCENE_MONSTER;
        public List<List<int>> WIN_TYPE;
    }

    public class SceneWinCondition
    {
        public const int Normal = 0;
        public const int MustKill = 1;
        public const int SurviveToTimeUp = 2;
        public const int DamageCountLimit = 3;
        public const int EnemyHpBelow = 4;
        public const int SelfHpBelow = 5;
    }
    
    public class SceneMonsterInformation
    {
        public const string HasMonster = "是";
    }
    
    public class SceneGameStartEffect
    {
        public const string Practical_Simulation = "實戰模擬";
        public const string Electronic_Scanning = "電子掃描";
    }

    public class SceneAnimationState
    {
        public const string According_To_Time = "依照時間";
        public const string Morning = "強制早上";
        public const string Evening = "強制晚上";
        public const string Dusk = "強制黃昏";
    }
}
