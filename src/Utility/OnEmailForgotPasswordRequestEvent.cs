/*
 * Event structs for the forgot-password step. EmailForgotPasswordAPI subscribes to
 * EmailForgotPasswordEvent and raises EmailForgotPasswordResponseEvent. Each Trigger rewrites the
 * fields of a shared static instance and sends it through EventMGR.SendNotify.
 */
using Utility.Event;

namespace Utility
{


    public struct EmailForgotPasswordEvent
    {
        public EmailForgotPasswordEventType Type;
        public EmailForgotPasswordRequestData      EmailForgotPasswordRequestData;

        private static EmailForgotPasswordEvent _event;

        public static void Trigger(EmailForgotPasswordEventType type, EmailForgotPasswordRequestData emailForgotPasswordRequestData = null)
        {
            _event.Type                                = type;
            _event.EmailForgotPasswordRequestData = emailForgotPasswordRequestData;
            EventMGR.SendNotify(_event);
        }
    }

    public struct EmailForgotPasswordResponseEvent
    {
        public EmailForgotPasswordResponseEventType Type;
        public EmailForgotPasswordResponseData      EmailForgotPasswordResponseData;

        private static EmailForgotPasswordResponseEvent _event;

        /// <summary>
        /// A failed response may carry data or null. EmailForgotPasswordAPI sends the reply when
        /// its e field is nonzero, and null when the request itself fails.
        /// </summary>
        public static void Trigger(EmailForgotPasswordResponseEventType type, EmailForgotPasswordResponseData emailForgotPasswordResponseData = null)
        {
            _event.Type                                 = type;
            _event.EmailForgotPasswordResponseData = emailForgotPasswordResponseData;
            EventMGR.SendNotify(_event);
        }
    }
}
