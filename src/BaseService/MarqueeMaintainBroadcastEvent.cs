/*
 * Carries a maintenance announcement, set or cancel, with its window times, to listeners through
 * EventMGR.
 */
using Utility.Event;

namespace BaseService
{
    /// <summary>
    /// 維護公告事件：設定（帶公告與時段）或撤銷。
    /// </summary>
    public struct MarqueeMaintainBroadcastEvent
    {
        public MarqueeMaintainBroadcastEventType Type;
        public MarqueeMaintainBroadcastInfo Info;
        public long StartTime;
        public long EndTime;

        private static MarqueeMaintainBroadcastEvent _event;

        /// <summary>
        /// Every argument is required. Each call overwrites the fields of one shared static
        /// instance before sending it, so nothing from an earlier call survives.
        /// </summary>
        public static void Trigger(MarqueeMaintainBroadcastEventType type, MarqueeMaintainBroadcastInfo info, long startTime, long endTime)
        {
            _event.Type = type;
            _event.Info = info;
            _event.StartTime = startTime;
            _event.EndTime = endTime;
            EventMGR.SendNotify(_event);
        }
    }
}
