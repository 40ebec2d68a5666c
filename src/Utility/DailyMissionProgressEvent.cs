/*
 * Carries daily-mission notifications: Trigger overwrites one shared static instance, setting
 * every field so omitted arguments become null, then sends it through EventMGR.
 */
using Utility.Event;

namespace Utility
{
    public struct DailyMissionProgressEvent {
        public DailyMissionProgressType Type;
        public FightingDailyListInfo FightingDailyListInfo;
        public FightingRecordListInfo FightingRecordListInfo;

        /// <summary>
        /// Reused by every Trigger call instead of building a new event each time.
        /// </summary>
        private static DailyMissionProgressEvent _event;

        public static void Trigger(
            DailyMissionProgressType type,
            FightingDailyListInfo fightingDailyListInfo = null,
            FightingRecordListInfo fightingRecordListInfo = null
        ) {
            _event.Type = type;
            _event.FightingDailyListInfo = fightingDailyListInfo;
            _event.FightingRecordListInfo = fightingRecordListInfo;
            EventMGR.SendNotify(_event);
        }
    }
}
