/*
 * Serializable record of one skill entry in decomposition: its character, skill, level, currency
 * values and the count chosen to decompose.
 */
using System;

namespace Utility
{
    [Serializable]
    public class EtherSkillClass
    {
        public int CharacterID;//角色ID
        public int SkillID;//技能ID
        public long Currency;//套組總價
        public int Level;//達到等級
        public int LockCurrency;//金額小於這個數就直接分解
        public int DecompositionCount;//分解數量
        public SkillClass SkillClass;
        public int MoreCurrency;//補多少顯示大於幾
    }
}
