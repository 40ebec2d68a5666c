/*
 * Event structs for sending a log request and reporting its response. Each Trigger writes the type
 * and data into a shared static instance of its struct and passes it to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct LogEvent
    {
        public LogEventType Type;
        public LogRequestData LogRequestData;

        private static LogEvent s_event;

        /// <summary>
        /// logRequestData defaults to null and is assigned on every call.
        /// </summary>
        public static void Trigger(LogEventType type, LogRequestData logRequestData = null)
        {
            s_event.Type = type;
            s_event.LogRequestData = logRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct LogResponseEvent
    {
        public LogResponseEventType Type;
        public LogResponseData LogResponseData;

        private static LogResponseEvent s_event;

        public static void Trigger(LogResponseEventType type, LogResponseData logResponseData = null)
        {
            s_event.Type = type;
            s_event.LogResponseData = logResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
