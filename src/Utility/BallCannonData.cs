/*
 * Plain definitions the level table fills: crate schedule entries keyed by row index, and one
 * level's tuning values.
 */
namespace Utility
{
    public class BallCrateRow
    {
        public int Row;
        public BallCrateKind Kind;
    }

    public class BallLevelData
    {
        public int TitleId;
        public string TitleFallback;
        public int Count;
        public double Gap;
        public double Speed;
        public double LoadStart;
        public double LoadEnd;
        public int PerMin;
        public int PerMax;
        public BallCrateRow[] Crates;
        public bool Choice;
        public int BarStart;
        public int BarEvery;
        public double Boss;

        /// <summary>
        /// Resolved on every read through ThemeSeasonEvents.Msg, which gets TitleFallback along
        /// with the id.
        /// </summary>
        public string Title { get { return ThemeSeasonEvents.Msg(TitleId, TitleFallback); } }
    }
}
