/*
 * Sends a first-reserve event through EventMGR; Trigger reuses one static instance and sets only
 * its type.
 */
using Utility.Event;

namespace Utility
{
    public struct FirstReserveEvent
    {
        public FirstReserveEventType Type;

        private static FirstReserveEvent _event;

        public static void Trigger(FirstReserveEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify<FirstReserveEvent>(_event);
        }

    }
}
