namespace Utility
{
    /// <summary>SKILL_TYPE values of the shield and heal skills (see SkillType).</summary>
    public enum SkillTypeEnum
    {
        Heal = 20,
        Defend = 21,
        ShieldBash = 22,
        MagicShield = 23,
        FormBased = 24
    }
}
