/*
 * Event structs for the device login request and its response, each raised through a static
 * Trigger. Trigger sets the type and data on a shared static instance and passes it to
 * EventMGR.SendNotify. DeviceLoginAPI consumes the request and publishes the response.
 */
using Utility.Event;

namespace Utility
{


    public struct DeviceLoginRequestEvent
    {
        public DeviceLoginRequestEventType Type;
        public DeviceLoginRequestData DeviceLoginRequestData;

        private static DeviceLoginRequestEvent s_event;

        public static void Trigger(DeviceLoginRequestEventType type, DeviceLoginRequestData deviceLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.DeviceLoginRequestData = deviceLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct DeviceLoginResponseEvent
    {
        public DeviceLoginResponseEventType Type;
        public DeviceLoginResponseData DeviceLoginResponseData;

        private static DeviceLoginResponseEvent s_event;

        /// <summary>
        /// The data argument defaults to null. DeviceLoginAPI relies on this to report
        /// OnDeviceLoginFailed without a reply.
        /// </summary>
        public static void Trigger(DeviceLoginResponseEventType type, DeviceLoginResponseData deviceLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.DeviceLoginResponseData = deviceLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
