/*
 * Sends a waiting notification through EventMGR, reusing one static event value whose type and
 * close-delay flag are overwritten on each Trigger call.
 */
using Utility.Event;

namespace Utility
{
    public struct WaitingEvent
    {
        public WaitingEventType Type;
        public bool IsCloseDelay;
        private static WaitingEvent _event;

        public static void Trigger(WaitingEventType type, bool isCloseDelay = false)
        {
            _event.Type = type;
            _event.IsCloseDelay = isCloseDelay;
            EventMGR.SendNotify(_event);
        }
    }
}
