/*
 * Defines the request and response kinds for Apple sign-in and the two event structs that publish
 * them. Each Trigger writes the type and data into a static instance of its struct and hands that
 * instance to EventMGR.SendNotify, so raising an event takes one static call.
 */
using Utility.Event;

namespace Utility
{
    public enum AppleLoginRequestEventType
    {
        DoAppleLogin
    }

    public enum AppleLoginResponseEventType
    {
        OnAppleLoginComplete,
        OnAppleLoginFailed,
    }

    public struct AppleLoginRequestEvent
    {
        public AppleLoginRequestEventType Type;
        public AppleLoginRequestData      AppleLoginRequestData;

        /// <summary>
        /// This instance is shared by every Trigger call. Both fields are rewritten each time, so
        /// an omitted argument yields null rather than earlier data.
        /// </summary>
        private static AppleLoginRequestEvent s_event;

        public static void Trigger(AppleLoginRequestEventType type, AppleLoginRequestData appleLoginRequestData = null)
        {
            s_event.Type                = type;
            s_event.AppleLoginRequestData = appleLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct AppleLoginResponseEvent
    {
        public AppleLoginResponseEventType Type;
        public AppleLoginResponseData      AppleLoginResponseData;

        private static AppleLoginResponseEvent s_event;

        public static void Trigger(AppleLoginResponseEventType type, AppleLoginResponseData appleLoginResponseData = null)
        {
            s_event.Type                 = type;
            s_event.AppleLoginResponseData = appleLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
