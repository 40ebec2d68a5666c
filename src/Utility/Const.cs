namespace Utility
{
    /// <summary>Shared constants of the skill table.</summary>
    public static class Const
    {
        /// <summary>SkillClass.SKILL_TYPE values.</summary>
        public enum E_SKILL_TYPE
        {
            BUFF_OVERTIME = 22,
            VALUE_OVERTIME = 23,
        }
    }
}
