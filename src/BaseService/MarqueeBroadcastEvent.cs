/*
 * Carries one marquee broadcast to listeners through EventMGR.
 */
using Utility.Event;

namespace BaseService
{
    /// <summary>
    /// 走馬燈廣播事件：帶一則廣播。
    /// </summary>
    public struct MarqueeBroadcastEvent
    {
        public MarqueeBroadcastEventType Type;
        public MarqueeBroadcastInfo Info;

        private static MarqueeBroadcastEvent _event;

        /// <summary>
        /// Each call overwrites the fields of one shared static instance before sending it, so no
        /// value from an earlier call survives.
        /// </summary>
        public static void Trigger(MarqueeBroadcastEventType type, MarqueeBroadcastInfo info = null)
        {
            _event.Type = type;
            _event.Info = info;
            EventMGR.SendNotify(_event);
        }
    }
}
