/*
 * Broadcasts a normal-match notification carrying an event type and an optional room through
 * EventMGR.SendNotify.
 */
using QUAMEDOR;
using Utility.Event;

namespace Utility
{
    public struct NormalMatchEvent
    {
        public NormalMatchEventType Type;
        public RoomNormalMatch RoomNormalMatch;

        /// <summary>
        /// One static instance is reused by each Trigger, which overwrites both fields, so an
        /// omitted room is sent as null.
        /// </summary>
        private static NormalMatchEvent _event;

        public static void Trigger(NormalMatchEventType type, RoomNormalMatch roomNormalMatch = null)
        {
            _event.Type = type;
            _event.RoomNormalMatch = roomNormalMatch;
            EventMGR.SendNotify(_event);
        }
    }
}
