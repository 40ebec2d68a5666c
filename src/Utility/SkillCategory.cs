namespace Utility
{
    /// <summary>SKILL_TYPE values grouped as attack or defence (see SkillType).</summary>
    public static class SkillCategory
    {
        public const int Attack = 10;
        public const int Recovery = 20;
        public const int Defend = 21;
        public const int StrikeBack = 22;
        public const int MultipleDef = 23;
        public const int UniqueDef = 24;
    }
}
