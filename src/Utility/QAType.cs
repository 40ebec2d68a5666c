/*
 * Holds the string keys that name each QA tool entry; QA_Menu passes one of these keys through its
 * action callback to report which entry was clicked.
 */
using UnityEngine;

namespace Utility
{
    public class QAType
    {
        public const string NewTeac = "新手教學";
        public const string GetCharacter = "獲得角色";//獲得角色
        public const string RankScore = "排位積分";
        public const string MainLine = "主線";
        public const string CharacterTalk = "角色對話";
        public const string CharacterSkillLevelUp = "角色技能升級";
        public const string DemoSkill = "DemoSkill";
        public const string AppleSandbox = "AppleSandbox";
        public const string PenddingOrder = "PenddingOrder";
        public const string Robot = "Robot";
        public const string ShaderTransition = "轉場Shader";
        public const string CustomerService = "客服中心";
    }
}
