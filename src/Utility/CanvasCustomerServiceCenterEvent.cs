/*
 * Broadcasts a customer-service event through EventMGR, reusing one static instance whose Type is
 * overwritten on every Trigger call.
 */
using Utility.Event;

namespace Utility
{
    public struct CustomerServiceEvent
    {
        public CustomerServiceEventType Type;

        private static CustomerServiceEvent _event;

        public static void Trigger(CustomerServiceEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }

}
