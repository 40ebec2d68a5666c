namespace Utility
{
    /// <summary>SKILL_TYPE values: attack, or one of the defence/support kinds (see SkillType).</summary>
    public enum ESkillType
    {
        Attack = 10,
        RecoveryDefense = 20,
        BufferDefense = 21,
        BufferAttack = 22,
        BufferSupport = 23,
        RecoverySupport = 24
    }
}
