/*
 * Event structs for the system info request and its response. The request carries just a type,
 * while the response adds SystemInfoResponseData. Each Trigger writes a shared static instance and
 * sends it through EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct SystemInfoRequestEvent
    {
        public SystemInfoRequestEventType Type;

        private static SystemInfoRequestEvent s_event;

        public static void Trigger(SystemInfoRequestEventType type)
        {
            s_event.Type = type;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct SystemInfoResponseEvent
    {
        public SystemInfoResponseEventType Type;
        public SystemInfoResponseData SystemInfoResponseData;

        private static SystemInfoResponseEvent s_event;

        /// <summary>
        /// systemInfoResponseData defaults to null and is written on every call, so the field never
        /// keeps an earlier reply.
        /// </summary>
        public static void Trigger(SystemInfoResponseEventType type, SystemInfoResponseData systemInfoResponseData = null)
        {
            s_event.Type = type;
            s_event.SystemInfoResponseData = systemInfoResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
