/*
 * Event structs for verifying a forgot-password request. EmailForgotPasswordVerifyAPI handles the
 * request event and raises the response event. Each Trigger sets the type and data on a static
 * instance of its struct and passes that instance to EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct EmailForgotPasswordVerifyRequestEvent
    {
        public EmailForgotPasswordVerifyRequestEventType Type;
        public EmailForgotPasswordVerifyRequestData      EmailForgotPasswordVerifyRequestData;

        private static EmailForgotPasswordVerifyRequestEvent _event;

        public static void Trigger(EmailForgotPasswordVerifyRequestEventType type, EmailForgotPasswordVerifyRequestData emailForgotPasswordVerifyRequestData = null)
        {
            _event.Type                                = type;
            _event.EmailForgotPasswordVerifyRequestData = emailForgotPasswordVerifyRequestData;
            EventMGR.SendNotify(_event);
        }
    }

    public struct EmailForgotPasswordVerifyResponseEvent
    {
        public EmailForgotPasswordVerifyResponseEventType Type;
        public EmailForgotPasswordVerifyResponseData      EmailForgotPasswordVerifyResponseData;

        private static EmailForgotPasswordVerifyResponseEvent _event;

        /// <summary>
        /// With OnEmailForgotPasswordVerifyFailed, the data is non-null when the server replied
        /// with a nonzero e, and null when the request itself failed.
        /// </summary>
        public static void Trigger(EmailForgotPasswordVerifyResponseEventType type, EmailForgotPasswordVerifyResponseData emailForgotPasswordVerifyResponseData = null)
        {
            _event.Type                                 = type;
            _event.EmailForgotPasswordVerifyResponseData = emailForgotPasswordVerifyResponseData;
            EventMGR.SendNotify(_event);
        }
    }
}
