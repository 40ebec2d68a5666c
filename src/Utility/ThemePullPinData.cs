/*
 * Plain level data read by PullPinBoard and the panel: zones with their starting items and
 * board-unit rectangles, pins linking a From zone to a To zone, and localized title and hint
 * lookups.
 */
namespace Utility
{
    #region 關卡資料

    public class PullPinZoneData
    {
        public string Id;
        /// <summary>
        /// X and Y give the zone's top-left corner in board units on a board 330 units wide, with Y
        /// growing downward.
        /// </summary>
        public float X;
        public float Width;

        public float Y;
        public float Height;
        public PullPinItem[] Items;
    }

    public class PullPinPinData
    {
        public string Id;
        /// <summary>
        /// From and To are zone Ids; pulling the pin lets items leave From for To.
        /// </summary>
        public string From;

        public string To;

        /// <summary>
        /// Y is the center line of the pin bar in board units; Right puts the ring on the right end
        /// and makes the pin slide right when pulled.
        /// </summary>
        public float Y;
        public bool Right;
    }

    public class PullPinLevelData
    {
        private const int TITLE_MSG_BASE = 40430;
        private const int HINT_MSG_BASE = 40450;

        public int Level;
        public string TitleFallback;
        public string HintFallback;
        /// <summary>
        /// The message id is the base plus the level number: level 3 uses 40433 for the title and
        /// 40453 for the hint, with the fallback string passed along.
        /// </summary>
        public string Title => ThemeSeasonEvents.Msg(TITLE_MSG_BASE + Level, TitleFallback);
        public string Hint => ThemeSeasonEvents.Msg(HINT_MSG_BASE + Level, HintFallback);

        public PullPinZoneData[] Zones;
        public PullPinPinData[] Pins;
    }

    #endregion
}
