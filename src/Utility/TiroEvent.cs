/*
 * Trigger fills one shared static struct and sends it through EventMGR.SendNotify as a newbie
 * mission window event.
 */
using Utility.Event;

namespace Utility
{
    /// <summary>Newbie mission (Tiro) window: show/hide, fresh progress, failed claim.</summary>
    public struct TiroEvent
    {
        private static TiroEvent _event;

        public TiroEventType Type;
        public MissionNewbieListInfo NewbieListInfo;

        public static void Trigger(TiroEventType type, MissionNewbieListInfo newbieListInfo = null)
        {
            _event.Type = type;
            // Set on every call, so an earlier list info never carries over.
            _event.NewbieListInfo = newbieListInfo;
            EventMGR.SendNotify(_event);
        }
    }
}
