/*
 * Plain data for the season pass overview: level, caps, experience and claimable flag.
 */
namespace Utility
{
    /// <summary>
    /// 季節兌換券總覽的資料。
    /// </summary>
    public class ThemeSeasonPassInfo
    {
        public int Level;
        public int MaxLevel;
        public int Exp;
        public int ExpPerLevel;
        public bool HasClaimable;
    }
}
