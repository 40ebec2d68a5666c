/*
 * Carries a rank change, with its type and level, through EventMGR; Trigger fills one shared
 * static instance and sends it.
 */
namespace Utility
{
    public struct RankLevelEvent
    {
        /// <summary>
        /// Reused by every Trigger call instead of building a new value each time.
        /// </summary>
        private static RankLevelEvent _event;
        public RankLevelEventType Type;
        public int RankLevel;

        /// <summary>
        /// Called with no arguments, this sends UserPowerUP with level 0.
        /// </summary>
        public static void Trigger(RankLevelEventType type = RankLevelEventType.UserPowerUP, int rankLevel = 0)
        {
            _event.Type = type;
            _event.RankLevel = rankLevel;
            Event.EventMGR.SendNotify(_event);
        }
    }
}
