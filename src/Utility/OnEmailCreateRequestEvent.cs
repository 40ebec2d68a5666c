/*
 * Event structs for creating an email account: a request that EmailCreateAPI acts on, and a
 * response it raises. Each Trigger fills a shared static instance and passes it to
 * EventMGR.SendNotify. The response struct also has a slot for verification request data.
 */
using Utility.Event;

namespace Utility
{


    public struct EmailCreateRequestEvent
    {
        public EmailCreateRequestEventType Type;
        public EmailCreateRequestData      EmailCreateRequestData;

        private static EmailCreateRequestEvent _event;

        public static void Trigger(EmailCreateRequestEventType type, EmailCreateRequestData emailCreateRequestData = null)
        {
            _event.Type                = type;
            _event.EmailCreateRequestData = emailCreateRequestData;
            EventMGR.SendNotify(_event);
        }
    }

    public struct EmailCreateResponseEvent
    {
        public EmailCreateResponseEventType Type;
        public EmailCreateResponseData      EmailCreateResponseData;
        public EmailVerifyRequestData       EmailVerifyRequestData;
        
        private static EmailCreateResponseEvent _event;

        /// <summary>
        /// emailVerifyRequestData defaults to null, and EmailCreateAPI passes only two arguments in
        /// each of its calls, so the response events raised from that class carry a null
        /// EmailVerifyRequestData.
        /// </summary>
        public static void Trigger(EmailCreateResponseEventType type, EmailCreateResponseData emailCreateResponseData = null, EmailVerifyRequestData emailVerifyRequestData = null)
        {
            _event.Type                   = type;
            _event.EmailCreateResponseData = emailCreateResponseData;
            _event.EmailCreateResponseData = emailCreateResponseData;
            _event.EmailVerifyRequestData  = emailVerifyRequestData;
            EventMGR.SendNotify(_event);
        }
    }
}
