/*
 * Sends a FightTipEvent of the given type through EventMGR, reusing one static instance for every
 * send.
 */
using Utility.Event;

namespace Utility
{
    public struct FightTipEvent
    {
        public FightTipEventType Type;

        private static FightTipEvent _event;

        public static void Trigger(FightTipEventType type)
        {
            _event.Type = type;
            EventMGR.SendNotify(_event);
        }
    }
}
