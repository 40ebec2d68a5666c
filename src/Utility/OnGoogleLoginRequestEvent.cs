/*
 * Event structs for a Google login request and its response. Each static Trigger places the given
 * type and data in one shared static instance of its struct and sends it through
 * EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct GoogleLoginRequestEvent
    {
        public GoogleLoginRequestEventType Type;
        public GoogleLoginRequestData GoogleLoginRequestData;

        private static GoogleLoginRequestEvent s_event;

        public static void Trigger(GoogleLoginRequestEventType type, GoogleLoginRequestData googleLoginRequestData = null)
        {
            s_event.Type = type;
            s_event.GoogleLoginRequestData = googleLoginRequestData;
            EventMGR.SendNotify(s_event);
        }
    }

    public struct GoogleLoginResponseEvent
    {
        public GoogleLoginResponseEventType Type;
        public GoogleLoginResponseData GoogleLoginResponseData;

        private static GoogleLoginResponseEvent s_event;

        /// <summary>
        /// The data parameter is optional. When it is left out, GoogleLoginResponseData is set to
        /// null for that notification, not kept from a previous one.
        /// </summary>
        public static void Trigger(GoogleLoginResponseEventType type, GoogleLoginResponseData googleLoginResponseData = null)
        {
            s_event.Type = type;
            s_event.GoogleLoginResponseData = googleLoginResponseData;
            EventMGR.SendNotify(s_event);
        }
    }
}
