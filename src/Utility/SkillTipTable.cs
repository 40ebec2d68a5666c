/*
 * Turns a skill ID and level into localization keys and returns whatever LocalizationMGR gives
 * back for each key; nothing is cached here. The serializable classes below hold per-skill name
 * and tip fields with English variants.
 */
using Newtonsoft.Json;
using Utility.Localization;
using Utility.Singleton;
using UnityEngine;

namespace Utility
{
    public class SkillTipTable : Singleton<SkillTipTable>
    {
        public string FindName(int id, int level)
        {
            // For id 1001 and level 2 the key is "SKILL_1001_2_NAME". The two tip methods differ
            // only in their LONG or SHORT suffix.
            string key = $"SKILL_{id}_{level}_NAME";
            return Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
        }

        public string FindLongTip(int id, int level)
        {
            string key = $"SKILL_{id}_{level}_LONG";
            return Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
        }

        public string FindShortTip(int id, int level)
        {
            string key = $"SKILL_{id}_{level}_SHORT";
            return Utility.Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
        }
    }

    [System.Serializable]
    public class SkillTipParse
    {
        public SkillTipClass Setting;
    }

    [System.Serializable]
    public class SkillTipClass
    {
        public int SKILL_ID;
        public int SKILL_LEVEL;
        public string SKILL_NAME;
        public string SKILL_NAME_EN;
        public string SHORT_TIP_DESCRIPTION;
        public string SHORT_TIP_DESCRIPTION_EN;
        public string LONG_TIP_DESCRIPTION;
        public string LONG_TIP_DESCRIPTION_EN;
    }
}
