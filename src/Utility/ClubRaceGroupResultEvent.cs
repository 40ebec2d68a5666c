/*
 * Fills one shared static event with the type and the optional result, then sends it through
 * EventMGR.
 */
using Utility.Event;

namespace Utility
{

    public struct ClubRaceGroupResultEvent
    {
        public ClubRaceGroupResultEventType Type;
        public ClubRaceGroupResult Result;

        private static ClubRaceGroupResultEvent _event;

        public static void Trigger(ClubRaceGroupResultEventType type, ClubRaceGroupResult result = null)
        {
            _event.Type = type;
            _event.Result = result;
            EventMGR.SendNotify(_event);
        }
    }
}
