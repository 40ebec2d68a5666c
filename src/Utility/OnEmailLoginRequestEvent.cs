/*
 * Event structs for an email login request and its response. Each static Trigger writes the given
 * type and data into one shared instance of its struct and hands it to EventMGR.SendNotify, so the
 * event can be raised without building a struct first.
 */
using Utility.Event;

namespace Utility
{


    public struct EmailLoginRequestEvent
    {
        public EmailLoginRequestEventType Type;
        public EmailLoginRequestData      EmailLoginRequestData;

        private static EmailLoginRequestEvent _event;

        public static void Trigger(EmailLoginRequestEventType type, EmailLoginRequestData emailLoginRequestData = null)
        {
            _event.Type                = type;
            _event.EmailLoginRequestData = emailLoginRequestData;
            EventMGR.SendNotify(_event);
        }
    }

    public struct EmailLoginResponseEvent
    {
        public EmailLoginResponseEventType Type;
        public EmailLoginResponseData      EmailLoginResponseData;

        private static EmailLoginResponseEvent _event;

        /// <summary>
        /// Omitting the data argument sends a null EmailLoginResponseData, because the field is
        /// rewritten on every call.
        /// </summary>
        public static void Trigger(EmailLoginResponseEventType type, EmailLoginResponseData emailLoginResponseData = null)
        {
            _event.Type                   = type;
            _event.EmailLoginResponseData = emailLoginResponseData;
            EventMGR.SendNotify(_event);
        }
    }
}
