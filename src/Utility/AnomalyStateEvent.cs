/*
 * Broadcasts anomaly-state changes through EventMGR by setting one shared static struct's Type and
 * sending it.
 */
using Utility.Event;

namespace Utility
{
    public struct AnomalyStateEvent
    {
        public AnomalyStateEventType Type;
        static AnomalyStateEvent _event;

        public static void Trigger(AnomalyStateEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify<AnomalyStateEvent>(_event);
        }
    }
}
