namespace Utility
{
    /// <summary>Status of a hit, as the battle packets send it.</summary>
    public enum HitStatusType
    {
        Normal,
        Deflect,
        SimulateMinion,
        Blocked,
        Blocking,
        Invincible,
        MAX
    }
}
