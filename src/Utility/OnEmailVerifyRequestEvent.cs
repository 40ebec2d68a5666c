/*
 * Event structs for an email verification request and its response. A static Trigger on each
 * struct fills a shared static instance with the given type and data, then passes it to
 * EventMGR.SendNotify for delivery.
 */
using Utility.Event;

namespace Utility
{


    public struct EmailVerifyRequestEvent
    {
        public EmailVerifyRequestEventType Type;
        public EmailVerifyRequestData      EmailVerifyRequestData;

        private static EmailVerifyRequestEvent _event;

        public static void Trigger(EmailVerifyRequestEventType type, EmailVerifyRequestData emailVerifyRequestData = null)
        {
            _event.Type                = type;
            _event.EmailVerifyRequestData = emailVerifyRequestData;
            EventMGR.SendNotify(_event);
        }
    }

    public struct EmailVerifyResponseEvent
    {
        public EmailVerifyResponseEventType Type;
        public EmailVerifyResponseData      EmailVerifyResponseData;

        private static EmailVerifyResponseEvent _event;

        /// <summary>
        /// Both fields are overwritten on each call, so a call without data leaves
        /// EmailVerifyResponseData null instead of holding an earlier reply.
        /// </summary>
        public static void Trigger(EmailVerifyResponseEventType type, EmailVerifyResponseData emailVerifyResponseData = null)
        {
            _event.Type                   = type;
            _event.EmailVerifyResponseData = emailVerifyResponseData;
            EventMGR.SendNotify(_event);
        }
    }
}
