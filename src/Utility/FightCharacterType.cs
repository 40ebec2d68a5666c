namespace Utility
{
    /// <summary>Which side a result module belongs to.</summary>
    public enum FightCharacterType
    {
        Self = 0,
        Enemy = 1
    }
}
