namespace Utility
{
    /// <summary>Shield skill kinds of the battle result list (SKILL_TYPE values, see SkillType).</summary>
    public enum BattleSkillKind
    {
        BarrierShield = 21,
        ReduceShield = 22,
        RecoverShield = 24
    }
}
