/*
 * Raises a RemarkEvent through EventMGR, reusing one static instance and only setting its Type.
 */
using Utility.Event;

namespace Utility
{
    public struct RemarkEvent
    {
        public RemarkEventType Type;

        private static RemarkEvent _event;

        public static void Trigger(RemarkEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify<RemarkEvent>(_event);
        }
    }
}
