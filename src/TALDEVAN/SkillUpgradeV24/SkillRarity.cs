namespace TALDEVAN.SkillUpgradeV24
{
    /// <summary>
    /// 技能稀有度
    /// </summary>
    public enum SkillRarity
    {
        /// <summary>
        /// Declared R, SR, SSR, so the underlying values are 0, 1, 2.
        /// </summary>
        R,
        SR,
        SSR,
    }
}
