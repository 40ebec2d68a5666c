/*
 * Event structs for a quick login request and its response. Each Trigger overwrites both fields of
 * one shared static instance of its struct and hands it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct QuicklyLoginRequestEvent
    {
        public QuicklyLoginRequestEventType Type;
        public QuicklyLoginRequestData QuicklyLoginRequestData;

        private static QuicklyLoginRequestEvent s_event;

        public static void Trigger(QuicklyLoginRequestEventType type, QuicklyLoginRequestData quicklyLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.QuicklyLoginRequestData = quicklyLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct QuicklyLoginResponseEvent
    {
        public QuicklyLoginResponseEventType Type;
        public QuicklyLoginResponseData QuicklyLoginResponseData;

        private static QuicklyLoginResponseEvent s_event;

        /// <summary>
        /// Here the parameter has the same name as the field, and the assignment through s_event
        /// writes the field. Leaving the argument out stores null.
        /// </summary>
        public static void Trigger(QuicklyLoginResponseEventType type, QuicklyLoginResponseData QuicklyLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.QuicklyLoginResponseData = QuicklyLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
