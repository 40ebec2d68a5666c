namespace Utility
{
    /// <summary>Break results that the tutorial simulation writes into its packets.</summary>
    public static class SkillBreakResultType
    {
        public const string HitBreak = "HitBreak";
    }
}
