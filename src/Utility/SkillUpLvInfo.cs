/*
 * Serializable shapes of the skill level-up reply: status fields and remaining gold, plus
 * UpdataSkills. UpdataSkills carries the character ID, each skill's new level and currency, and
 * the character's level and experience before and after.
 */
using Utility;
using System;
using System.Collections.Generic;

namespace Utility
{
    [Serializable]
    public class SkillUpLvInfo
    {
        public int e; // 错误码
        public string s; // 返回状态
        public bool IsOk;
        public string ErrString = "";
        /// <summary>
        /// SkillUpLvComment copies this into the GoldCoin item only when the raw reply actually
        /// contains the key.
        /// </summary>
        public int GoldCoin; // 剩余金币数量

        public UpdataSkillsInfo UpdataSkills;
        public List<int> SKillCrystal;
        
        public bool IsUpMax;
    }

    [Serializable]
    public class UpLvSkillsInfo
    {
        public int CharacterID;
        public int SkillIDs;
    }

    /// <summary>
    /// UpdataSkills 返回值
    /// </summary>
    [Serializable]
    public class UpdataSkillsInfo
    {
        public int CharacterID; // 角色ID
        public List<UpdataSkillsDatasInfo> Datas; // 技能数据列表
        /// <summary>
        /// An AfterLv of 0 here tells SkillUpLvComment there is no level change to write to the
        /// cached character.
        /// </summary>
        public CharacterExpUp Character; // 角色经验升级信息
    }

    /// <summary>
    /// UpdataSkills.Datas 返回值
    /// </summary>
    [Serializable]
    public class UpdataSkillsDatasInfo
    {
        public int ID; // 技能ID
        public int Level; // 更新后的技能等级
        public int Currency; // 更新后的技能貨幣/碎片
    }

    [Serializable]
    public class CharacterSkillLevelUpItem
    {
        public int SkillID;
        public long Crystal;
    }

    [Serializable]
    public class CharacterExpUp
    {
        public int BeforeLv;
        public int BeforeExp;
        public int AfterLv;
        public int AfterExp;
    }
}
