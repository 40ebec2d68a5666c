/*
 * Serializable shapes of the skill list reply: the e/s status pair with ErrString, and per
 * character a group of skills, each with a level and a currency amount.
 */
using Utility;
using System;
using System.Collections.Generic;

namespace Utility
{
    [Serializable]
    public class SkillListInfo
    {
        public int e; // 错误码
        public string s; // 返回状态
        public List<int> CharacterIDs;
        public List<SkillsObj> Skills;
        public string ErrString = "";
    }

    [Serializable]
    public class SkillsObj
    {
        /// <summary>
        /// SkillListComment uses this as the merge key and as the second half of the SkillCurrency
        /// item key.
        /// </summary>
        public int CharacterID;
        public List<SkillsInfo> Datas;
    }

    [Serializable]
    public class SkillsInfo
    {
        public int ID;
        public int Level;
        public int Currency; // 技能貨幣/碎片
    }
}
